/*
 * Adds a skins settings page to the game's settings screen through a Harmony postfix on
 * CM_PageSettings.Setup. The postfix stores the page, its item prefab and its popup window in
 * static fields. It then creates a submenu nav button and a hidden scroll window, fills the window
 * with rows, and wires the button to show it. Each row builder clones the settings item prefab,
 * swaps in its own control and appends the row to a shared list, which SetContentItems then lays
 * out. The last row doubles as a message box for transient status text. An optional coroutine
 * hides that text after a timeout, and the text is also hidden when the window is disabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using CellMenu;
using FluffyUnderware.DevTools.Extensions;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Skins.Data;
using Skins.Localization;
using Skins.UI.Utils;
using Skins.Utils;
using TMPro;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;


namespace Skins.UI;

using Lst = Il2Cpp.List<iScrollWindowContent>;

/// <summary>
/// Everything here is static because Harmony patch methods and the callbacks they register are
/// static. A later Setup call overwrites these fields.
/// </summary>
[HarmonyPatch]
public class UISettings
{
    #region Lifecycle

    /// <summary>
    /// This stays null until the Setup postfix runs, and OnSkinsSettingsButtonPressed returns early
    /// while it or _settingsWindow is null.
    /// </summary>
    private static CM_PageSettings? _pageInstance;
    private static CM_ScrollWindow? _settingsWindow;
    /// <summary>
    /// The page's popup window is reused by every enum dropdown, and ShowEnumPopup does nothing
    /// while it is null.
    /// </summary>
    private static CM_ScrollWindow? _popupWindow;
    /// <summary>
    /// Holds the GameObjects created for the most recent popup opening. They are destroyed at the
    /// start of the next opening so that options don't pile up.
    /// </summary>
    private static readonly List<GameObject> _popupItems = new();
    /// <summary>
    /// Every row is cloned from this prefab, and CreateSettingsItem returns null while it is unset.
    /// </summary>
    private static GameObject? _settingsItemPrefab;

    /// <summary>
    /// Holds the text of the credits region row. When that row has no title text this stays null,
    /// and every message helper then returns early.
    /// </summary>
    public static TextHandle? ThMessageBox { get; private set; }
    /// <summary>
    /// This must be assigned before PopulateSettings runs, because that is where its enable and
    /// disable events get subscribed.
    /// </summary>
    public static LifecycleHook? SettingsWindowLifecycle { get; private set; }

    #endregion

    #region Setup

    /// <summary>
    /// The postfix runs after the vanilla Setup has built its prefabs and layers, and ahead of
    /// other postfixes. HarmonyWrapSafe catches exceptions here so that a failure does not
    /// propagate into the vanilla page setup.
    /// </summary>
    [HarmonyPatch(typeof(CM_PageSettings), nameof(CM_PageSettings.Setup))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    [HarmonyPriority(Priority.First)]
    private static void SetupSettingsPage(CM_PageSettings __instance)
    {
        _pageInstance = __instance;
        _settingsItemPrefab = __instance.m_settingsItemPrefab;
        _popupWindow = __instance.m_popupWindow;

        // nav button on the main settings page
        var navButton = __instance.CreateSingleButton(__instance.m_subMenuButtonPrefab, "settings.page.skins".T());
        // If the nav button can't be made, no window or rows are created at all.
        if (navButton == null) return;

        GuiUtils.SetItemColor(navButton, UIManager.AccentColor, UIManager.AccentColor);

        // content page
        var window = __instance.m_guiLayer
            .AddRectComp(__instance.m_scrollwindowPrefab,
                GuiAnchor.MiddleCenter, new(Layout.WindowX, Layout.WindowY),
                __instance.m_movingContentHolder)
            .TryCast<CM_ScrollWindow>();

        if (window == null) return;

        // The window starts hidden and appears only when the nav button calls ShowSettingsWindow.
        window.Setup(__instance.transform);
        window.SetSize(new (Layout.WindowWidth, Layout.WindowHeight));
        window.SetVisible(false);

        // This guards against a scroll window prefab that has no header to label.
        if (window.m_headers.Count > 0)
            window.m_headers[0].AttachToTMP("settings.page.skins");

        SettingsWindowLifecycle = window.gameObject.AddComponent<LifecycleHook>();
        __instance.m_allSettingsWindows.Add(window);
        _settingsWindow = window;

        // Rows are built before the nav button is wired, so the window is complete by the time it
        // can first be shown.
        PopulateSettings(__instance, window);

        // The explicit Action<int> cast gives the method group a concrete delegate type for the +=
        // on the callback.
        navButton.OnBtnPressCallback += (Action<int>)OnSkinsSettingsButtonPressed;
    }

    #endregion

    #region Populate Settings

    private static void PopulateSettings(CM_PageSettings instance, CM_ScrollWindow window)
    {
        // Each builder appends its row here in call order, and that order becomes the display
        // order in SetContentItems.
        Lst items = new();
        
        AddHeader(instance, window, items, "settings.page.general.header");
        // When no config is loaded, the getter reports mip-maps as enabled.
        AddBoolToggle(instance, window, items, "settings.mipmaps", "settings.mipmaps.desc",
            () => PersistentConfig<UserConfig>.Instance?.PluginConfig.EnableMipMaps ?? true,
            val =>
            {
                // Without a loaded config the setter stores nothing and shows no message.
                if (PersistentConfig<UserConfig>.Instance is null) return;
                // The message has no timeout, so it stays until another message replaces it or the
                // window is disabled.
                OnSettingsMipMapChanged();
                PersistentConfig<UserConfig>.Instance.PluginConfig.EnableMipMaps = val;
                PersistentConfig<UserConfig>.Save();
            });
        
        AddHeader(instance, window, items, "settings.page.manage.header");
        AddButton(instance, window, items,
            "settings.page.manage.reload.label", "settings.page.manage.reload.desc",
            "settings.page.manage.reload.button",
            OnSettingsSkinReload);
        AddButton(instance, window, items,
            "settings.page.manage.globalSkinsFolder.label", "settings.page.manage.globalSkinsFolder.desc",
            "settings.page.manage.globalSkinsFolder.button",
            OnSettingsOpenSkinsFolder);
        AddButton(instance, window, items,
            "settings.page.manage.updateAllMatTargets.label", "settings.page.manage.updateAllMatTargets.desc",
            "settings.page.manage.updateAllMatTargets.button",
            OnSettingsUpdateAllGroupTargets);
        AddButton(instance, window, items,
            "settings.page.manage.reloadSkinsSettings.label", "settings.page.manage.reloadSkinsSettings.desc",
            "settings.page.manage.reloadSkinsSettings.button",
            OnSettingsReloadSkinsSettings);

        AddHeader(instance, window, items, "settings.page.info.header");
        AddTextDisplay(instance, window, items, "settings.page.info.version.label", $"v{Plugin.VERSION}");
        // The credits region is assigned last, so any message helper called before this line does
        // nothing.
        ThMessageBox = AddTextRegion(instance, window, items, "settings.page.info.credits.label");

        window.SetContentItems(items, Layout.ItemPadding);
        
        // register lifecycle hooks
        if (SettingsWindowLifecycle != null)
        {
            // These subscriptions are made only if the lifecycle hook was added in the Setup
            // postfix.
            SettingsWindowLifecycle.OnEnabled += OnSettingsPageEnabled;
            SettingsWindowLifecycle.OnDisabled += OnSettingsPageDisabled;
        }
    }

    #endregion

    #region Event handlers

    private static void OnSettingsMipMapChanged()
    {
        if (ThMessageBox is null) return;

        ShowInfoMessage("settings.page.info.reloadToTakeEffect");
    }

    private static void OnSettingsOpenSkinsFolder()
    {
        if (ThMessageBox is null) return;

        ShowInfoMessage("settings.page.info.reloadToTakeEffect");
        // The reminder is shown before the folder opens, and it stays until it is hidden.
        UIManager.OpenGlobalSkinsFolder();
    }

    private static void OnSettingsSkinReload()
    {
        if (ThMessageBox is null) return;
        // Any pending message is cleared first so that no stale status remains visible after the
        // reload.
        HideInfoMessage();

        UIManager.ReloadSkins();
    }

    private static void OnSettingsUpdateAllGroupTargets()
    {
        // The group update runs first, and the confirmation hides itself after 5 seconds.
        SkinManager.UpdateAllGroups();

        // show confirmation message
        ShowInfoMessage("settings.page.info.allTargetsUpdated", 5f);
    }
    
    private static void OnSettingsReloadSkinsSettings()
    {
        // The config is loaded before UpdateAllGroups, so the groups are updated with the newly
        // loaded settings.
        PersistentConfig<UserConfig>.Load();
        SkinManager.UpdateAllGroups();

        // show confirmation message
        ShowInfoMessage("settings.page.info.skinsSettingsReloaded", 5f);
    }

    /// <summary>
    /// Called when the settings window becomes active.
    /// </summary>
    private static void OnSettingsPageEnabled()
    {
        
    }
    
    /// <summary>
    /// Called when the settings window becomes inactive.
    /// </summary>
    private static void OnSettingsPageDisabled()
    {
        // This clears the message so a stale status doesn't show when the window is opened again.
        HideInfoMessage();
    }


    // info message coroutines

    private static void ShowInfoMessage(string textKey)
    {
        if (ThMessageBox is null) return;

        ThMessageBox.SetVisible(true);
        ThMessageBox.SetText(textKey.T());
        ThMessageBox.TMP.alignment = TextAlignmentOptions.Center;

        // Stopping the pending auto-hide keeps an earlier timeout from hiding this newer message.
        // An untimed message then stays until it is hidden explicitly.
        if (_hideMessageCoroutine is not null)
            CoroutineManager.StopCoroutine(_hideMessageCoroutine);

        // prevent old coroutines starting back up
        _hideMessageCoroutine = null;
    }

    /// <summary>
    /// The untimed overload runs first and cancels any previous coroutine before a new one starts.
    /// For example, a 5-second message at t=0 followed by another at t=2 hides at t=7, not at t=5.
    /// </summary>
    private static void ShowInfoMessage(string textKey, float autoHideTimeout)
    {
        if (ThMessageBox is null) return;

        ShowInfoMessage(textKey);
        // WrapToIl2Cpp converts the managed iterator into a form that the Il2Cpp coroutine runner
        // accepts.
        _hideMessageCoroutine = CoroutineManager.StartCoroutine(AutoHideInfoMessage(autoHideTimeout).WrapToIl2Cpp());
    }

    private static IEnumerator AutoHideInfoMessage(float timeout)
    {
        yield return new WaitForSeconds(timeout);
        HideInfoMessage();
        // Clearing the handle keeps a later ShowInfoMessage from trying to stop a coroutine that
        // has already finished.
        _hideMessageCoroutine = null;
    }

    private static void HideInfoMessage()
    {
        if (ThMessageBox is null) return;
        ThMessageBox.SetText("");
        ThMessageBox.SetVisible(false);
    }

    #endregion
    #region Item setup

    /// <summary>
    /// Holds the pending auto-hide coroutine, or null when no timed message is waiting.
    /// </summary>
    private static Coroutine? _hideMessageCoroutine;
    
    /// <summary>
    /// Item Layout Metrics, all values are arbitrary
    /// </summary>
    private static class Layout
    {
        /// <summary>
        /// The window is anchored at the middle center of the GUI layer, offset by (420, -200), and
        /// sized 1020 by 900.
        /// </summary>
        internal const float WindowX = 420;
        internal const float WindowY = -200;

        internal const float WindowWidth = 1020;
        internal const float WindowHeight = 900;

        internal const float ItemPadding = 5;

        /// <summary>
        /// These numbers set the control colliders. A 550 by 50 box centered at (250, -25) spans x
        /// from -25 to 525 and y from -50 to 0 in the widget's local space.
        /// </summary>
        internal const float ControlW = 550;
        internal const float ControlH = 50;
        internal const float ControlOfsX = 250;
        internal const float ControlOfsY = -25;
        internal static readonly Vector3 WidgetAnchorPosition = new(-325, 0, 0);
    }
    
    // item creation

    private static CM_SettingsItem? CreateSettingsItem(
        CM_PageSettings instance,
        CM_ScrollWindow window,
        Lst items,
        string labelKey,
        Color? titleColor = null)
    {
        // A null result here makes every Add* builder return early without adding a row.
        if (_settingsItemPrefab == null)
            return null;

        var go = UnityEngine.Object.Instantiate(_settingsItemPrefab, window.transform);

        var item = go.GetComponent<CM_SettingsItem>();
        if (item == null)
            return null;

        item.TextMeshRoot = instance.transform;

        // With a title child, the label is attached to its localization key. Otherwise the
        // translated text is set once.
        var titleText = go.transform.Find("Title/TitleText")?.GetComponent<TextMeshPro>();
        if (titleText != null)
        {
            if (titleColor.HasValue)
                titleText.color = titleColor.Value;

            titleText.AttachToTMP(labelKey);
        }
        else
        {
            item.SetText(labelKey.T());
        }

        item.ForcePopupLayer(true);

        // If the cast fails, the row is still configured and returned, but it is missing from the
        // list given to SetContentItems.
        var scrollItem = item.TryCast<iScrollWindowContent>();
        if (scrollItem != null)
            items.Add(scrollItem);
        else
            Logger.Warn($"[UISettings] CM_SettingsItem → iScrollWindowContent cast failed for '{labelKey}'");

        return item;
    }

    private static (CM_Item control, TextMeshPro? label) SetupControlButton(
        CM_SettingsItem item,
        GameObject widgetPrefab)
    {
        // Passing false keeps the prefab's local layout relative to m_inputAlign instead of its
        // world position.
        var widgetGo = UnityEngine.Object.Instantiate(widgetPrefab, item.m_inputAlign, false);
        var control = widgetGo.AddComponent<CM_Item>();

        control.RectTrans.anchoredPosition3D = Layout.WidgetAnchorPosition;

        if (widgetGo.GetComponent<BoxCollider2D>() is {} col2d)
        {
            col2d.size = new(Layout.ControlW, Layout.ControlH);
            col2d.offset = new(Layout.ControlOfsX, Layout.ControlOfsY);
        }

        var tmp = widgetGo.GetComponentInChildren<TextMeshPro>();
        if (tmp != null)
        {
            // The bitwise OR adds uppercase while keeping the existing style flags.
            tmp.fontStyle = tmp.fontStyle | FontStyles.UpperCase;
            tmp.alignment = TextAlignmentOptions.MidlineLeft;
        }

        // The label is null when the widget has no TextMeshPro, and every caller checks for that.
        return (control, tmp);
    }
    
    private static CM_Item? SetupEnumButton(
        CM_SettingsItem item,
        out GameObject? popupItemPrefab,
        out Transform? popupAnchor)
    {
        // The popup prefab and anchor are taken from the vanilla dropdown button before that
        // component is removed, so only the added CM_Item remains to handle the control.
        var widgetGo = UnityEngine.Object.Instantiate(
            item.m_enumDropdownInputPrefab, item.m_inputAlign);

        var enumBtn = widgetGo.GetComponent<CM_SettingsEnumDropdownButton>();

        var control = widgetGo.AddComponent<CM_Item>();
        control.Setup();

        popupItemPrefab = enumBtn.m_popupItemPrefab;
        popupAnchor = enumBtn.m_popupWindowAlign;

        if (widgetGo.GetComponent<BoxCollider2D>() is {} col2d)
        {
            col2d.size = new(Layout.ControlW, Layout.ControlH);
            col2d.offset = new(Layout.ControlOfsX, Layout.ControlOfsY);
        }

        // Unity's Destroy takes effect only after the current frame, so the component is disabled
        // first to stop it acting in the meantime.
        enumBtn.enabled = false;
        if (_popupWindow is not null)
            enumBtn.m_popupWindow = _popupWindow;
        
        UnityEngine.Object.Destroy(enumBtn);

        return control;
    }
    
    // tooltip
    
    private static void SetTooltip(CM_Item item, string headerKey, string? bodyKey = null)
    {
        // The tooltip text stays empty when no body key is given.
        item.TooltipInfo = new()
        {
            PositionType = TooltipPositionType.Static,
            TooltipHeader = headerKey.T(),
            TooltipText = bodyKey != null ? bodyKey.T() : "",
            UseTooptip = true,
        };

        // The localizer keeps the raw keys so the tooltip can be translated again later.
        var localizer = item.gameObject.AddComponent<TooltipInfoLocalizer>();
        if (localizer != null)
            localizer.Setup(headerKey, bodyKey);
    }
    
    #region Component inits

    private static void AddHeader(
        CM_PageSettings instance, CM_ScrollWindow window, Lst items,
        string labelKey,
        Color? color = null,
        float heightMultiplier = 1.5f,
        float? fontSize = null)
    {
        var item = CreateSettingsItem(instance, window, items, labelKey, color);
        if (item == null)
            return;

        var itemRt = item.gameObject.GetComponent<RectTransform>()
                     ?? item.transform.TryCast<RectTransform>();
        if (itemRt != null)
            itemRt.sizeDelta = new(
                itemRt.sizeDelta.x,
                itemRt.sizeDelta.y * heightMultiplier);

        // The background and, further down, the collider are switched off, so header rows are
        // neither drawn as items nor clickable.
        item.m_background.enabled = false;

        var titleText = item.transform.Find("Title/TitleText")
                            ?.GetComponent<TextMeshPro>();
        if (titleText != null)
        {
            var textRt = titleText.rectTransform;
            // The title is confined to the lower 60 percent of the row, inset 10 units from the
            // left and aligned bottom-left.
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = new(1f, 0.6f);
            textRt.offsetMin = new(10f, 0f);
            textRt.offsetMax = new(0f, 0f);
            titleText.alignment = TextAlignmentOptions.BottomLeft;
            // An explicit fontSize wins. Otherwise the maximum size is scaled, so a maximum of 30
            // becomes 45 at 1.5.
            titleText.fontSizeMax = fontSize ?? (titleText.fontSizeMax * heightMultiplier);
        }

        var boxCol = item.gameObject.GetComponent<BoxCollider2D>();
        if (boxCol != null)
            boxCol.enabled = false;
    }
    
    private static BoolHandle? AddBoolToggle(
        CM_PageSettings instance, CM_ScrollWindow window, Lst items,
        string labelKey, string? descriptionKey,
        Func<bool> getter, Action<bool> setter)
    {
        var item = CreateSettingsItem(instance, window, items, labelKey);
        if (item == null)
            return null;

        // remove the default vanilla toggle
        var vanillaToggle = item.GetComponentInChildren<CM_SettingsToggleButton>();
        if (vanillaToggle != null)
            vanillaToggle.Destroy();

        var (control, label) = SetupControlButton(item, item.m_toggleInputPrefab);
        var collider = control.GetComponentInChildren<Collider2D>();
        if (collider != null)
            collider.enabled = false;

        #region internal interface

        // Only the label changes here, showing the "on" text in green or the "off" text in red,
        // and nothing happens without a label.
        void Set(bool val)
        {
            if (label == null) return;

            {
                label.SetText((val ? "ui.on" : "ui.off").T());
                label.color = val ? Color.green : Color.red;
            }
        }

        // The current value is read through the getter on every click, so the state lives in the
        // config rather than in this closure.
        void Toggle(int _)
        {
            var newVal = !getter();
            setter(newVal);
            Set(newVal);
        }

        #endregion

        Set(getter());

        if (descriptionKey != null)
            SetTooltip(item, labelKey, descriptionKey);

        item.SetEvents(
            onClick: Toggle);

        // The returned handle wraps Set, so outside code can redraw the label after changing the
        // value elsewhere.
        return new(Set);
    }
    
    private static void AddButton(
        CM_PageSettings instance, CM_ScrollWindow window, Lst items,
        string labelKey, string? descriptionKey,
        string buttonTextKey, Action onClick)
    {
        var item = CreateSettingsItem(instance, window, items, labelKey);
        if (item == null)
            return;

        // The button reuses the toggle prefab, and its collider is disabled so that clicks go to
        // the row's event.
        var (control, label) = SetupControlButton(item, item.m_toggleInputPrefab);

        var collider = control.GetComponentInChildren<Collider2D>();
        if (collider != null)
            collider.enabled = false;

        if (label != null)
        {
            label.SetText(buttonTextKey.T());
            label.AttachToTMP(buttonTextKey);
            // The compound OR adds underline to the uppercase style set in SetupControlButton.
            label.fontStyle |= FontStyles.Underline;
            label.color = UIManager.AccentColor;
        }

        if (descriptionKey != null)
            SetTooltip(item, labelKey, descriptionKey);

        // The int argument from the press callback is discarded.
        item.SetEvents(
            onClick: _ => onClick());
    }

    private static TextHandle? AddTextDisplay(
        CM_PageSettings instance, CM_ScrollWindow window, Lst items,
        string labelKey, string initialText = "")
    {
        var item = CreateSettingsItem(instance, window, items, labelKey);
        if (item == null)
            return null;

        // The text display reuses the toggle prefab with its CM_Item destroyed and its collider
        // disabled, which leaves it as text only.
        var displayGo = UnityEngine.Object.Instantiate(
            item.m_toggleInputPrefab, item.m_inputAlign);

        var itemComp = displayGo.GetComponent<CM_Item>();
        if (itemComp != null)
            UnityEngine.Object.Destroy(itemComp);

        var boxCol = displayGo.GetComponent<BoxCollider2D>();
        if (boxCol != null)
            boxCol.enabled = false;

        if (displayGo.GetComponent<RectTransform>() is {} rectTransform)
            rectTransform.anchoredPosition3D = Layout.WidgetAnchorPosition;
        
        // Without a TextMeshPro this returns null, but the row has already been added to the list.
        if (displayGo.GetComponentInChildren<TextMeshPro>() is not {} tmp) return null;
        
        tmp.SetText(initialText);
        return new(tmp);
    }
    
    private static TextHandle? AddTextRegion(
        CM_PageSettings instance, CM_ScrollWindow window, Lst items,
        string labelKey,
        Color? color = null,
        float heightMultiplier = 2f,
        float? fontSize = null)
    {
        var item = CreateSettingsItem(instance, window, items, labelKey, color);
        if (item == null)
            return null;

        var itemRt = item.gameObject.GetComponent<RectTransform>()
                     ?? item.transform.TryCast<RectTransform>();
        if (itemRt != null)
            itemRt.sizeDelta = new(
                itemRt.sizeDelta.x,
                itemRt.sizeDelta.y * heightMultiplier);

        item.m_background.enabled = false;

        var titleText = item.transform.Find("Title/TitleText")
                            ?.GetComponent<TextMeshPro>();
        if (titleText != null)
        {
            var textRt = titleText.rectTransform;
            textRt.anchorMin = Vector2.zero;
            // The title fills the whole row and is centered, so text set through the returned
            // handle replaces the label in place.
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new(10f, 0f);
            textRt.offsetMax = new(0f, 0f);
            titleText.alignment = TextAlignmentOptions.Center;
        }

        var boxCol = item.gameObject.GetComponent<BoxCollider2D>();
        if (boxCol != null)
            boxCol.enabled = false;

        return titleText != null ? new(titleText) : null;
    }

    private static EnumHandle<T>? AddEnumDropdown<T>(
        CM_PageSettings instance, CM_ScrollWindow window, Lst items,
        string labelKey, string? descriptionKey,
        Func<T> getter, Action<T> setter,
        IReadOnlyList<(string Label, T Value)> options) where T : notnull
    {
        var item = CreateSettingsItem(instance, window, items, labelKey);
        if (item == null)
            return null;

        var control = SetupEnumButton(item,
            out var popupItemPrefab,
            out var popupAnchor);

        if (control == null)
            return null;

        void Refresh(T val)
        {
            // The label defaults to the value's ToString and is replaced by the first option whose
            // value matches. With options ("Low", 0) and ("High", 1), the value 1 shows "High" and
            // the value 2 shows "2".
            var displayLabel = val.ToString() ?? "";
            foreach (var (lbl, v) in options)
            {
                if (!EqualityComparer<T>.Default.Equals(v, val)) continue;
                
                displayLabel = lbl;
                break;
            }

            control.SetText(displayLabel);
        }

        Refresh(getter());

        if (descriptionKey != null)
            SetTooltip(item, labelKey, descriptionKey);

        // The getter is passed on to the popup, so each opening highlights the value current at
        // that time.
        item.SetEvents(
            onClick: _ => ShowEnumPopup(getter, setter, options,
                control, popupItemPrefab, popupAnchor, Refresh));

        return new(Refresh);
    }

    private static void ShowEnumPopup<T>(
        Func<T> getter, Action<T> setter, IReadOnlyList<(string Label, T Value)> options,
        CM_Item button, GameObject? popupItemPrefab, Transform? popupAnchor, Action<T> refreshButton)
    {
        if (_popupWindow == null)
            return;

        // The last opening's items are destroyed, so only this opening's options stay.
        foreach (var oldItem in _popupItems)
            UnityEngine.Object.Destroy(oldItem);
        _popupItems.Clear();

        Lst popupContentItems = new();
        // The current value is read once per opening and used only to highlight the matching
        // option.
        var currentVal = getter();
        foreach (var (optLabel, optVal) in options)
        {
            var itemGo = UnityEngine.Object.Instantiate(
                popupItemPrefab, _popupWindow.transform);
            // The object is tracked even without a CM_Item, so it is still destroyed at the next
            // opening.
            _popupItems.Add(itemGo);
            var popupItem = itemGo.GetComponent<CM_Item>();
            if (popupItem == null)
                continue;

            popupItem.Setup();
            popupItem.SetText(optLabel);
            popupItem.SetScaleFactor(1f);
            popupItem.ForcePopupLayer(true);

            // The selected option gets the accent color, and every other option is gray.
            bool isSelected = EqualityComparer<T>.Default.Equals(optVal, currentVal);
            GuiUtils.SetItemColor(popupItem, 
                isSelected ? UIManager.AccentColor : Color.gray,
                isSelected ? UIManager.AccentColor : Color.gray);

            var iface = popupItem.TryCast<iScrollWindowContent>();
            if (iface != null)
                popupContentItems.Add(iface);

            popupItem.SetEvents(
                onClick: _ =>
                {
                    // Choosing an option stores it, updates the dropdown button's text and closes
                    // the popup.
                    setter(optVal);
                    refreshButton(optVal);
                    _popupWindow!.SetVisible(false);
                });
        }

        // Without an anchor, the popup stays wherever it was last placed.
        if (popupAnchor != null)
            _popupWindow.transform.position = popupAnchor.position;

        _popupWindow.SetContentItems(popupContentItems, Layout.ItemPadding);
        _popupWindow.SetVisible(true);
    }
    

    #endregion
    #endregion

    #region Button handlers

    /// <summary>
    /// Stops the audio test loop and resets the page's inputs and value holders. It then marks no
    /// vanilla submenu as current before showing the skins window.
    /// </summary>
    private static void OnSkinsSettingsButtonPressed(int _)
    {
        if (_pageInstance == null || _settingsWindow == null)
            return;

        CM_PageSettings.ToggleAudioTestLoop(false);

        _pageInstance.ResetAllInputFields();
        _pageInstance.ResetAllValueHolders();
        _pageInstance.m_currentSubMenuId = eSettingsSubMenuId.Invalid;

        _pageInstance.ShowSettingsWindow(_settingsWindow);
    }

    #endregion
}
