/*
 * Entry point of the BepInEx IL2CPP plugin. Load runs startup in a fixed order: logger, config,
 * mod data, user config, localization hook, dumps, shaders, internal data, skin manager, IL2CPP
 * type registration, then Harmony patches. A failed user config stops it partway. Initialize runs
 * later from the game's all-managers-setup callback and creates the persistent object that hosts
 * SkinProcess.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Logging;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Skins.Data;
using Skins.Interop;
using Skins.Localization;
using Skins.Patches;
using Skins.Target;
using Skins.Textures;
using Skins.UI;
using Skins.Utils.Ext;
using UnityEngine;

namespace Skins;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency(GUID_MTFO, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(GUID_LEGACY_LOBBY, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string NAME = "Skins";
    public const string GUID = "io.zallerex.gtfo.Skins";
    public const string VERSION = "0.11.1";

    internal const string GUID_MTFO = "com.dak.MTFO";
    internal const string GUID_LEGACY_LOBBY = "dev.aurirex.gtfo.legacylobby";

    public static GameObject PluginObject = null;
    public static SkinProcess UnityBehaviourProcess = null;
    public event Action OnManagersSetup;

    public override void Load()
    {
        Logger.Setup();
        
        Logger.Info($"{NAME} [{GUID} @ {VERSION}]");
        
        JObject.Parse("{}");
        
        Skins.Config.ConfigMgr.Process();
        
        ModData.Initialize();
        
        // On failure Load returns before events, type registration and patching, so only the steps
        // above stay in effect.
        if (!PersistentConfig<UserConfig>.Load())
        {
            Logger.Fatal("Failed to load user config, aborting plugin load. Please ensure the config file is valid JSON");
            return;
        }
        
        // The handler is attached now but can only fire after ApplyPatches patches Events at the
        // end of Load.
        Events.OnGameDataInitialized += Loc.InsertToGtfoDB;
        
        GearDump.Load();
        Application.quitting += new Action(GearDump.FlushNow);
        MeshDump.Load();
        Application.quitting += new Action(MeshDump.FlushNow);
        
        ShaderRefs.Preload();
        InternalData.Write();
        
        // RunSync blocks until the skin manager's initialization finishes, so it completes before
        // types are registered and patches are applied.
        SkinManager.Initialize().RunSync();

        RegisterIl2CppTypes();
        OnManagersSetup += Initialize;

        // The cast converts the delegate's current value, so only handlers added to
        // OnManagersSetup before this line, such as Initialize, reach the game.
        Globals.Global.OnAllManagersSetup += (Il2CppSystem.Action)OnManagersSetup;

        Logger.Info("Patching...");
        ApplyPatches(new Harmony(GUID));
        Logger.Info("Finished Patching");
    }

    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static void ApplyPatches(Harmony h)
    {
        ApplyPatch<Events>(h);
        ApplyPatch<GearPatches>(h);
        ApplyPatch<ShellSkinning>(h);
        ApplyPatch<UIManager>(h);
        ApplyPatch<UISettings>(h);
        
        h.PatchAll(typeof(Loc));
    }
    
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static void ApplyPatchIfLoaded<T>(Harmony h, string guid)
    {
        // Looks the GUID up among plugins the chainloader has loaded; absent plugins are logged
        // and left unpatched.
        if (IL2CPPChainloader.Instance.Plugins.ContainsKey(guid))
        {
            ApplyPatch<T>(h);
            Logger.Info($"Applied compat patches for plugin with GUID {guid}.");
        }
        else
        {
            Logger.Info($"Plugin with GUID {guid} not found, skipping compat patches for it.");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static void ApplyPatch<T>(Harmony h) => h.PatchAll(typeof(T));

    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static void RegisterIl2CppTypes()
    {
        var types = Assembly.GetExecutingAssembly().GetTypes();
        foreach (var type in types)
        {
            // Every type in this assembly is scanned, and only those marked with
            // RegisterIl2CppAttribute are injected.
            if (type.GetCustomAttribute<RegisterIl2CppAttribute>() is not null)
                ClassInjector.RegisterTypeInIl2Cpp(type);
        }
    }

    private void Initialize()
    {
        Logger.Debug("Initializing...");
        _ = Loc.CurrentLocale; // Initialize
        
        UIManager.Initialize();
        
        PluginObject = new GameObject(GUID);
        // DontDestroyOnLoad keeps the object and its SkinProcess alive across scene loads; the
        // static fields hold references to both.
        GameObject.DontDestroyOnLoad(PluginObject);
        UnityBehaviourProcess = PluginObject.AddComponent<SkinProcess>();
        
        // Unlike PluginObject, this DevUI object is not marked DontDestroyOnLoad, so it follows
        // normal scene unloading.
        new GameObject().AddComponent<DevUI>();
    }
}
