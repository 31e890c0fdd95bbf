using System;
using CellMenu;
using UnityEngine.Events;

namespace Skins.UI.Utils;

public static class CMUtils
{
    // CM_Item event management extensions
    
    public static void SetEvents(this CM_Item item, Action<int> onClick, Action<int, bool>? onHover = null)
    {
        // m_onBtnPress is created when missing.
        item.m_onBtnPress ??= new();

        // Assigning the callback replaces any handler already set, so calling this twice keeps
        // only the second one.
        item.OnBtnPressCallback = onClick;
        if (onHover is not null)
            item.OnBtnHoverChanged = onHover;
    }
}
