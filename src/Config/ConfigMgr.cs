/*
 * Binds the mod's settings from Skins.cfg in the BepInEx config folder and exposes each one as a
 * read-only static property. The static constructor creates every entry under a section header,
 * numbered for user sections and lettered for the data and dev sections, and starts a watcher on
 * the file. Dev options are kept as one raw string and only become flags when Process parses it,
 * so DevEnables reports nothing set until Process has run. Each detected write to the file reloads
 * it and runs Process again.
 */
using BepInEx;
using BepInEx.Configuration;
using Skins.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Skins.Config
{
    internal static class ConfigMgr
    {
        private static readonly ConfigFile Conf;
        private static readonly FileSystemWatcher ConfigWatcher;

        /// <summary>
        /// Parsed form of the Dev Options string; stays None until Process runs, and each call
        /// replaces it whole.
        /// </summary>
        private static eDevOpts _devOptsVal = eDevOpts.None;
        /// <summary>
        /// A token must match a key including its leading dashes; matching ignores case, so
        /// "--nomove" also counts.
        /// </summary>
        private static readonly Dictionary<string, eDevOpts> DevOptsStr2Enum = new(StringComparer.InvariantCultureIgnoreCase)
        {
            { "--NoCompress", eDevOpts.NoCompress },
            { "--NoNormalize", eDevOpts.NoNormalize },
            { "--NoMove", eDevOpts.NoMove },
            { "--LegacyLoad", eDevOpts.LegacyLoad }
        };

        private static readonly ConfigEntryExtended<eSkinLoadMode> SkinLoadModeConf;
        public static eSkinLoadMode SkinLoadMode => SkinLoadModeConf.Value;

        private static readonly ConfigEntryExtended<eSkinUnloadMode> SkinUnloadModeConf;
        public static eSkinUnloadMode SkinUnloadMode => SkinUnloadModeConf.Value;

        private static readonly ConfigEntryExtended<int> UnloadIdleSecondsConf;
        public static int UnloadIdleSeconds => UnloadIdleSecondsConf.Value;

        private static readonly ConfigEntryExtended<bool> EnableHotReloadKeyConf;
        public static bool EnableHotReloadKey => EnableHotReloadKeyConf.Value;
        private static readonly ConfigEntryExtended<KeyCode> HotReloadKeyConf;
        public static KeyCode HotReloadKey => HotReloadKeyConf.Value;

        private static readonly ConfigEntryExtended<bool> DumpGearTreeConf;
        public static bool DumpGearTree => DumpGearTreeConf.Value;

        private static readonly ConfigEntryExtended<bool> DebugConf;
        public static bool Debug => DebugConf.Value;

        private static readonly ConfigEntryExtended<string> DevOptsConf;
        /// <summary>
        /// True only if every bit of opt is set; with eDevOpts.None it is always true, because
        /// HasFlag of zero is true.
        /// </summary>
        public static bool DevEnables(eDevOpts opt) => _devOptsVal.HasFlag(opt);

        static ConfigMgr()
        {
            const string ConfFileName = "Skins.cfg";
            var confPath = Path.Combine(Paths.ConfigPath, ConfFileName);

            (string header, int number) section;
            // The counter is bumped before use, so the first section becomes "(1) Loading / 加载";
            // lettered sections leave the counter alone.
            void StartSect(string title) => section.header = $"({++section.number}) {title}";
            void StartVSect(char label, string title) => section.header = $"({label}) {title}";
            
            Logger.Info("cfgPath = " + confPath);
            Conf = new ConfigFile(confPath, true);
            // Only last-write changes to this one file name raise Changed.
            ConfigWatcher = new FileSystemWatcher(Paths.ConfigPath, ConfFileName)
            {
                NotifyFilter = NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            ConfigWatcher.Changed += async (_, _) =>
            {
                // Events stay off for the whole handler, so the several Changed events a single
                // save can raise do not start overlapping reloads; writes made during that window
                // raise nothing.
                ConfigWatcher.EnableRaisingEvents = false;
                await Task.Delay(500);
                Logger.Debug("Reloading config...");
                try
                {
                    Conf.Reload();
                }
                catch (Exception e)
                {
                    // A file still locked by the editor keeps the last settings; the next edit
                    // tries again, as the watcher is turned back on below.
                    Logger.Error($"Reloading config failed: {e.Message}");
                }
                await Task.Delay(250);
                // Re-parses Dev Options from the reloaded values, so flag edits take effect
                // without a restart.
                Process();
                await Task.Delay(250);
                ConfigWatcher.EnableRaisingEvents = true;
            };

            // Must be set before the first StartSect call, since that local function reads
            // section.number and the compiler requires it to be assigned at that point.
            section.number = 0;

            StartSect("Loading / 加载");
            SkinLoadModeConf = Conf.Bind<eSkinLoadMode>(section.header, "Skin Load Mode", eSkinLoadMode.Compatible, "When skin textures and meshes are loaded into memory. Eager: everything from every installed skin group at startup (most memory, slowest startup). Compatible: the active skin plus every other skin group compatible with each equipped item, as items spawn (swapping skins is instant). Active: only what an equipped item's active skin actually uses (least memory; a swap loads in the background).");
            SkinUnloadModeConf = Conf.Bind<eSkinUnloadMode>(section.header, "Skin Unload Mode", eSkinUnloadMode.Idle, "When a texture or mesh that nothing references anymore is freed. Immediate: right away. Idle: after 'Unload Idle Seconds' without a reference, so browsing skins doesn't reload them constantly. Ignored in Eager load mode (nothing is ever unloaded).");
            UnloadIdleSecondsConf = Conf.Bind<int>(section.header, "Unload Idle Seconds", 60, "For 'Skin Unload Mode' = Idle: how long a texture or mesh may sit unreferenced before it is freed.");
            // Registers a lower bound of 5 seconds for the idle delay on the extended entry.
            UnloadIdleSecondsConf.AddRule(ConfigEntryRule.Min, 5);
            
            // In ordinal order a header such as "(Y) Data" comes after every "(n)" numbered
            // header, since digits sort before capital letters.
            StartVSect('Y', "Data");
            DumpGearTreeConf = Conf.Bind<bool>(section.header, "Dump Player Gear Tree", false, "Dump player gear tree for debugging and development purposes (in '" + ModData.DataFolder + "')");

            StartVSect('Z', "Dev");
            EnableHotReloadKeyConf = Conf.Bind<bool>(section.header, "Enable Hot Reload Key", false, "Use a key to hot reload skins (this can also be done by pressing the 'Reload Skins' button in game settings!)");
            HotReloadKeyConf = Conf.Bind<KeyCode>(section.header, "Hot Reload Key", KeyCode.F7, "When 'Enable Hot Reload Key' is true, use this key to reload skins.");
            DebugConf = Conf.Bind<bool>(section.header, "Enable Debug Logs", false, "debug logging");
            // Empty by default, so no dev flag is set unless the user lists one.
            DevOptsConf = Conf.Bind<string>(section.header, "Dev Options", "", "Space-separated flags for development purposes. --NoCompress: don't compress textures on import. --NoNormalize: don't rename skin group folders to their GUID on launch (can hide duplicate-GUID issues on the file system or cause folder name collisions across authors). --NoMove: don't move skins from the per-profile folder ('" + ModData.PerProfileSkinsFolder + "') to the global folder ('" + ModData.SkinsFolder + "') on launch. --LegacyLoad: decode and compress textures with Unity's own LoadImage/Compress on the main thread instead of the multi-threaded managed pipeline.");
        }

        /// <summary>
        /// Set by the first Process call and never cleared afterwards.
        /// </summary>
        public static bool Processed { get; private set; } = false;

        public static void Process()
        {
            Logger.Info($"debug={Debug}");
            // Builds the flags from none, so a flag removed from the file is turned off on reload,
            // and sets them in one step, so readers never see them cleared halfway.
            var devOpts = eDevOpts.None;
            // Only spaces separate tokens; the empty pieces left by repeated spaces are dropped,
            // so "--NoMove  --NoCompress" gives two tokens.
            var strs = DevOptsConf.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var str in strs)
            {
                // Unknown tokens are skipped without a message; "--nomove --Foo" yields only
                // NoMove.
                if (DevOptsStr2Enum.TryGetValue(str.Trim().ToLower(), out var opt))
                {
                    devOpts |= opt;
                }
            }
            _devOptsVal = devOpts;

            Processed = true;
        }
    }
}
