/*
 * Loads skin groups from two folders into a registry keyed by GUID, and applies their textures,
 * shaders and meshes to renderers. It also keeps registries of live target components, keyed by
 * instance ID, so they can be refreshed later. Initialize runs as a coroutine in a fixed order: it
 * renames folders to their manifest GUIDs, moves per-profile groups into the global folder,
 * installs packages, registers the vanilla group, loads every manifest that deserializes and
 * initializes, then pumps the texture loader until nothing is pending. Reload sets a flag that
 * shows progress and makes the waits yield frames. It then unloads, reruns Initialize, refreshes
 * the registered material targets and rebuilds the shell pools. Loaded assets are tied to an owner
 * object: ReleaseOwner drops an owner's holds, and SweepIdle frees idle assets according to the
 * configured load and unload modes.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Gear;
using Player;
using HarmonyLib;
using UnityEngine;
using Skins.Config;
using Skins.Data;
using Skins.Localization;
using Skins.Manifest;
using Skins.Target;
using Skins.Textures;
using Skins.Meshes;
using Skins.UI;
using Skins.Utils;
using Skins.Utils.Ext;

namespace Skins;

public static class SkinManager
{
    /// <summary>
    /// Live group-target components keyed by Unity instance ID, filled and emptied by
    /// RegisterGroupTarget and UnregisterGroupTarget and walked by UpdateAllGroups. Unload does not
    /// clear this registry.
    /// </summary>
    private static readonly Dictionary<int, ManagedGroupTarget> GroupTargets = new();
    /// <summary>
    /// Live material-target components keyed by Unity instance ID and walked by UpdateAllTargets.
    /// Like the group registry, Unload does not clear it.
    /// </summary>
    private static readonly Dictionary<int, ManagedMaterialTarget> MaterialTargets = new();
    
    /// <summary>
    /// GUID to group, using the default case-sensitive ordinal string comparison. The first group
    /// registered under a GUID wins, and Unload empties the whole registry.
    /// </summary>
    private static readonly Dictionary<string, SkinGroup> SkinGroups = new();

    /// <summary>
    /// True from the moment <see cref="Reload"/> begins Unloading until it finishes re-Initializing.
    /// </summary>
    private static bool _inReload;
    public static bool InReload => _inReload;

    /// <summary>
    /// Slots that RegisterPlayerBackpackTargets checks on the local backpack each time a build
    /// finishes.
    /// </summary>
    public static readonly List<InventorySlot> OfflineGearInventorySlots =
    [
        InventorySlot.GearStandard,
        InventorySlot.GearSpecial,
        InventorySlot.GearClass,
        InventorySlot.GearMelee,
        InventorySlot.HackingTool
    ];
    /// <summary>
    /// Becomes true only after every pending texture load has drained, and Unload resets it to
    /// false.
    /// </summary>
    public static bool Initialized { get; private set; } = false;

    /// <summary>
    /// Subscribes once, the first time SkinManager is touched, so backpack targets are registered
    /// after every later build.
    /// </summary>
    static SkinManager()
    {
        Events.OnBuilderDone += RegisterPlayerBackpackTargets;
    }

    /// <summary>
    /// The nested IEnumerators are yielded, so the caller must drive this as a coroutine for the
    /// inner steps to run.
    /// </summary>
    public static IEnumerator Initialize()
    {
        // A second call does not reload anything; Reload clears this flag through Unload before
        // calling in again.
        if (Initialized)
        {
            Logger.Warn("[SkinManager] Already initialized, skipping initialization.");
            yield break;
        }
        
        Logger.Info("[SkinManager] Started initialization.");
        
        var loadTimer = Stopwatch.StartNew();
        // Resets the counters so the summary log reports only this pass.
        TextureLibrary.ResetStats();
        
        /* Move folders to proper names */ {
            // Folders are renamed to their GUIDs before moving. MoveSkinGroups matches by folder
            // name, so a per-profile group then replaces the global copy with the same GUID
            // instead of sitting beside it.
            if (!ConfigMgr.DevEnables(eDevOpts.NoNormalize))
            {
                NormalizeFolder(ModData.SkinsFolder);
                NormalizeFolder(ModData.PerProfileSkinsFolder);
            }
            if (!ConfigMgr.DevEnables(eDevOpts.NoMove))
            {
                MoveSkinGroups(ModData.PerProfileSkinsFolder, ModData.SkinsFolder, "AutoMove");
            }
            
            // Package installation finishes before any manifest is read.
            yield return SkinPackageManager.InstallAll();
        }

        /*** Registations ***/
        {
            // Vanilla is registered first so it holds its GUID, and a manifest reusing that GUID
            // is rejected as a duplicate. The summary log subtracts this one entry from the group
            // count.
            RegisterGroup(SkinGroup.Vanilla);
        }
        /* Load and initialize manifests */ {
            // The global folder loads before the per-profile one, so when both hold the same GUID
            // the global group is kept.
            yield return LoadSkinsFolder(ModData.SkinsFolder);
            yield return LoadSkinsFolder(ModData.PerProfileSkinsFolder);
        }
        /* Ensure asset loading completes */ {
            // Manifest time is captured before the texture wait, so texture time is total minus
            // this value: 1500 ms total with 400 ms here logs 1100 ms for textures.
            var manifestMs = loadTimer.Elapsed.TotalMilliseconds;
            yield return WaitForTextures();
            Initialized = true;
            
            var compression = ConfigMgr.DevEnables(eDevOpts.NoCompress) ? "off" : "on";
            var loaderMode = ConfigMgr.DevEnables(eDevOpts.LegacyLoad)
                ? "legacy (Unity LoadImage/Compress, main thread)"
                : $"managed pipeline, {TextureLoader.MaxWorkers} workers";
            loaderMode += $"; load mode {ConfigMgr.SkinLoadMode}, unload {ConfigMgr.SkinUnloadMode}";

            Logger.Info($"[SkinManager] Initialization complete in {loadTimer.Elapsed.TotalMilliseconds:F0} ms " +
                        $"(manifests {manifestMs:F0} ms, textures {loadTimer.Elapsed.TotalMilliseconds - manifestMs:F0} ms wall): " +
                        $"{SkinGroups.Count - 1} skin group(s), {TextureLibrary.LoadedCount} texture(s) " +
                        $"({TextureLibrary.BytesRead / 1024.0 / 1024.0:F1} MB on disk, " +
                        $"~{TextureLibrary.EstimatedVramBytes / 1024.0 / 1024.0:F0} MB in VRAM); " +
                        $"decode {TextureLibrary.DecodeMs:F0} ms + compress {TextureLibrary.CompressMs:F0} ms (summed across threads), " +
                        $"upload {TextureLibrary.UploadMs:F0} ms (main thread); " +
                        $"loader: {loaderMode}; compression {compression}, {TextureLibrary.CompressedCount} compressed");
        }
    }

    /// <summary>
    /// The total is captured once and used for progress. Outside a reload the loop never yields: it
    /// pumps with 0, sleeps 1 ms and repeats, so the caller's thread is blocked until Pending
    /// reaches zero. During a reload it pumps with 8 and yields one frame per pass, updating the
    /// progress display each time.
    /// </summary>
    private static IEnumerator WaitForTextures()
    {
        var total = TextureLoader.Pending;
        // Returning here when nothing is queued avoids a division by zero in the progress value
        // and never shows the display.
        if (total == 0) yield break;

        if (_inReload) DevUI.Instance?.SetCenterDisplayActive(true);

        while (TextureLoader.Pending > 0)
        {
            TextureLoader.Pump(_inReload ? 8 : 0);
            // Breaking straight after the last pump skips one extra sleep or frame.
            if (TextureLoader.Pending == 0) break;
            if (_inReload)
            {
                // With total 40 and 10 still pending, this gives 30, shown as "30/40" at progress
                // 0.75.
                var done = total - TextureLoader.Pending;
                DevUI.Instance?.SetCenterDisplayText(
                    $"{Loc.T("settings.reloading")}\n<size=24>textures</size>\n<b>{done}/{total}</b>");
                DevUI.Instance?.SetCenterDisplayProgress((float)done / total);
                yield return null;
            }
            else
                Thread.Sleep(1);
        }

        if (_inReload) DevUI.Instance?.SetCenterDisplayActive(false);
    }

    /// <summary>
    /// Reads one manifest from each subdirectory of path. For each one it deserializes the
    /// manifest, initializes it with its own path and registers it. Null results and failed
    /// initializations are logged and skipped, and the loop carries on. The list is materialized
    /// first so the count is known for progress.
    /// </summary>
    private static IEnumerator LoadSkinsFolder(string path)
    {
        if (_inReload)
        {
            DevUI.Instance?.SetCenterDisplayActive(true);
            // Yields one frame so the progress display appears before any manifest work starts.
            yield return null;
        }

        var manifests = Utils.FileUtils.FileInEachSubdirectory(path, SkinGroup.ManifestFileName).ToList();
        var total = manifests.Count;
        for(var current = 0; current < total; current++)
        {
            // Yields only during a reload, once before each manifest, so the progress text
            // updates. A normal load runs the whole folder without yielding.
            if (YieldProgress(current, total)) yield return null;
            
            var manifestPath = manifests[current];
            var timer = Stopwatch.StartNew();
            var group = JsonUtils.DeserializeFromFile<SkinGroup>(manifestPath);
            if (group == null)
            {
                Logger.Warn($"[SkinManager] group manifest at '{manifestPath}' deserialized " +
                            $"to null, skipping.");
                continue;
            }
            
            // A group that initializes can still be rejected by RegisterGroup if its GUID is empty
            // or already registered.
            if(group.Initialize(manifestPath))
            {
                RegisterGroup(group);
                Logger.Info($"[SkinManager] Loaded skin group '{group.Name}' in {timer.Elapsed.TotalMilliseconds:F0} ms.");
            }
            else
            {
                Logger.Error($"[SkinManager] Failed to initialize skin group '{group.Name}' at '{manifestPath}', skipping.");
            }
        }

        if (_inReload) DevUI.Instance?.SetCenterDisplayActive(false);

        // Shows the next manifest's number and the share already finished: with total 4 and
        // current 1, the text reads "2/4" and progress is 0.25.
        bool YieldProgress(int current, int total)
        {
            if (!_inReload) return false;

            string progressText = $"{Loc.T("settings.reloading")}\n" +
                                  $"<size=24>{path}</size>\n" +
                                  $"<b>{current + 1}/{total}</b>";

            DevUI.Instance?.SetCenterDisplayText(progressText);
            DevUI.Instance?.SetCenterDisplayProgress((float)current / total);
            return true;
        }
    }

    /// <summary>
    /// Renames each immediate subfolder that holds a manifest to its group's GUID. A folder is
    /// skipped when it has no manifest, its GUID is null or empty, the GUID is not a plain child
    /// name, it is already named that way, or the target folder exists. A failed rename is logged
    /// and the loop continues.
    /// </summary>
    private static void NormalizeFolder(string path)
    {
        if (!Directory.Exists(path)) return;

        foreach (var sub in Directory.GetDirectories(path))
        {
            var manifestPath = Path.Combine(sub, SkinGroup.ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                Logger.Debug($"[SkinManager] NormalizeFolder: no manifest found in '{sub}', skipping.");
                continue;
            }

            var group = JsonUtils.DeserializeFromFile<SkinGroup>(manifestPath);
            if (group == null || string.IsNullOrEmpty(group.Guid))
            {
                Logger.Warn($"[SkinManager] NormalizeFolder: could not read a valid GUID from '{manifestPath}', skipping.");
                continue;
            }

            // Rejects GUIDs that would land anywhere but directly under path, such as ".." or a
            // value containing a separator.
            if (!IsFolderNameWithin(path, group.Guid))
            {
                Logger.Warn($"[SkinManager] NormalizeFolder: GUID '{group.Guid}' from '{manifestPath}' is not a valid folder name, skipping.");
                continue;
            }

            var currentName = Path.GetFileName(sub);
            // The comparison ignores case, so a folder named "ABC" whose GUID is "abc" is left as
            // it is.
            if (string.Equals(currentName, group.Guid, StringComparison.OrdinalIgnoreCase))
                continue;

            var target = Path.Combine(path, group.Guid);
            // An existing folder is never overwritten; the current one keeps its old name.
            if (Directory.Exists(target))
            {
                Logger.Warn($"[SkinManager] NormalizeFolder: cannot rename '{currentName}' -> '{group.Guid}' -- " +
                          $"a folder with that name already exists. Skipping.");
                continue;
            }

            try
            {
                Directory.Move(sub, target);
                Logger.Info($"[SkinManager] NormalizeFolder: renamed '{currentName}' -> '{group.Guid}'");
            }
            catch (Exception ex)
            {
                Logger.Error($"[SkinManager] NormalizeFolder: failed to rename '{currentName}' -> '{group.Guid}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Rejects "." and "..", and any name with a character from GetInvalidFileNameChars, which
    /// includes '/'. It then resolves basePath/name and requires its parent to equal the resolved
    /// base. For example, base "C:\Skins\" and name "abc" give parent "C:\Skins", which matches the
    /// trimmed base, so the result is true.
    /// </summary>
    private static bool IsFolderNameWithin(string basePath, string name)
    {
        if (name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return false;

        // Trailing separators are trimmed because GetFullPath keeps one that was passed in, while
        // GetDirectoryName returns the parent without one.
        var fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parent = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(basePath, name)));
        return string.Equals(parent, fullBase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves every immediate subfolder of from into to, keeping its name. A same-named folder at
    /// the destination is deleted first, so the source copy always replaces it. If that delete
    /// fails, the source folder stays where it is.
    /// </summary>
    internal static void MoveSkinGroups(string from, string to, string callerTag = "AutoMove")
    {
        if (!Directory.Exists(from))
        {
            return;
        }
        
        foreach (var folder in Directory.GetDirectories(from))
        {
            var folderName = Path.GetFileName(folder);
            var destFolder = Path.Combine(to, folderName);
            if (Directory.Exists(destFolder))
            {
                try
                {
                    // The recursive delete discards the destination's contents entirely before the
                    // move.
                    Directory.Delete(destFolder, recursive: true);
                    Logger.Info($"[SkinManager] {callerTag}: removed old global copy of '{folderName}'.");
                }
                catch (Exception ex)
                {
                    Logger.Error($"[SkinManager] {callerTag}: failed to remove existing '{folderName}' from global skins folder, skipping move: {ex.Message}");
                    continue;
                }
            }
            try
            {
                FileUtils.MoveDirectory(folder, destFolder);
                Logger.Info($"[SkinManager] AutoMove: moved '{folderName}' to global skins folder.");
            }
            catch (Exception ex)
            {
                Logger.Error($"[SkinManager] AutoMove: failed to move '{folderName}': {ex.Message}");
            }
        }
    }
    
    /// <summary>
    /// Walks every MeshRenderer already under <paramref name="root"/> (typically a just-instantiated backpack model)
    /// and applies <paramref name="group"/> directly to each one, instead of relying on <see cref="ManagedGroupTarget.Awake"/>
    /// to have found and targeted them earlier. Needed when <paramref name="root"/> is created after its Item's
    /// <see cref="ManagedGroupTarget"/> component has already Awake'd (e.g. generic gear templates assigned to an existing
    /// GameObject), since Awake only targets renderers present at that time and nothing else re-triggers it.
    /// </summary>
    public static void ApplyGroupToTargetsUnder(SkinGroup group, GameObject root, object owner)
    {
        // The default GetComponentsInChildren overload leaves out renderers on inactive
        // GameObjects.
        foreach (var meshRenderer in root.GetComponentsInChildren<MeshRenderer>())
            ApplyGroupToRawTarget(group, meshRenderer, owner);
    }
        
    /// <summary>
    /// Releases every texture and mesh <paramref name="owner"/> is still holding, across all libraries, and moves
    /// any that dropped to zero into the idle set. This is the single call any destroying call-site (e.g.
    /// <see cref="ManagedGroupTarget"/>/<see cref="ManagedMaterialTarget"/>/<see cref="ShellSkinning"/>'s OnDestroy)
    /// needs: a round-swap destroy with eager unload will end up freeing the asset immediately, a lazy/demand-only
    /// one defers to <see cref="SweepIdle"/>'s next pass.
    /// </summary>
    public static void ReleaseOwner(object owner)
    {
        // Textures and meshes are tracked per owner in separate libraries, so both must be
        // released.
        TextureLibrary.ReleaseOwner(owner);
        MeshLibrary.ReleaseOwner(owner);
    }

    /// <summary>
    /// Frees every idle texture/mesh older than <see cref="ConfigMgr.UnloadIdleSeconds"/> (0 under
    /// <see cref="eSkinUnloadMode.Immediate"/>, so only currently-idle assets free immediately; or whatever the user
    /// slider is set to under <see cref="eSkinUnloadMode.Idle"/>). No-op under <see cref="eSkinLoadMode.Eager"/>,
    /// where assets are left resident for the whole session instead of going idle.
    /// </summary>
    public static void SweepIdle()
    {
        if (ConfigMgr.SkinLoadMode == eSkinLoadMode.Eager) return;

        var idleSeconds = ConfigMgr.SkinUnloadMode == eSkinUnloadMode.Immediate ? 0f : ConfigMgr.UnloadIdleSeconds;
        var texturesFreed = TextureLibrary.SweepIdle(idleSeconds);
        var meshesFreed = MeshLibrary.SweepIdle(idleSeconds);
        // Logs only when something was actually freed, so sweeps that free nothing stay quiet.
        if (texturesFreed + meshesFreed > 0)
        {
            Logger.Info($"[SkinManager] Freed {texturesFreed} idle texture(s) and {meshesFreed} idle mesh(es); " +
                        $"resident: {TextureLibrary.ResidentCount} texture(s) " +
                        $"(~{TextureLibrary.ResidentVramBytes / 1024.0 / 1024.0:F0} MB), " +
                        $"{MeshLibrary.ResidentCount} mesh(es)");
        }
    }

    /// <summary>
    /// Reading meshRenderer.material gives this renderer its own material instance, so edits do not
    /// reach other renderers that share the original. A matching mesh is swapped in first,
    /// independent of the material. The material target is then chosen by clean name and the
    /// texture property names present; its shader is substituted when it differs, and each of its
    /// properties is applied.
    /// </summary>
    public static void ApplyGroupToRawTarget(SkinGroup group, MeshRenderer meshRenderer, object owner)
    {
        var material = meshRenderer.material;
        var meshFilter = meshRenderer.GetComponent<MeshFilter>();

        var materialName = NameUtils.GetCleanName(material.name);
        // Without a MeshFilter the mesh name stays null and the mesh step is skipped.
        var meshName = meshFilter == null ? null : NameUtils.GetCleanName(meshFilter.sharedMesh.name);

        var matSnapshot = MaterialSnapshot.Capture(material);
        var textureNames = matSnapshot.GetTextureNames();
        // The snapshot is needed only for its texture names and is released at once.
        matSnapshot.Release();

        if (meshName != null && group.TryGetMeshTarget(meshName, materialName, out var meshTarget))
        {
            // Acquiring through the owner lets ReleaseOwner drop the mesh later; a null result
            // leaves the current mesh in place.
            var loaded = meshTarget.Acquire(owner);
            if(loaded != null)
                meshFilter.sharedMesh = loaded;
        }
        
        // No match ends the method here, but any mesh swap above has already been applied.
        if (!group.TryGetMaterialTarget(
                materialName,
                textureNames,
                out var matTarget))
        {
            Logger.Debug($"[ApplyGroupToRawTarget] skin group '{group.Name}' does not have a matching material target for " +
                         $"material '{materialName}' with the required textures.");
            return;
        }

        // The shader is replaced only when the target names a different one. If ShaderRefs cannot
        // supply it, the existing shader stays and only a warning is logged.
        if (matTarget.Shader != null && matTarget.Shader != material.shader.name)
        {
            var shader = ShaderRefs.Get(matTarget.Shader);
            if (shader == null)
            {
                Logger.Warn($"[ManagedMaterialTarget] failed to load shader '{matTarget.Shader}' for material target " +
                              $"'{matTarget.MaterialNameToMatch}' in skin group '{group.Name}'. Shader will not be substituted.");
            }
            else
                material.shader = shader;
        }
        
        foreach (var (name, property) in matTarget.Properties)
        {
            // Null properties are skipped. Passing owner means any texture a property loads is
            // held by that owner.
            property?.Apply(material, name, owner);
        }
    }
    
    /// <summary>
    /// Refreshes only active material targets under go, since the default overload skips inactive
    /// objects.
    /// </summary>
    public static void UpdateTargetsUnder(GameObject go)
    {
        foreach (var target in go.GetComponentsInChildren<ManagedMaterialTarget>())
        {
            target.UpdateMaterial();
        }
    }

    public static void UpdateAllTargets()
    {
        foreach (var targetsKvp in MaterialTargets)
        {
            // Unity's overloaded null check also skips components that were destroyed but not yet
            // unregistered.
            if (targetsKvp.Value == null) continue;
            targetsKvp.Value.UpdateMaterial();
        }
    }

    /// <summary>
    /// Reload does not call this; it refreshes only material targets.
    /// </summary>
    public static void UpdateAllGroups()
    {
        foreach (var groupKvp in GroupTargets)
        {
            if (groupKvp.Value == null) continue;
            groupKvp.Value.UpdateTargets();
        }
    }
    
    /// <summary>
    /// For each offline gear slot filled in the local backpack, makes sure the item's GameObject
    /// has a group target. For a bullet weapon with an offline gear ID and shell casing data, it
    /// also sets up the shell pool for that gear.
    /// </summary>
    internal static void RegisterPlayerBackpackTargets()
    {
        foreach (var slot in OfflineGearInventorySlots)
        {
            if (PlayerBackpackManager.LocalBackpack.TryGetBackpackItem(slot, out var backpackItem))
            {
                var item = backpackItem.Instance.GetComponent<Item>();
                if (item == null)
                {
                    Logger.Debug($"[SkinManager] RegisterPlayerBackpackTargets: no Item component found on backpack item in slot " + 
                                  $"{slot}, skipping ManagedGroupTarget setup for this item.");
                    continue;
                }
            
                var groupTarget = item.gameObject.GetOrAddComponent<ManagedGroupTarget>();
                if (groupTarget == null)
                {
                    Logger.Error($"[SkinManager] RegisterPlayerBackpackTargets: failed to add ManagedGroupTarget component to backpack item in slot " +
                                  $"{slot}, skipping ManagedGroupTarget setup for this item.");
                    continue;
                }

                // Items whose target exposes no BulletWeapon get only the group target, and shell
                // setup is skipped.
                if (groupTarget.BulletWeapon == null) continue;
                
                var bulletWeapon = groupTarget.BulletWeapon;
                if (Utils.GearUtils.TryGetOfflineGearId(bulletWeapon.GearIDRange, out var persistentId) &&
                    bulletWeapon.ShellCasingData != null)
                {
                    ShellSkinning.SetupPoolForGear(
                        persistentId, bulletWeapon.ShellCasingData.ShellCasingType);
                }
            }
        }
    }

    /// <summary>
    /// The finally block clears the flag and hides the display when an exception escapes or the
    /// enumerator is disposed, so a failed reload does not block the next one.
    /// </summary>
    public static IEnumerator Reload()
    {
        if (_inReload)
        {
            Logger.Warn("[SkinManager] Already reloading!");
            yield break;
        }
        
        _inReload = true;
        try
        {
            // Unload must come first. Otherwise Initialize returns at once because Initialized is
            // still true, and every reloaded GUID would be rejected as a duplicate of the old
            // entries.
            Unload();
            yield return Initialize();

            // Runs after all textures have loaded, so material targets rebind to the new assets
            // and the shell pools are rebuilt against them.
            UpdateAllTargets();
            ShellSkinning.RebuildPools();
        }
        finally
        {
            _inReload = false;
            DevUI.Instance?.SetCenterDisplayActive(false);
        }
    }

    /// <summary>
    /// Empties the group registry, cancels queued texture loads, frees textures, macros and meshes,
    /// and clears Initialized. Target components stay registered so Reload can refresh them
    /// afterwards.
    /// </summary>
    public static void Unload()
    {
        if (_inReload)
        {
            DevUI.Instance?.SetCenterDisplayActive(true);
            DevUI.Instance?.SetCenterDisplayText("Unloading Assets...");
        }

        SkinGroups.Clear();
        
        // Cancel loads rebuilding unloaded assets/skin groups
        TextureLoader.CancelAll();

        // Now unload assets
        TextureLibrary.UnloadAll();
        TextureMacro.UnloadAll();
        MeshLibrary.UnloadAll();
        
        Initialized = false;
        
        if (_inReload)
        {
            DevUI.Instance?.SetCenterDisplayActive(false);
        }
    }

    /// <summary>
    /// Lookup is exact and case-sensitive, as registered.
    /// </summary>
    public static bool TryGetGroup(string guid, [NotNullWhen(true)] out SkinGroup? group)
    {
        return SkinGroups.TryGetValue(guid, out group);
    }

    /// <summary>
    /// Collects every registered group whose conditions match ctx, vanilla included. The result
    /// follows dictionary enumeration order, with no sorting.
    /// </summary>
    public static List<SkinGroup> GetAllMatchingGroups(TargetContext ctx)
    {
        var matchingGroups = new List<SkinGroup>();
        Logger.Debug($"[SkinManager] GetAllMatchingGroups => {ctx}");
        foreach (var group in SkinGroups.Values)
        {
            if (group.IsMatch(ctx))
            {
                matchingGroups.Add(group);
                Logger.Debug($"[SkinManager] GetAllMatchingGroups => MATCH '{group.Name}' ({group.Guid})");
            }
        }

        return matchingGroups;
    }

   /// <summary>
   /// Returns null for an unknown gear ID or a missing user config. A stored GUID that is
   /// registered returns its group. A stored GUID that is not currently registered is reset to the
   /// vanilla GUID, saved, and vanilla is returned. A gear with no stored entry gets vanilla
   /// without anything being written.
   /// </summary>
   public static SkinGroup? GetCurrentSkinGroupOfGear(uint gearPersistentId)
    {
        // Invalid ID
        if (!GameData.PlayerOfflineGearDataBlock.HasBlock(gearPersistentId)) return null;
        if (PersistentConfig<UserConfig>.Instance == null) return null;
        
        // Find or set default
        if (PersistentConfig<UserConfig>.Instance.CurrentSkinConfig.OfflineGear
                .TryGetValue(gearPersistentId, out var skinGroupGuid))
        {
            if (SkinGroups.TryGetValue(skinGroupGuid, out var skinGroup))
            {
                return skinGroup;
            }
            PersistentConfig<UserConfig>.Instance.CurrentSkinConfig.OfflineGear[gearPersistentId] =
                SkinGroup.VanillaGroupGuid;
            PersistentConfig<UserConfig>.Save();
        }
        
        return SkinGroup.Vanilla;
    }

   /// <summary>
   /// Returns the first <see cref="SkinGroup"/> whose <see cref="SkinGroup.Conditions"/> match <paramref name="ctx"/>,
   /// or null if none do. Used by <see cref="ManagedGroupTarget.Awake"/> to apply any gear-independent skin
   /// group matching a target context, e.g. one with no <see cref="SkinGroupFilterType.OfflineGearPersistentID"/> condition.
   /// </summary>
   public static SkinGroup? GetAnyMatchingGroup(TargetContext ctx)
   {
       // Returns the first match in dictionary enumeration order, which may be the vanilla group
       // if its conditions match.
       foreach (var group in SkinGroups.Values)
       {
           if (group.IsMatch(ctx)) return group;
       }

       return null;
   }

    /// <summary>
    /// Rejects an empty or null GUID and any GUID already present, so the first group to register
    /// under a GUID keeps it. Returns whether the group was added.
    /// </summary>
    private static bool RegisterGroup(SkinGroup group)
    {
        if (string.IsNullOrEmpty(group.Guid))
        {
            Logger.Error($"Failed to register skin group '{group.Name}' because it has an empty guid.");
            return false;
        }

        if(SkinGroups.TryAdd(group.Guid, group))
        {
            return true;
        }
        
        Logger.Warn($"Unable to register skin group '{group.Name}' ({group.Guid}) " +
                    $"because a group with the same guid already exists. Skipping.");
        return false;

    }

    internal static void RegisterGroupTarget(ManagedGroupTarget target)
    {
        // Dictionary.Add throws when the instance ID is already registered, while Remove on a
        // missing ID does nothing.
        GroupTargets.Add(target.GetInstanceID(), target);
    }
    internal static void UnregisterGroupTarget(ManagedGroupTarget target)
    {
        GroupTargets.Remove(target.GetInstanceID());
    }
    internal static void RegisterMatTarget(ManagedMaterialTarget target)
    {
        // Same rules as for group targets: a duplicate registration throws, and a missing removal
        // is ignored.
        MaterialTargets.Add(target.GetInstanceID(), target);
    }
    internal static void UnregisterMatTarget(ManagedMaterialTarget target)
    {
        MaterialTargets.Remove(target.GetInstanceID());
    }
}
