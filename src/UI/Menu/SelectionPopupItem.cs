using UnityEngine;

namespace Skins.UI.Menu;

/// <summary>
/// What a popup header shows of an item.
/// </summary>
public interface ISelectionPopupItem
{
    string DisplayName { get; }
    string ID { get; }
    string? SubTitle { get; }
    string? Description { get; }
    Sprite? SpriteLarge { get; }
    Sprite? SpriteSmall { get; }
}

public class SelectionPopupItem : ISelectionPopupItem
{
    public string DisplayName { get; set; } = "";
    public string ID { get; set; } = "";
    public string? SubTitle { get; set; }
    public string? Description { get; set; }
    public Sprite? SpriteLarge { get; set; }
    public Sprite? SpriteSmall { get; set; }

    /// <summary>
    /// Called when the item is made active by a second click.
    /// </summary>
    public Action<ISelectionPopupItem>? setActiveAction;

    /// <summary>
    /// Turn the item's SubTitle and Description into the text that is shown.
    /// </summary>
    public Func<ISelectionPopupItem, string, string>? upperTextCustomization;
    public Func<ISelectionPopupItem, string, string>? subtitleTextCustomization;

    internal string UpperText => upperTextCustomization?.Invoke(this, SubTitle ?? "") ?? SubTitle ?? "";
    internal string SubtitleText => subtitleTextCustomization?.Invoke(this, Description ?? "") ?? Description ?? "";
}
