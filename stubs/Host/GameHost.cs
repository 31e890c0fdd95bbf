// Host stand-in: loads the plug-in as BepInEx's IL2CPP chainloader does and plays the game's start with plain
// stand-in content (its shaders and data blocks, the menus, a level with the local player's loadout).
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using GameData;
using Gear;
using Localization;
using MTFO.API;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Host;

public static class GameHost
{
    public const float FrameTime = 1f / 60;
    public const uint TakenTextBlockId = 67676768;
    public const uint ClothesTextBlockId = 2;

    public static CM_PageSettings SettingsPage;
    public static CM_PageLoadout LoadoutPage;
    public static readonly Dictionary<InventorySlot, ItemEquippable> Loadout = new();

    /// <summary>Sets BepInEx's paths under the folder, registers and loads the plug-in, and plays the game's start.</summary>
    public static void Start(string bepInExRoot, string rundownPath = null)
    {
        // The user's application data folder, which every Windows account has.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        Paths.BepInExRootPath = bepInExRoot;
        Paths.ConfigPath = Path.Combine(bepInExRoot, "config");
        Directory.CreateDirectory(Paths.ConfigPath);

        var plugins = IL2CPPChainloader.Instance.Plugins;
        if (rundownPath != null)
        {
            plugins["com.dak.MTFO"] = new PluginInfo { Location = typeof(MTFOPathAPI).Assembly.Location };
            MTFOPathAPI.HasRundownPath = true;
            MTFOPathAPI.RundownPath = rundownPath;
        }
        var metadata = typeof(Skins.Plugin).GetCustomAttribute<BepInPlugin>();
        // BepInEx's chainloader scans for plug-ins, fills Plugins and calls Load itself. Here the
        // host puts the entries in by hand and calls Load directly, and only the BepInPlugin
        // attribute is read.
        plugins[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = typeof(Skins.Plugin).Assembly.Location };

        LoadGameData();
        new Skins.Plugin().Load();

        Globals.Global.OnAllManagersSetup?.Invoke();
        GameDataInit.Initialize();
        BuildMenus();
        StartLevel();
    }

    public static void Frame() => Engine.Step(FrameTime);

    /// <summary>The game's shaders, data blocks and language.</summary>
    private static void LoadGameData()
    {
        var gearProps = new[]
        {
            ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture), ("_EmissiveMap", ShaderPropertyType.Texture),
            ("_Color", ShaderPropertyType.Color), ("_Glossiness", ShaderPropertyType.Range), ("_Metallic", ShaderPropertyType.Float),
            ("_Offset", ShaderPropertyType.Vector),
        };
        new Shader("Cell/Player/CustomGearShader", gearProps);
        new Shader("Cell/Player/GearShader", gearProps);
        new Shader("Cell/Player/Display_GearShader", gearProps);
        foreach (var name in new[]
        {
            "GTFO/Standard", "Unlit/HolographicSight_3Layers", "Unlit/HolographicSight_Thermal", "GTFO/BlendHS", "GTFO/MeshDecal",
            "FX/FX_ParticleAdditive", "Cell/Player/Display_Hologram", "GTFO/Glass", "GTFO/Glass_DoubleSided", "GTFO/RefractiveGlass",
            "GTFO/RefractiveGlass_V2", "GTFO/TankGlass", "GTFO/Persistence/Clothing", "GTFO/FleshBulb", "GTFO/CMS_WorldProp",
        })
            new Shader(name, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));

        Localization.Text.TextLocalizationService = new TextLocalizationService();
        TextDataBlock.AddBlock(new TextDataBlock { name = "Game.Lobby.Title", persistentID = TakenTextBlockId, Translations = { [Language.English] = "Lobby" } });
        for (uint id = 1; id <= 4; id++)
            PlayerOfflineGearDataBlock.AddBlock(new PlayerOfflineGearDataBlock { name = $"OfflineGear_{id}", persistentID = id, internalEnabled = true });
        WeaponShellCasingDataBlock.AddBlock(new WeaponShellCasingDataBlock { persistentID = 1, ShellCasingType = ShellTypes.ShellType_9mm });
        WeaponShellCasingDataBlock.AddBlock(new WeaponShellCasingDataBlock { persistentID = 2, ShellCasingType = ShellTypes.ShellType_12_Gauge });
    }

    /// <summary>A level: the shell manager's pools, the local player's loadout, then the factory's end.</summary>
    private static void StartLevel()
    {
        var wsm = new GameObject("WeaponShellManager").AddComponent<WeaponShellManager>();
        wsm.m_root = new GameObject("ShellRoot");
        wsm.m_shell_9mm_prefab = Part("Shell_9mm", "Shell_Brass", "Shell_9mm_Mesh");
        wsm.m_shell_45_ACP_prefab = Part("Shell_45ACP", "Shell_Brass", "Shell_45ACP_Mesh");
        wsm.m_shell_338_prefab = Part("Shell_338", "Shell_Brass", "Shell_338_Mesh");
        wsm.m_shell_12_Gauge_prefab = Part("Shell_12Gauge", "Shell_Red", "Shell_12Gauge_Mesh");
        wsm.SetupPools();

        SpawnGear(InventorySlot.GearStandard, 1, "Rifle", 1, true);
        SpawnGear(InventorySlot.GearSpecial, 2, "Shotgun", 2, true);
        SpawnGear(InventorySlot.GearClass, 3, "Sentry", 0, false);
        SpawnGear(InventorySlot.GearMelee, 4, "Hammer", 0, false);

        LevelGeneration.Builder.OnFactoryDone();
    }

    /// <summary>
    /// Gear as the game builds it: a part holder over the gear's item, whose parts each carry a renderer, and
    /// OnAllPartsSpawned once it is whole; the item goes into the local backpack.
    /// </summary>
    public static ItemEquippable SpawnGear(InventorySlot slot, uint offlineId, string name, uint shellCasingId, bool gun)
    {
        var range = new GearIDRange { PlayfabItemInstanceId = $"OfflineGear_ID_{offlineId}" };
        range.SetCompID(eGearComponent.WeaponShellCasing, shellCasingId);

        var holder = new GameObject($"GearPartHolder_{name}").AddComponent<GearPartHolder>();
        holder.GearIDRange = range;
        var itemGo = new GameObject(name);
        itemGo.transform.SetParent(holder.transform);
        ItemEquippable item;
        if (gun)
        {
            var weapon = itemGo.AddComponent<BulletWeapon>();
            weapon.ShellCasingData = new ItemSync.ShellCasingData { ShellCasingType = WeaponShellCasingDataBlock.GetBlock(shellCasingId).ShellCasingType };
            weapon.Owner = new PlayerAgent { IsLocallyOwned = true };
            weapon.m_magDropPool = new GameObjectPool();
            weapon.m_magDropPool.Setup(Part($"{name}_MagDrop", $"{name}_Mag", $"{name}_Mag_Mesh"), 2, GameObjectPoolType.Regular, $"{name}_MagPool");
            item = weapon;
        }
        else item = itemGo.AddComponent<ItemEquippable>();
        item.GearIDRange = range;
        Part($"{name}_Body", $"{name}_Body", $"{name}_Body_Mesh").transform.SetParent(itemGo.transform);
        Part($"{name}_Grip", "Gear_Grip", $"{name}_Grip_Mesh").transform.SetParent(itemGo.transform);

        holder.OnAllPartsSpawned();
        item.OnGearSpawnComplete();
        PlayerBackpackManager.LocalBackpack.Slots[slot] = new BackpackItem { Instance = item, GearIDRange = range };
        Loadout[slot] = item;
        return item;
    }

    /// <summary>A part with a renderer whose material uses the game's gear shader.</summary>
    private static GameObject Part(string name, string material, string mesh)
    {
        var go = new GameObject(name);
        var mat = new Material(Shader.Find("Cell/Player/CustomGearShader")) { name = material };
        mat.SetTexture("_MainTex", new Texture2D(4, 4) { name = $"{material}_Albedo" });
        mat.SetColor("_Color", Color.white);
        mat.SetFloat("_Glossiness", 0.5f);
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh };
        return go;
    }

    private static GameObject Ui(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    private static T Text<T>(string name, Transform parent, string text = "") where T : TMP_Text
    {
        var t = Ui(name, parent).AddComponent<T>();
        t.text = text;
        return t;
    }

    private static CM_ScrollWindow Window(string name, Transform parent = null)
    {
        var window = Ui(name, parent).AddComponent<CM_ScrollWindow>();
        window.m_headers.Add(Text<TextMeshPro>("Header", window.transform));
        window.m_contentHolder = Ui("Content", window.transform).transform;
        window.InfoBox = Ui("InfoBox", window.transform).AddComponent<CM_ScrollWindowInfoBox>();
        return window;
    }

    /// <summary>The loadout page with the local player's lobby bar, and the settings page, set up as the game does.</summary>
    private static void BuildMenus()
    {
        LoadoutPage = Ui("CM_PageLoadout").AddComponent<CM_PageLoadout>();
        CM_PageLoadout.Current = LoadoutPage;
        LoadoutPage.m_popupAlign = Ui("PopupAlign", LoadoutPage.transform).transform;
        var bar = Ui("PlayerLobbyBar", LoadoutPage.transform).AddComponent<CM_PlayerLobbyBar>();
        bar.m_player = new SNetwork.SNet_Player { IsLocal = true };
        bar.m_weaponsHeaderText = Text<TextMeshPro>("WeaponsHeader", bar.transform, "WEAPONS");
        ((RectTransform)bar.m_weaponsHeaderText.transform).anchoredPosition = new Vector2(0, 200);

        var clothes = Colored(Ui("ClothesButton", bar.transform).AddComponent<CM_LobbyScrollItem>());
        clothes.gameObject.AddComponent<SpriteRenderer>();
        clothes.m_collider = clothes.gameObject.AddComponent<BoxCollider2D>();
        var content = Ui("ContentControl", clothes.transform).transform;
        ((RectTransform)content).sizeDelta = new Vector2(300, 60);
        foreach (var line in new[] { "StretchLineT", "StretchLineB", "StretchLineL", "StretchLineR", "Background" })
            Ui(line, content).AddComponent<SpriteRenderer>();
        TextDataBlock.AddBlock(new TextDataBlock { name = "Lobby.Clothes", persistentID = ClothesTextBlockId, Translations = { [Language.English] = "Clothes" } });
        Text<TextMeshPro>("Label", content, "CLOTHES").gameObject.AddComponent<TMP_Localizer>().m_blockId = ClothesTextBlockId;
        clothes.Setup();
        bar.m_clothesButton = clothes;

        bar.m_popupHolder = Ui("PopupHolder", bar.transform).transform;
        bar.m_popupScrollWindow = Window("PopupWindow", bar.m_popupHolder);
        bar.m_popupItemHolder = bar.m_popupScrollWindow.m_contentHolder;
        var card = Colored(Ui("CardPrefab").AddComponent<CM_LobbyScrollItem>());
        card.m_nameText = Text<TextMeshPro>("Name", card.transform);
        card.m_subTitleText = Text<TextMeshPro>("SubTitle", card.transform);
        card.m_descText = Text<TextMeshPro>("Description", card.transform);
        card.m_icon = Ui("Icon", card.transform).AddComponent<SpriteRenderer>();
        bar.m_clothesCardPrefab = card;
        LoadoutPage.m_playerLobbyBars = new[] { bar };
        bar.SetupFromPage(LoadoutPage);

        SettingsPage = Ui("CM_PageSettings").AddComponent<CM_PageSettings>();
        SettingsPage.m_movingContentHolder = Ui("MovingContent", SettingsPage.transform).transform;
        SettingsPage.m_subMenuItemOffset = -100;
        var navButton = Colored(Ui("SubMenuButton").AddComponent<CM_Item>());
        Text<TextMeshPro>("Text", navButton.transform);
        navButton.Setup();
        SettingsPage.m_subMenuButtonPrefab = navButton.gameObject;
        SettingsPage.m_scrollwindowPrefab = Window("ScrollWindow").gameObject;
        SettingsPage.m_popupWindow = Window("PopupWindow", SettingsPage.transform);
        var gameplay = Window("GameplayWindow", SettingsPage.m_movingContentHolder);
        SettingsPage.m_allSettingsWindows.Add(gameplay);

        var settingsItem = Ui("SettingsItem").AddComponent<CM_SettingsItem>();
        ((RectTransform)settingsItem.transform).sizeDelta = new Vector2(1000, 50);
        settingsItem.gameObject.AddComponent<BoxCollider2D>();
        Text<TextMeshPro>("TitleText", Ui("Title", settingsItem.transform).transform);
        settingsItem.m_inputAlign = Ui("InputAlign", settingsItem.transform).transform;
        settingsItem.m_background = Ui("Background", settingsItem.transform).AddComponent<SpriteRenderer>();
        var toggle = Ui("ToggleInput");
        toggle.AddComponent<BoxCollider2D>();
        Text<TextMeshPro>("Text", toggle.transform);
        settingsItem.m_toggleInputPrefab = toggle;
        var dropdown = Ui("EnumDropdownInput");
        var dropdownButton = dropdown.AddComponent<CM_SettingsEnumDropdownButton>();
        dropdownButton.m_popupItemPrefab = navButton.gameObject;
        dropdownButton.m_popupWindowAlign = dropdown.transform;
        Text<TextMeshPro>("Text", dropdown.transform);
        settingsItem.m_enumDropdownInputPrefab = dropdown;
        SettingsPage.m_settingsItemPrefab = settingsItem.gameObject;
        SettingsPage.Setup();
        SettingsPage.ShowSettingsWindow(gameplay);
    }

    /// <summary>A menu item's resting and hover colours: white texts.</summary>
    private static T Colored<T>(T item) where T : CM_Item
    {
        for (var i = 0; i < item.m_textColorOrg.Length; i++)
            item.m_textColorOrg[i] = item.m_textColorOut[i] = item.m_textColorOver[i] = Color.white;
        item.m_spriteColorOrg = item.m_spriteColorOut = item.m_spriteColorOver = Color.white;
        return item;
    }
}
