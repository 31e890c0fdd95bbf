/*
 * Drives the lobby bar's skins popup, the settings page, the hot reload key and localisation
 * through GameHost, with skins written to World.SkinsFolder. Skin writes a one-material colour
 * group for a gear. Reload starts a reload and steps frames until it ends. CleanUp deletes the
 * groups, removes the choices that point at them, saves config.json and reloads. All tests share
 * the persisted config and loadout, so each one cleans up in finally.
 */
using CellMenu;
using GameData;
using Host;
using Localization;
using Player;
using Skins.Config;
using Skins.Data;
using Skins.Localization;
using Skins.UI;
using Skins.Utils;
using TMPro;
using UnityEngine;
using Xunit;

namespace Skins.Tests;

public class MenuTests
{
    private static CM_PlayerLobbyBar Bar => GameHost.LoadoutPage.m_playerLobbyBars[0];
    /// <summary>
    /// The Skins button is found through a cache keyed by the lobby bar.
    /// </summary>
    private static CM_LobbyScrollItem SkinsButton => GameStateCache.LobbyBar2LobbyScrollItem.Get(Bar);
    private static List<CM_LobbyScrollItem> Cards => Bar.m_popupScrollWindow.ContentItems.Cast<CM_LobbyScrollItem>().ToList();
    /// <summary>
    /// Group names appear as the guid followed by " name", so this matches one card per guid.
    /// </summary>
    private static CM_LobbyScrollItem Card(string guid) => Cards.Single(c => c.m_nameText.text == guid + " name");
    private static Dictionary<uint, string> Chosen => PersistentConfig<UserConfig>.Instance.CurrentSkinConfig.OfflineGear;
    private static string ConfigJson => File.ReadAllText(Path.Combine(World.DataFolder, "config.json"));
    /// <summary>
    /// Simulates a click by invoking the item's callback with its own ID.
    /// </summary>
    private static void Press(CM_Item item) => item.OnBtnPressCallback(item.ID);

    /// <summary>
    /// Throws unless exactly one renderer in the slot's gear has the given name.
    /// </summary>
    private static Color Worn(InventorySlot slot, string part) =>
        GameHost.Loadout[slot].GetComponentsInChildren<MeshRenderer>().Single(r => r.name == part).sharedMaterial.GetColor("_Color");

    /// <summary>A skin group for one gear that colours one of its materials.</summary>
    private static void Skin(string guid, uint gear, string material, int r, int g, int b) =>
        World.Group(Path.Combine(World.SkinsFolder, guid), guid, World.ForGear(gear), ("part.mattarget.json",
            $$"""{"material_name": "{{material}}", "properties": {"_Color": {"type": "Color", "data": {"r": {{r}}, "g": {{g}}, "b": {{b}} } } } }"""));

    private static void Reload()
    {
        UIManager.ReloadSkins();
        // Steps up to 600 frames, stopping as soon as SkinManager is no longer reloading.
        for (var i = 0; i < 600 && SkinManager.InReload; i++) World.Frames();
    }

    /// <summary>Removes the test's skin folders and choices, then reloads so the gear wears what it did.</summary>
    private static void CleanUp(params string[] guids)
    {
        foreach (var guid in guids) Directory.Delete(Path.Combine(World.SkinsFolder, guid), true);
        // ToList is taken before removing, so the dictionary is not changed while it is
        // enumerated.
        foreach (var gear in Chosen.Where(c => guids.Contains(c.Value)).Select(c => c.Key).ToList()) Chosen.Remove(gear);
        // The choice removals are saved, so config.json no longer names the deleted groups.
        PersistentConfig<UserConfig>.Save();
        Reload();
    }

    [Fact]
    public void LobbySkinsButtonPicksASkinThatIsSavedAndWorn()
    {
        World.Start();
        Skin("menu.pick", 1, "Rifle_Body", 1, 0, 0);
        Reload();
        try
        {
            World.Frames();
            var button = SkinsButton;
            Assert.Equal("Skins Select Button", button.name);
            Assert.Equal("Skins", button.GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(UIManager.AccentColor with { a = 0.5f }, button.GetComponent<SpriteRenderer>().color);
            // The button sits 15 units above the weapons header.
            Assert.Equal(Bar.m_weaponsHeaderText.rectTransform.anchoredPosition.y + 15, ((RectTransform)button.transform).anchoredPosition.y);
            Bar.PrepareForIntro();
            // Hidden during the intro; shown once the player model spawns and 80 frames have
            // passed.
            Assert.False(button.gameObject.activeSelf);
            Bar.SpawnPlayerModel();
            World.Frames(80);
            Assert.True(button.gameObject.activeSelf);

            Press(button);
            Assert.True(Bar.m_popupVisible);
            Assert.Equal(["Primary Weapon Skins", "Special Weapon Skins", "Tool Skins", "Melee Weapon Skins"], Bar.m_popupScrollWindow.Tabs.Select(t => t.Text));
            Assert.Equal(["Vanilla", "menu.pick name"], Cards.Select(c => c.m_nameText.text));
            // The first press only shows the card's info; the second press on the same card
            // applies it.
            Press(Card("menu.pick"));
            Assert.Equal("menu.pick name", Bar.m_popupScrollWindow.InfoBox.Title);
            Press(Card("menu.pick"));

            Assert.Contains("Active", Card("menu.pick").m_descText.text);
            // The choice is saved in config.json, the rifle wears red and a casing pool is set up
            // for gear 1.
            Assert.Contains("\"1\": \"menu.pick\"", ConfigJson);
            Assert.Equal(Color.red, Worn(InventorySlot.GearStandard, "Rifle_Body"));
            Assert.NotNull(WeaponShellManager.Current.m_root.transform.Find("ShellSkinning_Pool_1"));
        }
        finally
        {
            CleanUp("menu.pick");
        }
    }

    [Fact]
    public void PopupListsEachSlotsGroupsMarksTheSavedOneAndActivatesOnTwoClicksInARow()
    {
        World.Start();
        Skin("menu.a", 1, "Rifle_Body", 1, 0, 0);
        Skin("menu.b", 2, "Shotgun_Body", 1, 0, 0);
        // This group targets gear 99, which has no slot here, so it is never listed.
        Skin("menu.none", 99, "Rifle_Body", 1, 0, 0);
        Reload();
        // With no choice for gear 1, the Vanilla card is the one marked Active.
        Chosen.Remove(1);
        Chosen[2] = "menu.b";
        try
        {
            Press(SkinsButton);
            var tabs = Bar.m_popupScrollWindow.Tabs;
            Assert.Equal(["Vanilla", "menu.a name"], Cards.Select(c => c.m_nameText.text));
            Assert.Contains("Active", Cards[0].m_descText.text);

            Press(Card("menu.a"));
            // Pressing another card in between resets the pending click, so the third press does
            // not apply menu.a.
            Press(Cards[0]);
            Press(Card("menu.a"));
            // The second tab lists gear 2's groups, where menu.b is the saved choice.
            tabs[1].OnClick(1);
            Assert.Equal(["Vanilla", "menu.b name"], Cards.Select(c => c.m_nameText.text));
            Assert.Contains("Active", Card("menu.b").m_descText.text);
            Assert.DoesNotContain("Active", Cards[0].m_descText.text);
            tabs[0].OnClick(0);
            // Switching tabs clears any pending "Click again" prompt.
            Assert.DoesNotContain(Cards, c => c.m_descText.text.Contains("Click again"));
            Press(Card("menu.a"));
            Assert.Contains("Click again to apply", Card("menu.a").m_descText.text);
            Assert.False(Chosen.ContainsKey(1));

            Press(Card("menu.a"));
            Assert.Equal("menu.a", Chosen[1]);
            Assert.DoesNotContain("Active", Cards[0].m_descText.text);
        }
        finally
        {
            CleanUp("menu.a", "menu.b", "menu.none");
        }
    }

    [Fact]
    public void CardsIconOutlivesTheIdleSweep()
    {
        World.Start();
        // Immediate unload lets the sweep release idle groups during the 80 frames stepped below.
        var unload = World.Setting("SkinUnloadModeConf", eSkinUnloadMode.Immediate);
        try
        {
            World.Frames(80);
            Press(SkinsButton);
            // The Vanilla card's icon texture must still exist after the sweep.
            Assert.True(Cards[0].m_icon.sprite.texture);
        }
        finally
        {
            World.Setting("SkinUnloadModeConf", unload);
        }
    }

    [Fact]
    public void SettingsPageButtonsDoWhatTheySay()
    {
        World.Start();
        Skin("menu.settings", 4, "Hammer_Body", 0, 1, 0);
        Reload();
        var page = GameHost.SettingsPage;
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            var nav = page.m_movingContentHolder.GetComponentsInChildren<CM_Item>(true).Single(i => i.name == "SubMenuButton (Clone)");
            Assert.Equal("Skins", nav.GetComponentInChildren<TMP_Text>().text);
            // The submenu offset and the button scale are set when the Skins button is added.
            Assert.Equal((-180f, 0.85f), (page.m_subMenuItemOffset, nav.transform.localScale.x));
            Press(nav);
            var window = page.CurrentWindow;
            Assert.True(window.gameObject.activeInHierarchy);
            World.Frames();
            var items = window.GetComponentsInChildren<CM_SettingsItem>();
            CM_SettingsItem Item(string label) => items.Single(i => i.transform.Find("Title/TitleText").GetComponent<TMP_Text>().text == label);
            TMP_Text Value(string label) => Item(label).m_inputAlign.GetComponentInChildren<TMP_Text>();
            var message = items.Last().GetComponentInChildren<TMP_Text>(true);
            Assert.Equal("Skins", window.m_headers[0].text);
            Assert.Equal("v0.11.1", Value("Version").text);
            Assert.Equal("Open the folder that holds the skins of every profile.", Item("Global Skins Folder").TooltipInfo.TooltipText);

            var mipMaps = PersistentConfig<UserConfig>.Instance.PluginConfig.EnableMipMaps;
            Press(Item("Mip-Maps"));
            // One press flips mip-maps, updates the label text and colour, and saves the flag; the
            // second press restores the original value.
            Assert.Equal((mipMaps ? "Off" : "On", mipMaps ? Color.red : Color.green), (Value("Mip-Maps").text, Value("Mip-Maps").color));
            Assert.Contains($"\"enable_mip_maps\": {(!mipMaps).ToString().ToLower()}", ConfigJson);
            Assert.Equal("Reload skins for this to take effect.", message.text);
            Press(Item("Mip-Maps"));
            Assert.Equal(mipMaps, PersistentConfig<UserConfig>.Instance.PluginConfig.EnableMipMaps);

            Chosen[4] = "menu.settings";
            Press(Item("Update All Targets"));
            Assert.Equal(Color.green, Worn(InventorySlot.GearMelee, "Hammer_Body"));
            Assert.Equal(("All targets updated.", true), (message.text, message.gameObject.activeSelf));
            // The message stays visible and is hidden once 310 frames have passed.
            World.Frames(310);
            Assert.False(message.gameObject.activeSelf);

            // config.json is edited by hand to give gear 4 a different guid; reloading the
            // settings then leaves the hammer white.
            File.WriteAllText(Path.Combine(World.DataFolder, "config.json"), ConfigJson.Replace("\"4\": \"menu.settings\"", "\"4\": \"10chambers.vanilla\""));
            Press(Item("Reload Skins Settings"));
            Assert.Equal(Color.white, Worn(InventorySlot.GearMelee, "Hammer_Body"));
            Assert.Equal("Skins settings reloaded.", message.text);

            var bin = Directory.CreateTempSubdirectory("explorer-").FullName;
            var opened = Path.Combine(bin, "opened");
            // The script named explorer.exe writes its arguments to a file, and putting its folder
            // first on PATH makes it the program the button starts.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$*\" > '{opened}'\n");
            File.SetUnixFileMode(Path.Combine(bin, "explorer.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Press(Item("Global Skins Folder"));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, TimeSpan.FromSeconds(10)));
            // The button passes the global skins folder as its only argument.
            Assert.Equal(World.SkinsFolder, File.ReadAllText(opened).Trim());

            Press(Item("Reload Skins"));
            // The full reload starts at once and hides the message.
            Assert.True(SkinManager.InReload);
            Assert.False(message.gameObject.activeSelf);
            Reload();

            Press(Item("Update All Targets"));
            // Opening another settings window also hides the message.
            page.ShowSettingsWindow(page.m_allSettingsWindows[0]);
            Assert.False(message.gameObject.activeSelf);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            CleanUp("menu.settings");
        }
    }

    [Fact]
    public void HotReloadKeyShowsItsProgressAndPicksUpAChangedSkin()
    {
        World.Start();
        Skin("menu.hot", 1, "Rifle_Body", 1, 0, 0);
        Reload();
        Chosen[1] = "menu.hot";
        SkinManager.UpdateAllGroups();
        var overlay = DevUI.Instance.transform.Find("CenterTextDisplay Container").gameObject;
        var text = overlay.GetComponentInChildren<TMP_Text>(true);
        try
        {
            Assert.Equal(Color.red, Worn(InventorySlot.GearStandard, "Rifle_Body"));
            // The same group is rewritten blue, to be picked up only by a reload.
            Skin("menu.hot", 1, "Rifle_Body", 0, 0, 1);
            Engine.PressKey(KeyCode.F7);
            World.Frames(2);
            // While the hot reload setting is off, the key does nothing.
            Assert.False(SkinManager.InReload);

            World.Setting("EnableHotReloadKeyConf", true);
            Engine.PressKey(KeyCode.F7);
            World.Frames();
            Assert.True(SkinManager.InReload);
            // A second request during a reload is logged and ignored.
            UIManager.ReloadSkins();
            Assert.Contains("[SkinManager] Already reloading!", World.Log);
            var shown = new List<string>();
            for (var i = 0; i < 600 && SkinManager.InReload; i++)
            {
                // Records the overlay text on each frame while it is visible.
                if (overlay.activeSelf) shown.Add(text.text);
                World.Frames();
            }

            Assert.Equal("Unloading Assets...", shown[0]);
            // The reload text names the skins folder and counts the groups loaded.
            Assert.Contains(shown, t => t.StartsWith($"Reloading skins...\n<size=24>{World.SkinsFolder}</size>\n<b>1/"));
            Assert.False(overlay.activeSelf);
            Assert.Equal(new Color(0, 0, 1), Worn(InventorySlot.GearStandard, "Rifle_Body"));
        }
        finally
        {
            World.Setting("EnableHotReloadKeyConf", false);
            CleanUp("menu.hot");
        }
    }

    [Fact]
    public void LocaleKeysBecomeTextBlocksWhoseLabelsFollowTheLanguage()
    {
        World.Start();
        // Locale keys are added as text blocks after GameHost.TakenTextBlockId, so the existing
        // block keeps its "Lobby" text.
        Assert.Equal("io.zallerex.gtfo.Skins.ui.on", TextDataBlock.GetBlock(GameHost.TakenTextBlockId + 1).name);
        Assert.Equal("Lobby", Text.Get(GameHost.TakenTextBlockId));
        Assert.Equal("Skins", Text.Get(Loc.ID("ui.skinsButton")));

        var label = SkinsButton.GetComponentInChildren<TMP_Text>();
        var tooltip = GameHost.SettingsPage.GetComponentsInChildren<CM_SettingsItem>(true).First(i => i.TooltipInfo?.TooltipHeader == "Mip-Maps").TooltipInfo;
        // Both labels are given a wrong text, so UpdateAllTexts must write them again.
        label.text = tooltip.TooltipHeader = "stale";
        // The string has no English entry, so its French text is what resolves after the language
        // change.
        var name = JsonUtils.Deserialize<LocalizedString>("""{"de": "Rot", "fr": "Rouge"}""");
        Text.TextLocalizationService.CurrentLanguage = Language.French;
        try
        {
            Text.UpdateAllTexts();
            Assert.Equal(("Skins", "Mip-Maps"), (label.text, tooltip.TooltipHeader));
            Assert.Equal("Rouge", name.Resolve());
            Assert.Equal("On", Loc.T("ui.on"));
            // A key that is missing resolves to UNKNOWN with the language and key, instead of
            // throwing.
            Assert.Equal("UNKNOWN[en:no.such.key]", Loc.T("no.such.key"));
        }
        finally
        {
            // English is set again so later tests see the default language.
            Text.TextLocalizationService.CurrentLanguage = Language.English;
        }
    }
}
