using System;
using CellMenu;
using UnityEngine;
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

    /// <summary>
    /// Makes a submenu button from the prefab where the settings page puts its own submenu
    /// buttons, each 80 units below the one before.
    /// </summary>
    public static CM_Item? CreateSingleButton(this CM_PageSettings page, GameObject prefab, string text)
    {
        var button = page.m_guiLayer
            .AddRectComp(prefab, GuiAnchor.TopLeft, new Vector2(70f, page.m_subMenuItemOffset), page.m_movingContentHolder)
            ?.TryCast<CM_Item>();
        if (button == null)
            return null;

        button.SetScaleFactor(0.85f);
        button.SetText(text);
        page.m_subMenuItemOffset -= 80f;
        return button;
    }
}
