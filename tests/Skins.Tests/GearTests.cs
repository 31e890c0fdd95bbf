/*
 * Each test writes skin groups for one offline gear id into the skins folder, reloads SkinManager,
 * spawns the gun through GameHost and then checks the materials, meshes, casing pools and log
 * lines that result. Everything a test creates is recorded in the lists: folders, game objects,
 * chosen ids and setting changes. Dispose undoes them all and then reloads, so the next test
 * starts from the folder as it was. Each test uses its own gear id so choices and pools do not
 * collide. Parts are found by the name "Gun<id>_<part>", so target names must follow that pattern.
 */
using GameData;
using Gear;
using Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LevelGeneration;
using Player;
using Skins.Config;
using Skins.Data;
using Skins.Manifest;
using Skins.Target;
using Skins.Utils.Ext;
using UnityEngine;
using Xunit;

namespace Skins.Tests;

/// <summary>Gear spawned through the host stand-in, wearing skins written to the skins folder.</summary>
public class GearTests : IDisposable
{
    /// <summary>
    /// Each fragment is one "name": {type, data} entry, so Mat can join several with commas inside
    /// a target's "properties" object.
    /// </summary>
    private const string Red = """ "_Color": {"type": "Color", "data": {"r": 1, "g": 0, "b": 0}} """;
    private const string Blue = """ "_Color": {"type": "Color", "data": {"r": 0, "g": 0, "b": 1}} """;
    private const string Gloss = """ "_Glossiness": {"type": "Float", "data": {"value": 0.9}} """;
    private const string Offset = """ "_Offset": {"type": "Vector", "data": {"x": 1, "y": 2, "z": 3, "w": 4}} """;
    private const string Albedo = """ "_MainTex": {"type": "Texture2D", "data": {"src": "albedo.png"}} """;
    /// <summary>
    /// Group folders, deleted recursively on dispose.
    /// </summary>
    private readonly List<string> _dirs = new();
    private readonly List<GameObject> _objects = new();
    /// <summary>
    /// Every spawned gear id, including spawns that set no choice; Dispose removes each from
    /// Choices.
    /// </summary>
    private readonly List<uint> _ids = new();
    /// <summary>
    /// Setting undo actions, run last to first so an entry set twice ends at its original value.
    /// </summary>
    private readonly List<Action> _restore = new();

    /// <summary>
    /// xUnit builds a new instance for every fact, so World.Start runs before each test.
    /// </summary>
    public GearTests() => World.Start();

    public void Dispose()
    {
        // Reload comes last so it sees the folder without this test's groups and the settings as
        // they were.
        foreach (var o in _objects) UnityEngine.Object.Destroy(o);
        foreach (var id in _ids) Choices.Remove(id);
        foreach (var dir in _dirs) Directory.Delete(dir, true);
        foreach (var restore in Enumerable.Reverse(_restore)) restore();
        SkinManager.Reload().RunSync();
    }

    /// <summary>
    /// The live id-to-guid map of the persisted user config; writing to it here does not save
    /// config.json.
    /// </summary>
    private static Dictionary<uint, string> Choices => PersistentConfig<UserConfig>.Instance!.CurrentSkinConfig.OfflineGear;

    /// <summary>Sets a Skins.cfg entry in memory only, restored on dispose.</summary>
    private void Set<T>(string entry, T value)
    {
        // World.Setting returns the previous value, which the closure captures to put back.
        var old = World.Setting(entry, value);
        _restore.Add(() => World.Setting(entry, old));
    }

    /// <summary>A skin group for the gear id with its target files, an 8x8 red albedo.png and gun.bundle.</summary>
    private void Pack(string guid, uint id, params (string File, string Json)[] files)
    {
        // The group targets only the given gear id through World.ForGear; its folder is recorded
        // for deletion.
        var dir = World.Group(Path.Combine(World.SkinsFolder, guid), guid, World.ForGear(id), files);
        _dirs.Add(dir);
        World.Png(Path.Combine(dir, "albedo.png"), 8, 8, 255, 0, 0);
        // The bundle maps only assets/gun.fbx, to a mesh named CustomMesh, so any other asset path
        // in a mesh target is not found.
        File.WriteAllText(Path.Combine(dir, "gun.bundle"), "assets/gun.fbx=CustomMesh\n");
    }

    /// <summary>
    /// The shader goes through JsonConvert, so a null shader is written as JSON null and the gear
    /// keeps its own shader. The props are inserted raw between braces. Example: Mat("Gun601_Mag",
    /// Red) gives "Gun601_Mag.mattarget.json" with a single _Color entry.
    /// </summary>
    private static (string, string) Mat(string material, string props, string shader = null) => ($"{material}.mattarget.json",
        $"{{\"material_name\": \"{material}\", \"shader\": {JsonConvert.SerializeObject(shader)}, \"properties\": {{{props}}}}}");

    /// <summary>
    /// With $$ the single braces stay literal JSON and only {{mesh}} and {{asset}} are
    /// interpolated.
    /// </summary>
    private static (string, string) Mesh(string mesh, string asset) => ($"{mesh}.meshtarget.json",
        $$"""{"mesh_name": "{{mesh}}", "type": "AssetBundle", "path": "gun.bundle", "asset_path": "{{asset}}"}""");

    /// <summary>Spawns a gun "Gun&lt;id&gt;" (9mm casings) as the host does, wearing the chosen group, and steps a frame.</summary>
    private BulletWeapon Spawn(uint id, string guid = null)
    {
        // The data block must exist before SpawnGear so the gear id resolves. With no guid the
        // choice is left unset and the gear stays vanilla.
        PlayerOfflineGearDataBlock.AddBlock(new PlayerOfflineGearDataBlock { name = $"OfflineGear_{id}", persistentID = id, internalEnabled = true });
        if (guid != null) Choices[id] = guid;
        _ids.Add(id);
        var gun = (BulletWeapon)GameHost.SpawnGear(InventorySlot.None, id, $"Gun{id}", 1, true);
        // The parent and the magazine pool's objects live outside the gun's own hierarchy, so each
        // is registered for destruction.
        _objects.AddRange([gun.transform.parent.gameObject, gun.m_magDropPool.m_root, gun.m_magDropPool.m_originalObject]);
        // One frame lets the skin chosen on spawn be applied before the test reads the parts.
        World.Frames(1);
        return gun;
    }

    /// <summary>
    /// Example: for gun "Gun601" and part "Body" this finds "Gun601_Body". When there is no such
    /// child, Find returns null and the call throws.
    /// </summary>
    private static T Part<T>(Component gun, string part) => gun.transform.Find($"{gun.name}_{part}").GetComponent<T>();

    /// <summary>
    /// Null when the gear has no casing pool, either because it has no shell target or because its
    /// pool was evicted.
    /// </summary>
    private static GameObjectPool Pool(uint id) => WeaponShellManager.Current.m_shellPools.FirstOrDefault(p => p.m_rootName == $"ShellSkinning_Pool_{id}");

    [Fact]
    public void SpawnedGearWearsItsChosenSkin()
    {
        Pack("gear.worn", 601, Mat("Gun601_Body", $"{Albedo}, {Red}, {Gloss}, {Offset}", "Cell/Player/GearShader"), Mat("Gun601_Mag", Red));
        SkinManager.Reload().RunSync();
        var gun = Spawn(601, "gear.worn");

        var body = Part<MeshRenderer>(gun, "Body").sharedMaterial;
        // The albedo loads over several frames, so this polls up to 500 frames, with a 2 ms sleep
        // each, before asserting.
        for (var i = 0; i < 500 && body.GetTexture("_MainTex").name != "albedo"; i++) { World.Frames(1); Thread.Sleep(2); }
        Assert.Equal("albedo", body.GetTexture("_MainTex").name);
        // The Offset fragment sets w to 4. The shader comes from the target and the colour and
        // gloss from its properties.
        Assert.Equal(("Cell/Player/GearShader", Color.red, 0.9f, 4f), (body.shader.name, body.GetColor("_Color"), body.GetFloat("_Glossiness"), body.GetVector("_Offset").w));
        // The grip has no target, so it keeps its white colour.
        Assert.Equal(Color.white, Part<MeshRenderer>(gun, "Grip").sharedMaterial.GetColor("_Color"));
        // A magazine is taken from the drop pool and activated. Its skin is checked one frame
        // later.
        var mag = gun.m_magDropPool.AquireObject();
        mag.SetActive(true);
        World.Frames(1);
        Assert.Equal(Color.red, mag.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color"));
    }

    [Fact]
    public void MeshTargetSwapsTheMeshFromItsBundle()
    {
        // The grip's asset is not in gun.bundle, so the grip keeps its original mesh and a warning
        // is logged.
        Pack("gear.mesh", 602, Mesh("Gun602_Body_Mesh", "assets/gun.fbx"), Mesh("Gun602_Grip_Mesh", "assets/none.fbx"));
        SkinManager.Reload().RunSync();
        var gun = Spawn(602, "gear.mesh");

        Assert.Equal("CustomMesh", Part<MeshFilter>(gun, "Body").sharedMesh.name);
        Assert.Equal("Gun602_Grip_Mesh", Part<MeshFilter>(gun, "Grip").sharedMesh.name);
        Assert.Contains("Asset 'assets/none.fbx' not found in bundle", World.Log);
    }

    [Fact]
    public void SpawnedGearIsDumpedWithItsTreeOnce()
    {
        // Set only in memory, so Dispose switches dumping off again.
        Set("DumpGearTreeConf", true);
        Spawn(603);
        // The same gear is spawned twice to check that it is dumped only once.
        Spawn(603);
        // Quitting writes the dump files that are read below.
        Application.Quit();

        var gear = JObject.Parse(File.ReadAllText(Path.Combine(World.DataFolder, "internal_data_gear_dump.json")))["materials"]!
            .Single(m => (string)m["materialName"] == "Gun603_Body");
        var mesh = JObject.Parse(File.ReadAllText(Path.Combine(World.DataFolder, "internal_data_mesh_dump.json")))["meshes"]!
            .Single(m => (string)m["meshName"] == "Gun603_Body_Mesh");
        const string seen = """[{"offlineGearId":603,"name":"Gun603","rundownName":"__vanilla__"}]""";
        // seenOnGears holds a single entry even though the gear was spawned twice.
        Assert.Equal(("Cell/Player/CustomGearShader", "Gun603_Body_Albedo", seen), ((string)gear["shaderName"], (string)gear["textures"]!["_MainTex"], gear["seenOnGears"]!.ToString(Formatting.None)));
        Assert.Equal(("""["Gun603_Body"]""", seen), (mesh["seenOnMaterials"]!.ToString(Formatting.None), mesh["seenOnGears"]!.ToString(Formatting.None)));
        using var log = new StreamReader(new FileStream(Path.Combine(World.DataFolder, "dumps", "GearTree.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var tree = log.ReadToEnd();
        // A Split that yields two pieces means the gear header appears exactly once in the tree
        // log.
        Assert.Equal(2, tree.Split("[Gear] 'Gun603' #603").Length);
        Assert.Contains("[Material] 'Gun603_Body'", tree);
    }

    [Fact]
    public void BackpackGearIsRegisteredAgainAfterALevelBuild()
    {
        Pack("gear.pack", 604, Mat("Shell_Brass", Blue));
        SkinManager.Reload().RunSync();
        var gun = Spawn(604, "gear.pack");
        var pool = Pool(604);
        // The component is removed so the test can see OnFactoryDone add it back.
        UnityEngine.Object.Destroy(gun.GetComponent<ManagedGroupTarget>());

        var backpack = PlayerBackpackManager.LocalBackpack;
        // A backpack holding the gun in the standard slot stands in for the local one only during
        // the build; finally puts the old one back.
        PlayerBackpackManager.LocalBackpack = new PlayerBackpack { Slots = { [InventorySlot.GearStandard] = new BackpackItem { Instance = gun, GearIDRange = gun.GearIDRange } } };
        try { Builder.OnFactoryDone(); }
        finally { PlayerBackpackManager.LocalBackpack = backpack; }

        Assert.Equal(604u, gun.GetComponent<ManagedGroupTarget>().OwnerOfflineGearId);
        // Unity's null check shows the old pool's root was destroyed, and the next assert shows a
        // new pool was made for the gear.
        Assert.False(pool.m_root);
        Assert.NotSame(pool, Pool(604));
    }

    [Fact]
    public void EjectedCasingComesFromTheGearsPoolAndTheTypeIsRestored()
    {
        Pack("gear.shell", 605, Mat("Shell_Brass", Blue));
        SkinManager.Reload().RunSync();
        var gun = Spawn(605, "gear.shell");
        gun.EjectCasing();

        // Exactly one casing was drawn, and it came from this gear's pool.
        var casing = Assert.Single(Pool(605).m_usedInstances);
        Assert.True(casing.activeSelf);
        Assert.Equal(new Color(0, 0, 1), casing.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color"));
        // The shared 9mm prefab keeps its white colour, so only the pooled copies are skinned.
        Assert.Equal(Color.white, WeaponShellManager.Current.m_shell_9mm_prefab.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_Color"));
        // The gun's shell type is 9mm again after the ejection.
        Assert.Equal(ShellTypes.ShellType_9mm, gun.ShellCasingData.ShellCasingType);
    }

    [Fact]
    public void ChangingTheChoiceRevertsToTheOriginalsBeforeTheNewSkin()
    {
        // revA sets colour, gloss, shader and mesh; revB sets only _Offset. Both target gear 606.
        Pack("gear.revA", 606, Mat("Gun606_Body", $"{Red}, {Gloss}", "Cell/Player/GearShader"), Mesh("Gun606_Body_Mesh", "assets/gun.fbx"));
        Pack("gear.revB", 606, Mat("Gun606_Body", Offset));
        SkinManager.Reload().RunSync();
        var gun = Spawn(606, "gear.revA");
        var body = Part<MeshRenderer>(gun, "Body").sharedMaterial;
        var filter = Part<MeshFilter>(gun, "Body");
        Assert.Equal(("CustomMesh", Color.red), (filter.sharedMesh.name, body.GetColor("_Color")));

        Choices[606] = "gear.revB";
        SkinManager.UpdateTargetsUnder(gun.gameObject);
        // After the switch, everything revA changed is back to the original (shader, white, gloss
        // 0.5, original mesh), and revB's Offset (w = 4) is applied on top.
        Assert.Equal(("Cell/Player/CustomGearShader", Color.white, 0.5f, 4f, "Gun606_Body_Mesh"),
            (body.shader.name, body.GetColor("_Color"), body.GetFloat("_Glossiness"), body.GetVector("_Offset").w, filter.sharedMesh.name));
        // Choosing vanilla reverts revB, so _Offset's w returns to 0.
        Choices[606] = SkinGroup.VanillaGroupGuid;
        SkinManager.UpdateAllGroups();
        Assert.Equal(0f, body.GetVector("_Offset").w);
    }

    [Fact]
    public void VanillaOrNoChoiceLeavesGearAsItIsAndAMissingGuidIsResetToVanilla()
    {
        Pack("gear.unchosen", 607, Mat("Gun607_Body", Red));
        SkinManager.Reload().RunSync();
        // No choice is set, so the group that targets 607 is not worn.
        var gun = Spawn(607);
        var body = Part<MeshRenderer>(gun, "Body").sharedMaterial;
        Assert.Equal(Color.white, body.GetColor("_Color"));

        // Both vanilla and a guid with no group leave the gear white. The missing guid is then
        // rewritten to vanilla, as the asserts after the loop check.
        foreach (var guid in new[] { SkinGroup.VanillaGroupGuid, "gear.gone" })
        {
            Choices[607] = guid;
            SkinManager.UpdateAllTargets();
            Assert.Equal(Color.white, body.GetColor("_Color"));
        }
        Assert.Equal(SkinGroup.VanillaGroupGuid, Choices[607]);
        Assert.Contains("failed to find skin group with guid 'gear.gone'", World.Log);
        Assert.Contains("Reverted to vanilla skin group for OfflineGearID=607", World.Log);
    }

    [Fact]
    public void ShadersAndPropertiesTheShaderLacksAreWarnedAndSkipped()
    {
        // _Glossiness is given as a Color where the shader has a Range property, and _Missing does
        // not exist on the shader.
        const string wrongType = """ "_Glossiness": {"type": "Color", "data": {"r": 1}}, "_Missing": {"type": "Float", "data": {"value": 1}} """;
        // The body asks for a shader that cannot be loaded. The grip target names a shader that
        // has no _Glossiness.
        Pack("gear.checks", 609, Mat("Gun609_Body", $"{Red}, {wrongType}", "Nope/Shader"), Mat("Gear_Grip", $"{Red}, {Gloss}", "GTFO/Standard"));
        SkinManager.Reload().RunSync();
        var gun = Spawn(609, "gear.checks");

        var body = Part<MeshRenderer>(gun, "Body").sharedMaterial;
        // The body keeps its original shader and still gets the valid colour. Gloss stays at 0.5,
        // and _Missing reads 0 because it was never set.
        Assert.Equal(("Cell/Player/CustomGearShader", Color.red, 0.5f, 0f), (body.shader.name, body.GetColor("_Color"), body.GetFloat("_Glossiness"), body.GetFloat("_Missing")));
        var grip = Part<MeshRenderer>(gun, "Grip").sharedMaterial;
        Assert.Equal(("GTFO/Standard", Color.red, 0.5f), (grip.shader.name, grip.GetColor("_Color"), grip.GetFloat("_Glossiness")));
        Assert.Contains("failed to load shader 'Nope/Shader' for material target 'Gun609_Body' in skin group 'gear.checks name'", World.Log);
        Assert.Contains("[ColorProperty] Shader 'Cell/Player/CustomGearShader' property '_Glossiness' is type 'Range', expected 'Color'", World.Log);
        Assert.Contains("[FloatProperty] Shader 'Cell/Player/CustomGearShader' does not have property '_Missing'", World.Log);
        Assert.Contains("[FloatProperty] Shader 'GTFO/Standard' does not have property '_Glossiness'", World.Log);
    }

    [Fact]
    public void CompatibleHoldsEveryMatchingGroupActiveOnlyTheChosenAndDestroyReleases()
    {
        // Compatible loads every group that matches the gear. Immediate lets SweepIdle release
        // idle groups at once.
        Set("SkinLoadModeConf", eSkinLoadMode.Compatible);
        Set("SkinUnloadModeConf", eSkinUnloadMode.Immediate);
        Pack("gear.holdA", 610, Mesh("Gun610_Body_Mesh", "assets/gun.fbx"));
        Pack("gear.holdB", 610, Mesh("Gun610_Body_Mesh", "assets/gun.fbx"));
        SkinManager.Reload().RunSync();
        var gun = Spawn(610, "gear.holdA");
        var meshA = Part<MeshFilter>(gun, "Body").sharedMesh;
        SkinManager.TryGetGroup("gear.holdB", out var groupB);
        groupB!.TryGetMeshTarget("Gun610_Body_Mesh", "Gun610_Body", out var targetB);
        // holdB is not chosen, yet in Compatible mode its mesh is already resolved.
        var meshB = targetB!.ResolvedMesh;

        SkinManager.SweepIdle();
        // The sweep keeps both meshes alive in Compatible mode.
        Assert.True(meshA && meshB && meshA != meshB);
        Set("SkinLoadModeConf", eSkinLoadMode.Active);
        // Under Active mode, updating the targets leaves holdB idle, so the next sweep destroys
        // its mesh.
        SkinManager.UpdateAllTargets();
        SkinManager.SweepIdle();
        Assert.True(meshA && !meshB);
        // Once the gear is gone, holdA is idle too and its mesh is released.
        UnityEngine.Object.Destroy(gun.transform.parent.gameObject);
        SkinManager.SweepIdle();
        Assert.False(meshA);
    }

    [Fact]
    public void AFifthSkinnedGearEvictsThePoolSetUpLongestAgo()
    {
        Pack("gear.evict", 611, Mat("Shell_Brass", Blue));
        SkinManager.Reload().RunSync();
        // All five gears wear the same group with a shell target, and each spawn sets up a pool in
        // id order.
        var guns = Enumerable.Range(611, 5).Select(id => Spawn((uint)id, "gear.evict")).ToList();

        // The first pool, 611's, was evicted, and 612 to 615 remain.
        Assert.Null(Pool(611));
        Assert.All(Enumerable.Range(612, 4), id => Assert.NotNull(Pool((uint)id)));
        guns[0].EjectCasing();
        // A gun owned by a remote player does not use its gear pool.
        guns[4].Owner = new PlayerAgent { IsLocallyOwned = false };
        guns[4].EjectCasing();
        // No pool after the first four in m_shellPools has a casing in use after these two
        // ejections.
        Assert.All(WeaponShellManager.Current.m_shellPools.Skip(4), p => Assert.Empty(p.m_usedInstances));
        guns[4].Owner.IsLocallyOwned = true;
        guns[4].EjectCasing();
        // Once owned locally again, the casing comes from gear 615's pool.
        Assert.Single(Pool(615).m_usedInstances);
    }
}
