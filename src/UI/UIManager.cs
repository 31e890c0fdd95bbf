/*
 * Adds a skin selection button to each lobby bar by cloning the clothes button, and drives the
 * popup that lists skin groups for each gear slot. Pressing the button builds one header per entry
 * in GearSlots. Each header lists the vanilla group first, then every group SkinManager matches
 * for that slot's context, and marks the saved choice as active. Picking an item saves the group
 * GUID under the slot's offline gear id in the persistent user config and reapplies skins under
 * the equipped item's GameObject. A cache that maps each lobby bar to its button lets later
 * patches hide the button at intro and blink it back in for the local player.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Skins.Utils;
using TMPro;
using Skins.Data;
using Skins.Manifest;
using Skins.Textures;
using Skins.UI.Menu;
using Skins.Utils.Ext;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using CellMenu;
using FluffyUnderware.DevTools.Extensions;
using GameData;
using Player;
using Skins.Localization;
using Skins.Target;
using UnityEngine;
using UnityEngine.UI;

namespace Skins.UI
{
    [HarmonyPatch]
    public class UIManager
    {
        /// <summary>
        /// Shared accent used for the DevUI text, the progress fill, the lobby button and popup
        /// descriptions.
        /// </summary>
        public static readonly Color AccentColor = new Color32(137, 180, 250, 255);
        
        /// <summary>
        /// One delegate instance is handed to every cloned lobby button; the int argument from the
        /// button is ignored.
        /// </summary>
        private static readonly Action<int> OnOfflineGearShowSkinSelectPopup = OpenOfflineGearSkinSelect;

        /// <summary>
        /// This order sets the order of the headers in the skin popup.
        /// </summary>
        public static readonly List<InventorySlot> GearSlots = new()
        {
            InventorySlot.GearStandard,
            InventorySlot.GearSpecial,
            InventorySlot.GearClass,
            InventorySlot.GearMelee
        };

        private static Sprite? _pluginIcon = null;
        
        /// <summary>
        /// Must run before the popup is opened for the plugin icon to appear on items; if the icon
        /// fails to load, items are built without sprites set.
        /// </summary>
        public static void Initialize()
        {
            global::Localization.Text.UpdateAllTexts();
            
            Texture2D tex = TextureLibrary.Load(Path.Combine(ModData.PluginFolder, "icon.png"), managed: false);
            if (tex != null)
                _pluginIcon = tex.SpriteFromTexture2D();
        }

        private static void OpenOfflineGearSkinSelect(int _)
        {
            PlayerBackpack playerBackpack = PlayerBackpackManager.LocalBackpack;

            
            SelectionPopupMenu selectMenu = new SelectionPopupMenu();

            foreach (InventorySlot slot in GearSlots)
            {
                Logger.Debug($"[UIManager.OpenOfflineGearSkinSelect] Setting up skin select for slot {slot}");

                string bpName = LocaleUtils.GetSlotGearSelectLocalizedText(slot);
                
                
                SelectionPopupHeader header = new SelectionPopupHeader(bpName)
                {
                    SetActiveConfirmText = $"<color=orange>{Loc.T("gear.select.clickAgain")}</color>",
                    IsActiveText = $"<color=green>{Loc.T("gear.select.active")}</color>",
                };

                TargetContext ctx = playerBackpack.GetContextForSlot(slot);
                // Null when the slot holds nothing, which leaves ApplicationTarget null, so a
                // selection is saved but not applied.
                BackpackItem? bkpkItem = playerBackpack.TryGetBackpackItem(slot, out BackpackItem item) ? item : null;

                // A local function, so each item captures this slot's header, context and target.
                void AddGroup(SkinGroup group)
                {
                    SkinSelectionPopupItem popupItem = new SkinSelectionPopupItem
                    {
                        DisplayName = group.Name.Resolve(),
                        ID = group.Guid,
                        SubTitle = group.Author.Resolve(),
                        Description = group.Description?.Resolve(),
                        setActiveAction = OnOfflineGearSkinSelected,
                        upperTextCustomization = AuthorTextDecoration,
                        subtitleTextCustomization = DescriptionTextDecoration,
                        Context = ctx,
                        ApplicationTarget = bkpkItem?.Instance?.gameObject,
                        SkinGUID = group.Guid,
                        IsVanilla = group.Guid == SkinGroup.Vanilla.Guid
                    };

                    if (_pluginIcon != null)
                    {
                        popupItem.SpriteLarge = _pluginIcon;
                        popupItem.SpriteSmall = _pluginIcon;
                    }

                    header.AddItem(popupItem);
                }

                // The active item falls back to the vanilla GUID when the config is missing or has
                // no entry; a context without an offline gear id looks up key 0.
                header.ActiveItemID =
                    (PersistentConfig<UserConfig>.Instance?.CurrentSkinConfig.OfflineGear.TryGetValue(
                        ctx.OfflineGearId ?? 0,
                        out string activeSkinId) ?? false)
                        ? activeSkinId
                        : SkinGroup.Vanilla.Guid;
                
                // Vanilla is added first, so it heads every slot's list.
                AddGroup(SkinGroup.Vanilla);
                
                foreach (SkinGroup group in SkinManager.GetAllMatchingGroups(ctx))
                    AddGroup(group);

                selectMenu.AddHeader(header);
            }

            selectMenu.Show(0);
        }

        private static void OnOfflineGearSkinSelected(ISelectionPopupItem item)
        {
            // Both guards return before anything is saved, so a context without an offline gear id
            // never writes to the config.
            if (item is not SkinSelectionPopupItem skinItem)
            {
                Logger.Warn("[UIManager] OnSkinSelected called with non-skin item.");
                return;
            }

            TargetContext ctx = skinItem.Context;
            if (!ctx.OfflineGearId.HasValue)
            {
                Logger.Warn($"[UIManager] Selected skin for item with no offline gear id - context: {ctx}");
                return;
            }
            
            // Save selection
            if (PersistentConfig<UserConfig>.Instance != null)
            {
                // Overwrites any earlier choice for this gear id and writes the config out at
                // once.
                PersistentConfig<UserConfig>.Instance.CurrentSkinConfig.OfflineGear[ctx.OfflineGearId.Value] =
                    skinItem.IsVanilla ? SkinGroup.Vanilla.Guid : skinItem.SkinGUID;
                PersistentConfig<UserConfig>.Save();
            }
            else
            {
                Logger.Warn("[UIManager] Cannot save skin selection because UserConfig.Instance is null.");
            }
            
            // Now apply
            if (skinItem.ApplicationTarget != null)
            {
                // Applying needs the item GameObject captured when the popup was built; without
                // it, only the save above happens.
                ItemEquippable? equippable = skinItem.ApplicationTarget.GetComponent<ItemEquippable>();
                if (equippable != null)
                {
                    // Gear with shell casing data gets its shell pool prepared for the gear id
                    // before skins are reapplied under the target.
                    ShellTypes? shellType = equippable.ShellCasingData?.ShellCasingType;
                    if (shellType != null)
                    {
                        ShellSkinning.SetupPoolForGear(ctx.OfflineGearId.Value, shellType.Value);
                    }
                }
                
                SkinManager.UpdateTargetsUnder(skinItem.ApplicationTarget);
            }
        }

        private static string AuthorTextDecoration(ISelectionPopupItem item, string text) => text;
        
        /// <summary>
        /// Wraps the description in a colour tag built from AccentColor's HTML form and closed by
        /// &lt;/color&gt;.
        /// </summary>
        private static string DescriptionTextDecoration(ISelectionPopupItem item, string text) =>
            $"<{AccentColor.ToHtml()}>{text}</color>";


        [HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.SetupFromPage))]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void AddLobbyBarSelectSkinEntryPoint(CM_PlayerLobbyBar __instance)
        {
            // The header's position is the vertical reference for placing the cloned button.
            RectTransform? weaponsHeaderRect = __instance.m_weaponsHeaderText.transform.GetComponent<RectTransform>();

            // Clone clothes button
            CM_LobbyScrollItem skinSelectLobby = UnityEngine.Object.Instantiate(__instance.m_clothesButton, __instance.m_clothesButton.transform.parent, true);
            
            // The clone shares the clothes button's parent; Setup and the new callback make it
            // open the skin popup.
            skinSelectLobby.Setup();
            skinSelectLobby.gameObject.name = "Skins Select Button";
            skinSelectLobby.SetOnBtnPressCallback(OnOfflineGearShowSkinSelectPopup);
            
            RectTransform? rt = skinSelectLobby.transform.TryCast<RectTransform>();
            // Layout is skipped if either transform is missing, but the label and cache steps
            // below still run.
            if (rt != null && weaponsHeaderRect != null)
            {
                Vector2 pos = rt.anchoredPosition;
                // The button sits 15 units above the weapons header, is re-anchored to the middle
                // of the right edge, then moves 32 units to the right.
                pos.y = weaponsHeaderRect.anchoredPosition.y + 15f;
                rt.anchoredPosition = pos;

                Vector2 anchor = new Vector2(1f, 0.5f);
                rt.anchorMax = anchor;
                rt.anchorMin = anchor;

                rt.Translate(new Vector3(32f, 0, 0));
                
                // Legacy lobby compat
                if (PluginUtils.IsPluginLoaded(Plugin.GUID_LEGACY_LOBBY))
                    rt.Translate(new Vector3(83, 160f, 0f));

                // The width passed to the item fix is 40% of the current width, so 200 becomes 80.
                GuiUtils.FixLobbyScrollItem(
                    item: skinSelectLobby,
                    newX: rt.sizeDelta.x * 0.4f,
                    leftLineThickness: 12f,
                    lineThickness: 4f
                );
                GuiUtils.SetItemColor(skinSelectLobby, spriteColor: AccentColor, textColorAll: Color.white);
            }

            Loc.TrySetExistingTMP(skinSelectLobby, "ui.skinsButton");

            // updateExisting replaces the stored button if this bar is set up again, so the hide
            // and blink patches act on the latest clone.
            GameStateCache.LobbyBar2LobbyScrollItem.Save(__instance, skinSelectLobby, updateExisting: true);
        }
        
        // Make sure the button is set inactive
        [HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.PrepareForIntro))]
        [HarmonyWrapSafe]
        [HarmonyPostfix]
        private static void Postfix__LobbyBar_PrepareForIntro(CM_PlayerLobbyBar __instance)
        {
            // Bars with no cached button are skipped.
            CM_LobbyScrollItem? btn = GameStateCache.LobbyBar2LobbyScrollItem.Get(__instance);
            if (btn != null)
                btn.gameObject.SetActive(false);
        }
        
        // Hack: blink in the skin button with other elements
        [HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.SpawnPlayerModel))]
        [HarmonyWrapSafe]
        [HarmonyPostfix]
        private static void Postfix__LobbyBar_SpawnPlayerModel(CM_PlayerLobbyBar __instance)
        {
            CM_LobbyScrollItem? btn = GameStateCache.LobbyBar2LobbyScrollItem.Get(__instance);
            
            // Only the local player's bar brings the button back; on other bars it stays as
            // PrepareForIntro left it.
            if (btn != null && __instance.m_player != null && __instance.m_player.IsLocal) {
                CoroutineManager.BlinkIn(btn, 1.2f, null);
            }
        }
        
        [HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.ShowWeaponSelectionPopup))]
        [HarmonyWrapSafe]
        [HarmonyPostfix]
        private static void AddWeaponSelectSkinEntryPoint(CM_PlayerLobbyBar __instance)
        {
        }
        
        [HarmonyPatch(typeof(CellMenu.CM_PageSettings), nameof(CellMenu.CM_PageSettings.Setup))]
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void AddHotReloadButton(CM_PageSettings __instance)
        {
            Logger.Warn("Uhh... maybe TheArchive should find a better way to store offset, because I hate to have to take VeryHigh priority ;)");
        }

        private static void OnPageMenuSettingReloadSkins(int _)
        {
            ReloadSkins();
        }

        public static void ReloadSkins()
        {
            // Without this behaviour there is nothing to run the coroutine on, so the reload is
            // dropped with an error.
            if (Plugin.UnityBehaviourProcess == null)
            {
                Logger.Error("[UIManager] Cannot reload skins because UnityBehaviourProcess is null.");
                return;
            }
            
            // Kick off reload coroutine
            Plugin.UnityBehaviourProcess.StartCoroutine(SkinManager.Reload().WrapToIl2Cpp());
        }
        
        private static void OnPageMenuSettingOpenGlobalSkinsFolder(int _)
        {
            OpenGlobalSkinsFolder();
        }

        public static void OpenGlobalSkinsFolder()
        {
            // Opens the skins folder by starting explorer.exe with the folder path as its
            // argument, without waiting for the window.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = ModData.SkinsFolder,
                UseShellExecute = true
            });
        }
    }
}
