/*
 * Holds the plugin's folder locations and rundown state, with the paths computed once at type
 * initialization. Initialize creates the data, skins, per-profile and dump folders. Then, only
 * when the MTFO plugin is loaded, it records whether a custom rundown path is set and takes that
 * rundown's name.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using MTFO.API;
using Skins.Utils;

namespace Skins.Data;

public static class ModData
{
    public const string VanillaRundownKey = "__vanilla__";

    public static readonly string DataFolder = Path.GetFullPath(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Plugin.GUID));

    public static readonly string SkinsFolder = Path.Combine(DataFolder, "skins");

    /// <summary>BepInEx\Assets\Skins</summary>
    public static readonly string PerProfileSkinsFolder = Path.Combine(Paths.BepInExRootPath, "Assets", "Skins");

    /// <summary>Scratch folder used as a working dir.</summary>
    public static readonly string SkinsStagingFolder = Path.Combine(DataFolder, "__staging__");

    public static readonly string DumpFolder = Path.Combine(DataFolder, "dumps");

    /// <summary>
    /// This is read from the chainloader during static initialization, so the plugin must already
    /// be registered there before ModData is first accessed.
    /// </summary>
    public static readonly string PluginFolder = Path.GetDirectoryName(
        IL2CPPChainloader.Instance.Plugins[Plugin.GUID].Location);

    public static readonly string ResourcesFolder = Path.Combine(PluginFolder, "Resources");

    public static readonly string LocalizationFolder = Path.Combine(ResourcesFolder, "Localization");

    // if the game is started with a rundown loaded
    public static bool IsCustomRundown = false;

    // the name of the rundown, vanilla if IsCustomRundown is false
    public static string RundownName = VanillaRundownKey;

    public static void Initialize()
    {
        SetupEnvironment();
        if (PluginUtils.IsPluginLoaded(Plugin.GUID_MTFO))
        {
            LoadMtfoInfo();
        }
    }

    private static void LoadMtfoInfo()
    {
        // Without MTFO this is never reached, and IsCustomRundown stays false with RundownName at
        // the vanilla key.
        IsCustomRundown = MTFOPathAPI.HasRundownPath;
        if (!IsCustomRundown)
        {
            return;
        }

        // Uses the last path segment, so a rundown path ending in the folder MyRundown gives the
        // name MyRundown.
        RundownName = Path.GetFileName(MTFOPathAPI.RundownPath);
    }

    private static void SetupEnvironment()
    {
        // CreateDirectory does nothing for folders that already exist, so repeated calls leave
        // existing folders and their contents in place.
        Directory.CreateDirectory(DataFolder);
        Directory.CreateDirectory(SkinsFolder);
        Directory.CreateDirectory(PerProfileSkinsFolder);
        Directory.CreateDirectory(DumpFolder);
    }
}
