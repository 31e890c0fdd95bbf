/*
 * These tests exercise skin loading from disk end to end: package unpacking, folder renaming and
 * moving, manifest checks, filter logic, the texture pipeline, texture macros and the idle sweep.
 * Most tests write files into World's folders, call Reload, take the slice of the log written
 * during it, and assert on the result. They then delete what they wrote and reload again, so no
 * later test sees their groups. Dev options and settings are global state, so each test sets them
 * just before the call that reads them and restores the old value right after.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using Skins.Config;
using Skins.Data;
using Skins.Manifest;
using Skins.Target;
using Skins.Textures;
using Skins.Utils;
using Skins.Utils.Ext;
using UnityEngine;
using Xunit;

namespace Skins.Tests;

public class SkinsFromDiskTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so World.Start runs before each one.
    /// </summary>
    public SkinsFromDiskTests() => World.Start();

    private static string Skins(string name) => Path.Combine(World.SkinsFolder, name);
    private static string Profile(string name) => Path.Combine(World.ProfileSkinsFolder, name);
    /// <summary>
    /// Every test calls this after writing its files, so the reload sees them before the asserts
    /// run.
    /// </summary>
    private static void Reload() => SkinManager.Reload().RunSync();

    /// <summary>
    /// Returns only the log text written while the action ran, so asserts cannot match lines left
    /// by earlier tests.
    /// </summary>
    private static string LogOf(Action action)
    {
        // World.Log is read as a string that only grows: its length before the action marks where
        // the new text starts.
        var from = World.Log.Length;
        action();
        return World.Log[from..];
    }

    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>Sets the dev options ConfigMgr parsed from Skins.cfg, in memory only; returns those it had.</summary>
    private static eDevOpts Dev(eDevOpts opts)
    {
        // The field is static, so GetValue and SetValue take null as the target.
        var field = typeof(ConfigMgr).GetField("_devOptsVal", Private)!;
        // The caller must pass the returned value back to Dev to restore the options, as the tests
        // below do once their Reload is done.
        var old = (eDevOpts)field.GetValue(null)!;
        field.SetValue(null, opts);
        return old;
    }

    private static void Write(string folder, string file, string json)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, file), json);
    }

    private static void RemoveAndReload(params string[] folders)
    {
        // Where(Directory.Exists) skips folders that were already renamed or moved away, so
        // cleanup lists may name both the old and the new name.
        foreach (var folder in folders.Where(Directory.Exists)) Directory.Delete(folder, true);
        Reload();
    }

    [Fact]
    public void PackageIsUnpackedRenamedAndMovedIntoTheSkinsFolder()
    {
        // The zip for the main package holds two group folders: 'Sentry Skin' with guid t5.pkg and
        // 'Bad', whose guid holds a relative path segment and must not be installed.
        var src = Path.Combine(World.Root, "t5pkg");
        World.Group(Path.Combine(src, "Sentry Skin"), "t5.pkg", World.ForGear(3));
        World.Group(Path.Combine(src, "Bad"), "../t5.evil");
        // This stale t5.pkg folder must be replaced by the unpacked group: old.txt is expected to
        // be gone afterwards.
        Write(Skins("t5.pkg"), "old.txt", "older copy");
        var pkg = Skins("t5.skinspkg");
        var notZip = Skins("t5notzip.skinspkg");
        var nothing = Skins("t5nothing.skinspkg");
        ZipFile.CreateFromDirectory(src, pkg);
        File.WriteAllText(notZip, "not a zip");
        // Zipping 'Bad' alone puts its manifest at the root of the archive, and the test expects
        // that package to yield no valid groups.
        ZipFile.CreateFromDirectory(Path.Combine(src, "Bad"), nothing);

        var log = LogOf(Reload);

        // A package that unpacked is deleted. The two failed ones are expected to stay on disk,
        // which is why the test deletes them itself.
        Assert.False(File.Exists(pkg));
        Assert.True(File.Exists(Path.Combine(Skins("t5.pkg"), "manifest.skingroup.json")));
        Assert.False(File.Exists(Path.Combine(Skins("t5.pkg"), "old.txt")));
        Assert.False(Directory.Exists(Skins("Bad")));
        // The staging folder under DataFolder must be gone once the reload is finished.
        Assert.False(Directory.Exists(Path.Combine(World.DataFolder, "__staging__")));
        Assert.True(SkinManager.TryGetGroup("t5.pkg", out _));
        Assert.Contains("renamed 'Sentry Skin' -> 't5.pkg'", log);
        Assert.Contains("Bad/manifest.skingroup.json'. Unstaging folder", log);
        Assert.True(File.Exists(notZip) && File.Exists(nothing));
        Assert.Contains($"failed to unpack package '{notZip}'", log);
        Assert.Contains("package 't5nothing.skinspkg' contained no valid skin groups", log);

        File.Delete(notZip);
        File.Delete(nothing);
        RemoveAndReload(Skins("t5.pkg"));
    }

    [Fact]
    public void FoldersAreRenamedToTheirGuidAndMovedFromTheProfileFolder()
    {
        World.Group(Skins("T5 Renamed"), "t5.renamed");
        World.Group(Skins("t5.taken"), "t5.taken");
        // This folder reuses the guid of the folder already named t5.taken. The rename is refused
        // because the target name exists, and registration is refused because the guid is taken.
        World.Group(Skins("T5 Other"), "t5.taken");
        // A group in the profile folder is expected to be moved into the skins folder and renamed
        // to its guid.
        World.Group(Profile("T5 Profile"), "t5.profile");

        var log = LogOf(Reload);

        Assert.True(Directory.Exists(Skins("t5.renamed")) && !Directory.Exists(Skins("T5 Renamed")));
        Assert.True(Directory.Exists(Skins("T5 Other")));
        Assert.Contains("cannot rename 'T5 Other' -> 't5.taken' -- a folder with that name already exists", log);
        Assert.Contains("(t5.taken) because a group with the same guid already exists", log);
        Assert.True(Directory.Exists(Skins("t5.profile")) && !Directory.Exists(Profile("T5 Profile")));
        Assert.True(SkinManager.TryGetGroup("t5.profile", out _));

        // With NoNormalize and NoMove set, folder names and the profile location stay as they are,
        // yet the group in the profile folder still loads.
        var dev = Dev(eDevOpts.NoNormalize | eDevOpts.NoMove);
        World.Group(Skins("T5 Kept"), "t5.kept");
        World.Group(Profile("T5 Stays"), "t5.stays");
        Reload();
        Dev(dev);

        Assert.True(Directory.Exists(Skins("T5 Kept")) && Directory.Exists(Profile("T5 Stays")));
        Assert.True(SkinManager.TryGetGroup("t5.stays", out _));
        // Both the old and the new folder names are listed, because which of them exists depends
        // on the assertions above.
        RemoveAndReload(Skins("t5.renamed"), Skins("t5.taken"), Skins("T5 Other"), Skins("t5.profile"), Skins("T5 Kept"), Profile("T5 Stays"));
    }

    [Fact]
    public void GroupLoadsWithEveryTargetUnderItsFolder()
    {
        // World.Group names each group '<guid> name', which is the text the log lines below quote.
        var dir = World.Group(Skins("t5.targets"), "t5.targets", World.ForGear(1),
            ("body.mattarget.json", """{"material_name": "T5_Body", "properties": {"_Color": {"type": "Color", "data": {"r": 1}}}}"""),
            ("body.meshtarget.json", """{"mesh_name": "T5_Mesh", "type": "AssetBundle", "path": "t5.bundle", "asset_path": "a"}"""));
        // A target in a subfolder must still be found, so targets are gathered from the whole tree
        // under the group folder.
        Write(Path.Combine(dir, "Sub"), "grip.mattarget.json", """{"material_name": "T5_Grip", "properties": {}}""");

        var log = LogOf(Reload);

        Assert.True(SkinManager.TryGetGroup("t5.targets", out var group));
        Assert.True(group.TryGetMaterialTarget("T5_Body", new(), out var body));
        Assert.IsType<ColorProperty>(body.Properties["_Color"]);
        Assert.True(group.TryGetMaterialTarget("T5_Grip", new(), out _));
        // The mesh target has no material condition, so any material name is accepted.
        Assert.True(group.TryGetMeshTarget("T5_Mesh", "Any_Material", out _));
        Assert.Contains("[MaterialTarget] Initialized 'T5_Grip' with 0 property(s) in 't5.targets name'", log);
        Assert.Contains("Loaded skin group 't5.targets name'", log);
        RemoveAndReload(dir);
    }

    [Fact]
    public void EagerLoadPutsTexturesThroughTheManagedPipeline()
    {
        // The filter groups are "[]", an empty list.
        var dir = World.Group(Skins("t5.tex"), "t5.tex", "[]",
            ("a.mattarget.json", """{"material_name": "T5_Tex", "properties": {"_MainTex": {"type": "Texture2D", "data": {"src": "Tex/Albedo@T5.png", "options": "Albedo"}}}}"""),
            ("a.meshtarget.json", """{"mesh_name": "T5_Mesh", "type": "AssetBundle", "path": "Meshes/T5.bundle", "asset_path": "Assets/T5.fbx"}"""),
            ("b.meshtarget.json", """{"mesh_name": "T5_Mesh2", "type": "AssetBundle", "path": "Meshes/T5b.bundle", "asset_path": "Assets/T5.fbx"}"""));
        // The mesh names asserted later come from the text written into each bundle file.
        Write(Path.Combine(dir, "Meshes"), "T5.bundle", "Assets/T5.fbx=T5Mesh");
        Write(Path.Combine(dir, "Meshes"), "T5b.bundle", "Assets/T5.fbx=T5Mesh2");
        Directory.CreateDirectory(Path.Combine(dir, "Tex"));
        World.Png(Path.Combine(dir, "Tex", "Albedo@T5.png"), 16, 16, 200, 0, 0);

        // Setting returns the previous value. Eager makes Reload load textures at once, so the
        // texture is in the cache without ever being acquired.
        var mode = World.Setting("SkinLoadModeConf", eSkinLoadMode.Eager);
        var log = LogOf(Reload);
        World.Setting("SkinLoadModeConf", mode);

        var key = TextureLibrary.CacheKey(Path.Combine(dir, "Tex", "Albedo@T5.png"), TextureOptions.Albedo);
        Assert.True(TextureLibrary.TryGetCached(key, out var tex));
        // An opaque 16x16 image compresses to DXT1, and 16, 8, 4, 2 and 1 give five mip levels.
        // The texture name is the file name without its extension.
        Assert.Equal(("Albedo@T5", 16, TextureFormat.DXT1, 5), (tex.name, tex.width, tex.format, tex.mipmapCount));
        Assert.Matches(@"Initialization complete .* [1-9]\d* texture\(s\).*managed pipeline.*load mode Eager.*compression on, [1-9]\d* compressed", log);
        Assert.True(SkinManager.TryGetGroup("t5.tex", out var group));
        Assert.True(group.TryGetMeshTarget("T5_Mesh", "", out var mesh));
        Assert.True(group.TryGetMeshTarget("T5_Mesh2", "", out var mesh2));
        Assert.Equal(("T5Mesh", "T5Mesh2"), (mesh.ResolvedMesh!.name, mesh2.ResolvedMesh!.name));
        // Both targets name the same asset path in different bundles. This assert checks that
        // loading the second mesh did not unload the first.
        Assert.True(mesh.ResolvedMesh != null, "a later mesh target's load leaves the earlier mesh loaded");
        RemoveAndReload(dir);
    }

    [Fact]
    public void ManifestsWithoutNameAuthorOrGuidAndDuplicateGuidsAreRefused()
    {
        Write(Skins("t5.noname"), "manifest.skingroup.json", """{"author": "a", "guid": "t5.noname"}""");
        Write(Skins("t5.noauthor"), "manifest.skingroup.json", """{"name": "n", "guid": "t5.noauthor"}""");
        Write(Skins("t5 noguid"), "manifest.skingroup.json", """{"name": "n", "author": "a"}""");
        // A group that claims SkinGroup.VanillaGroupGuid cannot register, and looking up that guid
        // still returns the built-in SkinGroup.Vanilla.
        World.Group(Skins("t5 vanilla"), SkinGroup.VanillaGroupGuid);

        var log = LogOf(Reload);

        foreach (var (folder, field) in new[] { ("t5.noname", "name"), ("t5.noauthor", "author"), ("t5 noguid", "guid") })
            Assert.Contains($"Invalid manifest at '{Skins(folder)}/manifest.skingroup.json': {field} is required", log);
        Assert.False(SkinManager.TryGetGroup("t5.noname", out _) || SkinManager.TryGetGroup("t5.noauthor", out _));
        Assert.Contains("Unable to register skin group '10chambers.vanilla name' (10chambers.vanilla)", log);
        Assert.True(SkinManager.TryGetGroup(SkinGroup.VanillaGroupGuid, out var vanilla) && vanilla == SkinGroup.Vanilla);
        // The vanilla folder is listed under both names, because the reload may have renamed it to
        // its guid.
        RemoveAndReload(Skins("t5.noname"), Skins("t5.noauthor"), Skins("t5 noguid"), Skins("t5 vanilla"), Skins(SkinGroup.VanillaGroupGuid));
    }

    [Fact]
    public void DeprecatedFiltersAndTextureNamesStillWork()
    {
        // The filter group names another rundown and so never matches here. Gear 2 matching
        // therefore comes from the deprecated top-level 'filters' list.
        var group = JsonUtils.Deserialize<SkinGroup>("""
            {"name": "n", "author": "a", "guid": "t5.legacy", "filterGroups": [{"filters": [{"type": "RundownName", "value": "elsewhere"}]}],
             "filters": [{"type": "OfflineGearPersistentID", "value": "2"}]}
            """);
        // Initialize is given a manifest path in a folder that is never created.
        var log = LogOf(() => Assert.True(group.Initialize(Path.Combine(World.Root, "t5none", "manifest.skingroup.json"))));
        Assert.Contains("'n': 'filters' is deprecated", log);
        Assert.True(group.IsMatch(new TargetContext { OfflineGearId = 2 }));
        Assert.False(group.IsMatch(new TargetContext { OfflineGearId = 3 }));

        var target = JsonUtils.Deserialize<MaterialTarget>("""{"material_name": "m", "texture_names": {"_MainTex": "A", "_BumpMap": "B"}}""");
        log = LogOf(() => target.Initialize("/t5/m.mattarget.json", group));
        Assert.Contains("'m': 'texture_names' is deprecated", log);
        // With texture_names, every listed texture must match: a variant that has only _MainTex is
        // refused.
        Assert.True(target.IsMatchVariant(new() { ["_MainTex"] = "A", ["_BumpMap"] = "B" }));
        Assert.False(target.IsMatchVariant(new() { ["_MainTex"] = "A" }));
        // Both spellings of the match groups key are read into MatchGroups.
        foreach (var key in new[] { "matchGroups", "match_groups" })
            Assert.Single(JsonUtils.Deserialize<MaterialTarget>($$"""{"{{key}}": [{"conditions": []}]}""").MatchGroups);
    }

    [Fact]
    public void FilterGroupsAreOredAndTheirFiltersAnded()
    {
        static SkinGroup G(string groups) => JsonUtils.Deserialize<SkinGroup>($$"""{"filterGroups": {{groups}}}""");
        static string Gear(int id, bool invert = false) => $$"""{"type": "OfflineGearPersistentID", "value": "{{id}}", "invert": {{(invert ? "true" : "false")}}}""";
        var gear1 = new TargetContext { OfflineGearId = 1 };
        var gear2 = new TargetContext { OfflineGearId = 2 };

        // An empty filterGroups list matches no context at all.
        Assert.False(G("[]").IsMatch(gear1));
        // Filters inside one group must all pass. Here that means gear 1 and the current rundown
        // name, ModData.RundownName.
        var both = G($$"""[{"filters": [{{Gear(1)}}, {"type": "RundownName", "value": "{{ModData.RundownName}}"}]}]""");
        Assert.True(both.IsMatch(gear1));
        Assert.False(both.IsMatch(gear2));
        Assert.False(G($$"""[{"filters": [{{Gear(1)}}, {"type": "RundownName", "value": "t5 other rundown"}]}]""").IsMatch(gear1));
        var either = G($$"""[{"filters": [{{Gear(1)}}]}, {"filters": [{{Gear(2)}}]}]""");
        Assert.True(either.IsMatch(gear1) && either.IsMatch(gear2));
        Assert.False(either.IsMatch(new TargetContext { OfflineGearId = 3 }));
        // An inverted gear filter matches every other gear, and also a context that has no gear
        // id.
        var notGear1 = G($$"""[{"filters": [{{Gear(1, invert: true)}}]}]""");
        Assert.False(notGear1.IsMatch(gear1));
        Assert.True(notGear1.IsMatch(gear2) && notGear1.IsMatch(new TargetContext()));
    }

    [Fact]
    public void TexturesBecomeDxt1Dxt5OrRgba32WithMipsOnlyForPowersOfTwo()
    {
        (TextureFormat, bool, int) Prepare(int w, int h, byte alpha, bool mips, bool compress = true)
        {
            var file = Path.Combine(World.Root, "t5prep.png");
            World.Png(file, w, h, 9, 9, 9, alpha);
            var prepared = TexturePipeline.Prepare(File.ReadAllBytes(file), new TextureOptions(false, mips), compress);
            return (prepared.Format, prepared.MipChain, prepared.Data.Length);
        }
        // DXT1 stores each 4x4 block in 8 bytes. 8x8 is 4 blocks, or 32 bytes, and the 4x4, 2x2
        // and 1x1 mips take one block each, giving 8 + 8 + 8 more.
        Assert.Equal((TextureFormat.DXT1, true, 32 + 8 + 8 + 8), Prepare(8, 8, 255, true));
        // An alpha below 255 selects DXT5, at 16 bytes per block: four blocks give 64.
        Assert.Equal((TextureFormat.DXT5, false, 64), Prepare(8, 8, 100, false));
        // 12 is not a power of two, so no mips are built even though they were requested. That
        // leaves three DXT1 blocks, or 24 bytes.
        Assert.Equal((TextureFormat.DXT1, false, 3 * 8), Prepare(12, 4, 255, true));
        // With mips, 16x4 is 4 blocks (32 bytes) and 8x2 is 2 blocks (16 bytes). Then 4x1, 2x1 and
        // 1x1 each round up to one 8-byte block.
        Assert.Equal((TextureFormat.DXT1, true, 32 + 16 + 8 + 8 + 8), Prepare(16, 4, 255, true));
        // 6x6 does not divide into 4x4 blocks, so it stays RGBA32 at 4 bytes a pixel, without
        // mips.
        Assert.Equal((TextureFormat.RGBA32, false, 6 * 6 * 4), Prepare(6, 6, 255, true));
        // Without compression the 8x8 chain holds 64, 16, 4 and 1 pixels at 4 bytes each.
        Assert.Equal((TextureFormat.RGBA32, true, (64 + 16 + 4 + 1) * 4), Prepare(8, 8, 255, true, compress: false));

        // --LegacyLoad decodes and compresses on the main thread, through LoadImage and Compress.
        World.Png(Path.Combine(World.Root, "T5Legacy.png"), 8, 8, 1, 2, 3, 100);
        // Acquire and Release are keyed by this owner object.
        var owner = new object();
        foreach (var (opts, format) in new[] { (eDevOpts.LegacyLoad, TextureFormat.DXT5), (eDevOpts.LegacyLoad | eDevOpts.NoCompress, TextureFormat.RGBA32) })
        {
            var dev = Dev(opts);
            var prop = new Texture2DProperty { Source = "T5Legacy.png", Options = TextureOptions.AlbedoNoMips };
            prop.Initialize(World.Root, "_MainTex");
            prop.Acquire(owner);
            // Options are restored right after Acquire, so only the load itself ran under the
            // legacy flags.
            Dev(dev);
            Assert.True(TextureLibrary.TryGetCached(TextureLibrary.CacheKey(Path.Combine(World.Root, "T5Legacy.png"), TextureOptions.AlbedoNoMips), out var tex));
            Assert.Equal(format, tex.format);
            prop.Release(owner);
            prop.Unload();
        }
    }

    [Fact]
    public void MacrosMakeTheirTexturesAndBadOnesApplyNothing()
    {
        foreach (var macro in TextureMacro.Registry)
        {
            // Each registered macro is called with every parameter set to 1 and the size suffix
            // [8,4], and must yield an 8x4 texture.
            var texture = TextureMacro.Resolve($"@{macro.Name}({string.Join(",", macro.Parameters.Select(_ => "1"))})[8,4]");
            Assert.Equal((8, 4), (texture.width, texture.height));
        }
        // Reads the texture's private pixel array through reflection.
        Color32[] Pixels(Texture2D tex) => (Color32[])typeof(Texture2D).GetField("_pixels", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tex);
        var pixels = Pixels(TextureMacro.Resolve("@GREY(128)[8,8]"));
        Assert.Equal(64, pixels.Length);
        Assert.All(pixels, p => Assert.Equal((128, 128, 128, 255), (p.r, p.g, p.b, p.a)));
        // Decimals read the same under a culture that writes them with a comma.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // 0.5 and 0.25 of 255 are 127.5 and 63.75, which are expected to round to 128 and 64. With
        // a culture-dependent parse, de-DE would read these numbers differently.
        var half = Pixels(TextureMacro.Resolve("@RGBA(0.5,0.25,0,1)[4,4]"))[0];
        CultureInfo.CurrentCulture = culture;
        Assert.Equal((128, 64, 0, 255), (half.r, half.g, half.b, half.a));

        // A zero size, an unknown name and the wrong number of arguments each log a warning and
        // return null.
        foreach (var (bad, warning) in new[] { ("@GREY(128)[0,8]", "Invalid macro size 0x8"), ("@T5NOPE", "Unknown macro: '@T5NOPE'"), ("@RGBA(1,0)", "@RGBA requires 4 arguments") })
            Assert.Contains(warning, LogOf(() => Assert.Null(TextureMacro.Resolve(bad))));
        var badProp = new Texture2DProperty { Source = "@T5NOPE(1)" };
        Assert.Contains("Bad texture macro '@T5NOPE(1)' for property '_MainTex'", LogOf(() => badProp.Initialize(null, "_MainTex")));
        var material = new Material(Shader.Find("Cell/Player/CustomGearShader"));
        // A property whose macro failed to resolve leaves the material slot empty.
        badProp.Apply(material, "_MainTex", this);
        Assert.Null(material.GetTexture("_MainTex"));

        // With no options in the manifest, the slot picks linear and config.json's enable_mip_maps the mip-maps.
        var config = PersistentConfig<UserConfig>.Instance.PluginConfig;
        var mips = config.EnableMipMaps;
        foreach (var enabled in new[] { true, false })
        {
            config.EnableMipMaps = enabled;
            var normal = new Texture2DProperty { Source = "@NORMAL" };
            // With no options given, the _BumpMap slot gets linear set to true and _MainTex gets
            // false. Mips follow EnableMipMaps in both cases.
            normal.Initialize(null, "_BumpMap");
            var albedo = new Texture2DProperty { Source = "t5.png" };
            albedo.Initialize(World.Root, "_MainTex");
            Assert.Equal((new TextureOptions(true, enabled), new TextureOptions(false, enabled)), (normal.Options, albedo.Options));
        }
        config.EnableMipMaps = mips;
        // Options given explicitly are kept as they are, whatever the slot or the config.
        var given = new Texture2DProperty { Source = "t5.png", Options = TextureOptions.DataNoMips };
        given.Initialize(World.Root, "_MainTex");
        Assert.Equal(TextureOptions.DataNoMips, given.Options);
    }

    [Fact]
    public void SweepIdleFreesUnheldTexturesByUnloadModeButNeverUnderEager()
    {
        var file = Path.Combine(World.Root, "t5sweep.png");
        World.Png(file, 4, 4, 1, 2, 3);
        // Load without options caches the texture under the default options, so the key is built
        // with default.
        var key = TextureLibrary.CacheKey(file, default);
        // Loads the texture and sweeps it under the given modes, then restores both settings. It
        // returns true when the texture left the cache.
        bool Swept(eSkinLoadMode load, eSkinUnloadMode unload)
        {
            TextureLibrary.Load(file);
            var (oldLoad, oldUnload) = (World.Setting("SkinLoadModeConf", load), World.Setting("SkinUnloadModeConf", unload));
            SkinManager.SweepIdle();
            World.Setting("SkinLoadModeConf", oldLoad);
            World.Setting("SkinUnloadModeConf", oldUnload);
            return !TextureLibrary.TryGetCached(key, out _);
        }

        // Under Eager nothing is freed, even with Immediate unload.
        Assert.False(Swept(eSkinLoadMode.Eager, eSkinUnloadMode.Immediate));
        // The Compatible load mode with Idle unload also leaves the texture cached.
        Assert.False(Swept(eSkinLoadMode.Compatible, eSkinUnloadMode.Idle));
        TextureLibrary.Acquire(key, this);
        // A texture that an owner still holds is not freed.
        Assert.False(Swept(eSkinLoadMode.Active, eSkinUnloadMode.Immediate));
        TextureLibrary.Release(key, this);
        // Once released, the same modes free it, and the sweep logs how many textures and meshes
        // it freed.
        var log = LogOf(() => Assert.True(Swept(eSkinLoadMode.Active, eSkinUnloadMode.Immediate)));
        Assert.Matches(@"\[SkinManager\] Freed [1-9]\d* idle texture\(s\) and \d+ idle mesh\(es\)", log);
    }
}
