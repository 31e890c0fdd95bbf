/*
 * Extends SelectionPopupItem with a target GameObject, a vanilla flag, a TargetContext and a skin
 * GUID string.
 */
using Skins.Target;
using UnityEngine;

namespace Skins.UI.Menu;

internal class SkinSelectionPopupItem : SelectionPopupItem
{
    public GameObject ApplicationTarget { get; set; }
    public bool IsVanilla { get; set; }

    public TargetContext Context { get; set; } = new();

    public string SkinGUID { get; set; } = "";
}
