/*
 * Runs the host program as a separate dotnet process in a fresh temp folder to check the files
 * written on first run, how existing settings are kept and how a broken user config stops the
 * load. HOME is pointed into that folder and XDG_CONFIG_HOME is removed, so the plugin's data
 * folder resolves to folder/home/.config, the path that Data builds. The last two tests run in
 * process through World instead. One checks that edits to Skins.cfg are picked up; the other
 * checks that the game methods raise their events.
 */
using System.Diagnostics;
using GameData;
using LevelGeneration;
using Skins.Config;
using Skins.UI;
using Xunit;

namespace Skins.Tests;

public class LoadTests
{
    /// <summary>Runs the host stand-in in a new folder, its standard input closed, and returns its log.</summary>
    private static string RunHost(string folder, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder };
        // dotnet is given the host assembly's path first and then the test's arguments.
        psi.ArgumentList.Add(typeof(Host.GameHost).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = Path.Combine(folder, "home");
        psi.Environment.Remove("XDG_CONFIG_HOME");
        using var p = Process.Start(psi)!;
        // Standard input is closed at once, so the host reads end of input rather than waiting.
        p.StandardInput.Close();
        // Output is read to the end before WaitForExit, so a full output pipe cannot block the
        // child.
        var log = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return log;
    }

    private static string Data(string folder, string file) => Path.Combine(folder, "home", ".config", "io.zallerex.gtfo.Skins", file);

    [Fact]
    public void LoadOnAFreshFolderWritesItsFilesAndPatches()
    {
        var folder = Directory.CreateTempSubdirectory("skins-load-").FullName;
        var log = RunHost(folder);

        Assert.Contains("Skins [io.zallerex.gtfo.Skins @ 0.11.1]", log);
        Assert.Contains("debug=False", log);
        Assert.Contains("[SkinManager] Initialization complete", log);
        Assert.Contains("Finished Patching", log);
        // No lines from the wrapper mean that no patched method threw.
        Assert.DoesNotContain("[HarmonyWrapSafe]", log);
        var cfg = File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "Skins.cfg"));
        // Each section header and default value must be written into the new Skins.cfg.
        foreach (var line in new[] { "[(1) Loading / 加载]", "[(Y) Data]", "[(Z) Dev]", "Skin Load Mode = Compatible", "Unload Idle Seconds = 60", "Hot Reload Key = F7", "Dev Options = " })
            Assert.Contains(line, cfg);
        Assert.True(Directory.Exists(Data(folder, "skins")) && Directory.Exists(Data(folder, "dumps")));
        Assert.True(Directory.Exists(Path.Combine(folder, "BepInEx", "Assets", "Skins")));
        // config.json is created with the vanilla group guid.
        Assert.Contains("\"__vanilla__\"", File.ReadAllText(Data(folder, "config.json")));
        var data = File.ReadAllText(Data(folder, "internal_data.json"));
        foreach (var part in new[] { "@GREY(value)[width,height]", "OfflineGearPersistentID", "AssetBundle", "\"key\": \"en\"", "DataNoMips", "Cell/Player/CustomGearShader", "_BumpMap" })
            Assert.Contains(part, data);
    }

    [Fact]
    public void SettingsAlreadyInSkinsCfgAreKeptAndMtfoNamesTheRundown()
    {
        var folder = Directory.CreateTempSubdirectory("skins-load-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // Settings written in advance: an idle time of 3 seconds and Active mode.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "Skins.cfg"), "[(1) Loading / 加载]\nUnload Idle Seconds = 3\nSkin Load Mode = Active\n");
        // The extra arguments pass a rundown folder, whose name then appears in config.json.
        var log = RunHost(folder, "--mtfo", Path.Combine(folder, "Rundown_Test"));

        Assert.Contains("load mode Active", log);
        // The stored 3 is rewritten as 5, while the Active mode is kept.
        Assert.Contains("Unload Idle Seconds = 5", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "Skins.cfg")));
        Assert.Contains("\"Rundown_Test\"", File.ReadAllText(Data(folder, "config.json")));
    }

    [Fact]
    public void AnInvalidConfigJsonStopsTheLoad()
    {
        var folder = Directory.CreateTempSubdirectory("skins-load-").FullName;
        Directory.CreateDirectory(Path.GetDirectoryName(Data(folder, "config.json"))!);
        // The JSON breaks off after its first key, so it cannot be parsed.
        File.WriteAllText(Data(folder, "config.json"), "{ \"plugin_config\": ");
        var log = RunHost(folder);

        Assert.Contains("[Fatal  :io.zallerex.gtfo.Skins] Failed to load user config", log);
        // Loading stops before patching and before SkinManager starts.
        Assert.DoesNotContain("Patching...", log);
        Assert.DoesNotContain("[SkinManager]", log);
    }

    [Fact]
    public void ManagersSetUpCreateTheProcessAndEditingSkinsCfgReparsesDevOptions()
    {
        World.Start();
        Assert.NotNull(Plugin.UnityBehaviourProcess);
        Assert.NotNull(DevUI.Instance);

        var path = Path.Combine(World.Root, "BepInEx", "config", "Skins.cfg");
        var original = File.ReadAllText(path);
        // The watcher skips edits made while it pauses after a reload, so an edit is written again until it is seen.
        bool Edit(string text, Func<bool> done) => Enumerable.Range(0, 5).Any(_ =>
        {
            File.WriteAllText(path, text);
            return SpinWait.SpinUntil(done, TimeSpan.FromSeconds(3));
        });
        try
        {
            // The two flags are separated by a double space and one is written in lower case, and
            // both must still be recognised.
            Assert.True(Edit(original.Replace("Dev Options = ", "Dev Options = --NoMove  --nocompress"),
                () => ConfigMgr.DevEnables(eDevOpts.NoMove) && ConfigMgr.DevEnables(eDevOpts.NoCompress)));
            // A flag that is absent from the line stays off.
            Assert.False(ConfigMgr.DevEnables(eDevOpts.LegacyLoad));
        }
        finally
        {
            // The original file is written back, and the test waits until both flags clear so
            // later tests see the defaults.
            Assert.True(Edit(original, () => !ConfigMgr.DevEnables(eDevOpts.NoMove) && !ConfigMgr.DevEnables(eDevOpts.NoCompress)));
        }
    }

    [Fact]
    public void GameMethodsRaiseTheirEventsOnce()
    {
        World.Start();
        var raised = new List<string>();
        // Each handler records its event's name, so both the order and the count are checked.
        Action data = () => raised.Add("data"), elevator = () => raised.Add("elevator"), builder = () => raised.Add("builder");
        Action<Item> gear = i => raised.Add("gear:" + i.name);
        Events.OnGameDataInitialized += data;
        Events.OnGearSpawnComplete += gear;
        Events.OnElevatorStop += elevator;
        Events.OnBuilderDone += builder;
        try
        {
            GameDataInit.Initialize();
            new UnityEngine.GameObject("Plain").AddComponent<Item>().OnGearSpawnComplete();
            // Both Item and ItemEquippable raise the gear event, each with its own object.
            new UnityEngine.GameObject("Equippable").AddComponent<ItemEquippable>().OnGearSpawnComplete();
            new GS_StopElevatorRide().Enter();
            Builder.OnFactoryDone();
        }
        finally
        {
            // The handlers are removed even on failure, so other tests do not add entries to this
            // list.
            Events.OnGameDataInitialized -= data;
            Events.OnGearSpawnComplete -= gear;
            Events.OnElevatorStop -= elevator;
            Events.OnBuilderDone -= builder;
        }
        Assert.Equal(["data", "gear:Plain", "gear:Equippable", "elevator", "builder"], raised);
    }
}
