using System.Linq;
using Gear;
using HarmonyLib;
using Player;
using Skins.Assets;
using Skins.Manifest;
using Skins.Utils;

namespace Skins.Target;

/// <summary>
/// Per-gear shell casing pools. Vanilla WSM has shared pools per caliber; we add
/// 4 dedicated slots and route each gear's casings through the pool matching its
/// current skin group. Eviction: oldest-used gear's pool is freed when slots run out.
///
/// Indexing pain: vanilla uses (int)ShellTypes to index m_shellPools. We use our own
/// 0-based freePoolIdxs (0..3) and reserve position (base + poolIdx) on that array,
/// where base is vanilla's pool count, so (int)ShellTypes lines up with our slots.
/// </summary>
public class ShellSkinning
{
    private const int CustomShellPoolCount = 4;
    // Must be large enough to support all weapon instances held by a single skin group.
    // See the docstring of EjectCasing() for more details.
    private const int CustomShellPoolObjectCount = 50;
    private const float ShellDisableDelay = 20f;

    /// <summary>Populates the gear's dedicated pool with clones of its caliber's casing prefab, skinned with the gear's current skin group.</summary>
    public static bool SetupPoolForGear(uint persistentId, ShellTypes shellType)
    {
        if (WeaponShellManager.Current == null)
        {
            Logger.Warn($"[ShellSkinning] SetupPoolForGear: WeaponShellManager.Current is null, " +
                        $"cannot setup shell pool for gear with PersistentID {persistentId}");
            return false;
        }
        // Any existing pool for this gear is freed first, so a re-pickup or rebuild never holds
        // two slots.
        FreePoolForGear(persistentId);
        var group = SkinManager.GetCurrentSkinGroupOfGear(persistentId);
        if (group == null)
        {
            Logger.Warn($"[ShellSkinning] No skin group found for gear with PersistentID {persistentId}. Cannot setup shell pool.");
            return false;
        }
        // Vanilla-skinned gear keeps using the shared caliber pools, and it also loses any custom
        // pool it held, because that pool was freed above.
        if (group.Guid == SkinGroup.VanillaGroupGuid)
        {
            Logger.Debug("[ShellSkinning] SetupPoolForGear: skin group is vanilla, skipping custom pool setup");
            return false;
        }

        var wsm = WeaponShellManager.Current;
        var prefab = shellType switch
        {
            ShellTypes.ShellType_12_Gauge => wsm.m_shell_12_Gauge_prefab,
            ShellTypes.ShellType_9mm => wsm.m_shell_9mm_prefab,
            ShellTypes.ShellType_45_ACP => wsm.m_shell_45_ACP_prefab,
            ShellTypes.ShellType_338 => wsm.m_shell_338_prefab,
            _ => null,
        };
        if (prefab == null)
        {
            Logger.Warn($"[ShellSkinning] SetupPoolForGear: non-concrete {shellType} for gear with PersistentID {persistentId} (no prefab)");
            return false;
        }

        var pool = GetNewCustomPool(persistentId);
        if (pool == null)
        {
            Logger.Error($"[ShellSkinning] SetupPoolForGear: failed to create new custom pool for gear with PersistentID {persistentId}");
            return false;
        }

        var poolingRoot = UnityEngine.Object.Instantiate(prefab);
        // Gear2ShellType is recorded only here, which lets RebuildPools rebuild this gear with the
        // same caliber.
        Gear2ShellType[persistentId] = shellType;
        // A fresh owner object per pool lets FreePool release exactly this pool's mesh holds
        // through SkinManager.ReleaseOwner.
        var owner = new object();
        _poolOwners[Gear2ShellPool[persistentId]] = owner;
        SkinManager.ApplyGroupToTargetsUnder(group, poolingRoot, owner);

        pool.Setup(
            poolingRoot,
            CustomShellPoolObjectCount,
            GameObjectPoolType.Regular,
            $"ShellSkinning_Pool_{persistentId}"
        );
        // Parenting under the manager root ties the clones' lifetime to the manager's scene
        // objects.
        pool.GetRootObject().transform.SetParent(wsm.m_root.transform);

        // Planted by hand so every pooled casing carries a DisableAfterDelay
        // component. The value itself doesn't matter much since it is
        // overwritten upon EjectCasing time. What matters is that the
        // components are here.
        foreach (var obj in pool.GetAllObjects())
        {
            obj.AddComponent<DisableAfterDelay>().delay = ShellDisableDelay;
        }

        Logger.Debug($"[ShellSkinning] Setup custom shell pool (gearId={persistentId}, shellType={shellType}, poolIdx={Gear2ShellPool[persistentId]})");
        return true;
    }

    /// <summary>
    /// Re-runs <see cref="SetupPoolForGear"/> for every gear that currently owns a
    /// custom pool. Used after a hot reload where the user replaced bundles and
    /// re-applied skin groups: existing pool root clones still contain the
    /// prefab's pre-reload meshes/materials because we baked them in at first
    /// pickup, and EjectCasing won't refresh them otherwise. The freeing+rebuilding
    /// path is identical to a fresh pickup, so casings come back identical to a
    /// first-time gear equip.
    ///
    /// No-op when no gear has a custom pool yet (e.g. hot-reload happened before any
    /// gear was picked up).
    /// </summary>
    public static void RebuildPools()
    {
        if (WeaponShellManager.Current == null || Gear2ShellPool.Count == 0)
        {
            return;
        }
        // The keys are copied first because SetupPoolForGear frees and reallocates entries in
        // Gear2ShellPool while the loop runs.
        uint[] gearIds = Gear2ShellPool.Keys.ToArray();
        int rebuilt = 0;
        foreach (var gearId in gearIds)
        {
            if (Gear2ShellType.TryGetValue(gearId, out var shellType))
            {
                SetupPoolForGear(gearId, shellType);
                rebuilt++;
            }
        }
        Logger.Info($"[ShellSkinning] Rebuilt {rebuilt} custom shell pool(s) after reload");
    }

    /// <summary>Translates a gear's poolIdx to a ShellTypes value usable as a pool index. Custom pools sit after vanilla's pools; fails while the base index is still -1.</summary>
    private static bool TryGetCustomPoolEnumId(uint gearPersistentId, out ShellTypes shellType)
    {
        if (_customPoolBaseIdx == -1)
        {
            Logger.Error("[ShellSkinning] TryGetCustomPoolEnumId: custom pool base index is not initialized");
            shellType = 0;
            return false;
        }
        if (Gear2ShellPool.TryGetValue(gearPersistentId, out var poolIdx))
        {
            // Example: with 5 vanilla pools, poolIdx 2 becomes ShellTypes value 7, which is the
            // slot at m_shellPools[7].
            shellType = (ShellTypes)(poolIdx + _customPoolBaseIdx);
            return true;
        }
        shellType = 0;
        return false;
    }

    /// <summary>SetupPools rebuilds m_shellPools from scratch each time, so we grow the array and reseed the free list after it.</summary>
    private static void SetupCustomPools(WeaponShellManager wsm)
    {
        // SetupPools replaced every pool, so all old owners, mappings, LRU entries and kept pools go
        // stale; releasing them here drops their mesh holds.
        for (int i = 0; i < _poolOwners.Length; i++)
        {
            if (_poolOwners[i] is { } owner)
            {
                SkinManager.ReleaseOwner(owner);
            }
            _poolOwners[i] = null;
        }
        Gear2ShellPool.Clear();
        ShellPool2Gear.Clear();
        Gear2ShellType.Clear();
        _poolIdxsInUse.Clear();
        GoPool.Clear();

        // The base is read before the array is grown, so it equals vanilla's pool count.
        _customPoolBaseIdx = wsm.m_shellPools.Length;
        _wsmTotalPools = _customPoolBaseIdx + CustomShellPoolCount;

        var pools = new GameObjectPool[_wsmTotalPools];
        wsm.m_shellPools.CopyTo(pools, 0);
        // The array is reallocated with 4 extra trailing slots; vanilla pools keep indices 0 to
        // base-1.
        wsm.m_shellPools = new(pools);

        for (int i = 0; i < CustomShellPoolCount; i++)
        {
            SetPoolAtIdx(i, null);
            _freePoolIdxs[i] = i;
        }
        _freePoolIdxsCount = CustomShellPoolCount;
    }

    private static GameObjectPool? GetNewCustomPool(uint persistentId)
    {
        if (WeaponShellManager.Current == null)
        {
            Logger.Error("[ShellSkinning] GetNewCustomPool: WeaponShellManager.Current is null");
            return null;
        }
        if (!TryGetFreePoolIdx(out int poolIdx))
        {
            // Evict oldest-used (front of LRU) gear's pool.
            poolIdx = _poolIdxsInUse[0];
            _poolIdxsInUse.RemoveAt(0);
            Logger.Debug($"[ShellSkinning] GetNewCustomPool: eviction (PoolIdx={poolIdx})");
            FreePool(poolIdx);
            // FreePool has just pushed poolIdx onto the free stack, so this pops the same index
            // back.
            TryGetFreePoolIdx(out poolIdx);
        }

        var pool = new GameObjectPool();
        GoPool.Add(pool.Pointer, pool);

        MarkPoolIdxInUse(poolIdx);
        SetPoolAtIdx(poolIdx, pool);
        Gear2ShellPool[persistentId] = poolIdx;
        ShellPool2Gear[poolIdx] = persistentId;

        Logger.Info($"[ShellSkinning] GetNewCustomPool: allocated new custom pool (PoolIdx={poolIdx}) for gear with PersistentID={persistentId}");
        return pool;
    }

    private static bool FreePoolForGear(uint persistentId)
    {
        if (!Gear2ShellPool.TryGetValue(persistentId, out var poolIdx))
        {
            Logger.Debug($"[ShellSkinning] FreePoolForGear: no custom pool found for gear with PersistentID {persistentId}, skipping.");
            return false;
        }
        FreePool(poolIdx);
        return true;
    }

    /// <summary>Drops owner holds so meshes return to the ref-counted library.</summary>
    private static void FreePool(int poolIdx)
    {
        if (WeaponShellManager.Current == null)
        {
            Logger.Error("[ShellSkinning] FreePool: WeaponShellManager.Current is null");
            return;
        }
        // The gear mappings are removed before the pool is destroyed, so TryGetCustomPoolEnumId
        // stops routing casings here.
        if (ShellPool2Gear.Remove(poolIdx, out var persistentId)) // Remove and Get
        {
            Gear2ShellPool.Remove(persistentId);
            Gear2ShellType.Remove(persistentId);
        }
        if (poolIdx < _poolOwners.Length && _poolOwners[poolIdx] is { } owner)
        {
            SkinManager.ReleaseOwner(owner);
            _poolOwners[poolIdx] = null;
        }

        var pool = GetPoolAtIdx(poolIdx);
        if (pool?.m_root != null)
        {
            UnityEngine.Object.Destroy(pool.m_root);
            Logger.Debug($"[ShellSkinning] FreePool: destroyed pool root for poolIdx {poolIdx} \"{pool.m_rootName}\"");
        }
        else
        {
            Logger.Error($"[ShellSkinning] FreePool: pool root is null for poolIdx {poolIdx}");
        }

        SetPoolAtIdx(poolIdx, null);
        MarkPoolIdxFree(poolIdx);
        if (pool != null && GoPool.Remove(pool.Pointer))
        {
            Logger.Debug($"[ShellSkinning] FreePool: removed pool from GoPool (poolIdx {poolIdx})");
        }
    }

    private static bool MarkPoolIdxInUse(int idx)
    {
        if (_poolIdxsInUse.Contains(idx))
        {
            Logger.Error($"[ShellSkinning] MarkPoolIdxInUse: pool index {idx} is already marked in use (total pools: {_wsmTotalPools})");
            return false;
        }
        _poolIdxsInUse.Add(idx);
        return true;
    }

    private static bool TryGetFreePoolIdx(out int idx)
    {
        if (_freePoolIdxsCount == 0)
        {
            idx = -1;
            return false;
        }
        // The free list works as a stack: the index pushed last is handed out first.
        idx = _freePoolIdxs[--_freePoolIdxsCount];
        return true;
    }

    private static bool MarkPoolIdxFree(int idx)
    {
        for (int i = 0; i < _freePoolIdxsCount; i++)
        {
            if (_freePoolIdxs[i] == idx)
            {
                Logger.Error($"[ShellSkinning] Free: pool index {idx} is already marked free (total pools: {_wsmTotalPools})");
                return false;
            }
        }
        return MarkPoolIdxFreeFast(idx);
    }

    private static bool MarkPoolIdxFreeFast(int idx)
    {
        // Only indices 0 to 3 are custom slots, so anything larger would overflow _freePoolIdxs.
        if (idx >= CustomShellPoolCount)
        {
            Logger.Error($"[ShellSkinning] FreeFast: invalid pool index {idx} (total pools: {_wsmTotalPools})");
            return false;
        }
        _poolIdxsInUse.Remove(idx);
        _freePoolIdxs[_freePoolIdxsCount++] = idx;
        return true;
    }


    // ------------------------------------------------------------------ Array helpers

    private static void SetPoolAtIdx(int idx, GameObjectPool? pool)
    {
        if (WeaponShellManager.Current == null)
        {
            Logger.Error("[ShellSkinning] SetPoolAtIdx: WeaponShellManager.Current is null");
            return;
        }
        if (idx >= CustomShellPoolCount)
        {
            Logger.Error($"[ShellSkinning] SetPoolAtIdx: invalid pool index {idx} (total pools: {_wsmTotalPools})");
            return;
        }
        // An empty pool fills the slot instead of null, so the vanilla array never holds a null
        // entry.
        pool ??= new(); // empty (we can't copy to null)
        _customPoolsRefs[idx] = pool; // This one is needed to keep a reference to the pool
        WeaponShellManager.Current.m_shellPools[_customPoolBaseIdx + idx] = pool;
    }

    private static GameObjectPool? GetPoolAtIdx(int idx)
    {
        if (WeaponShellManager.Current == null)
        {
            Logger.Error("[ShellSkinning] GetPoolAtIdx: WeaponShellManager.Current is null");
            return null;
        }
        if (idx >= CustomShellPoolCount)
        {
            Logger.Error($"[ShellSkinning] GetPoolAtIdx: invalid pool index {idx} (total pools: {_wsmTotalPools})");
            return null;
        }
        return WeaponShellManager.Current.m_shellPools[_customPoolBaseIdx + idx];
    }

    // ------------------------------------------------------------------ Patches

    // Keyed by native pointer. Necessary to keep pools "alive" (replicates vanilla behavior).
    private static readonly Dictionary<nint, GameObjectPool> GoPool = new();

    // Total number of pools (vanilla + custom). -1 means the `SetupPools` Postfix
    // hasn't fired yet.
    private static int _wsmTotalPools = -1;
    // Offset into m_shellPools where custom pools start
    private static int _customPoolBaseIdx = -1;

    // Keeping gameObject Pool references alive (should not be needed)
    private static GameObjectPool[] _customPoolsRefs = new GameObjectPool[CustomShellPoolCount];
    private static readonly object?[] _poolOwners = new object?[CustomShellPoolCount];

    // List of in-use pool indices
    private static List<int> _poolIdxsInUse = new();
    // List of pre-free pool indices
    private static int[] _freePoolIdxs = new int[CustomShellPoolCount];
    // Number of pre-free pool indices in _freePoolIdxs
    private static int _freePoolIdxsCount = 0;


    private static readonly Dictionary<uint, int> Gear2ShellPool = new();
    private static readonly Dictionary<uint, ShellTypes> Gear2ShellType = new();
    private static readonly Dictionary<int, uint> ShellPool2Gear = new();

    // ------------------------------------------------------------------ BulletWeapon

    /// <summary>The class is shared among all CASING-COMPATIBLE weapons.</summary>
    [HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.EjectCasing)), HarmonyWrapSafe, HarmonyPrefix]
    private static void Prefix__BulletWeapon_EjectCasing(BulletWeapon __instance, out ShellTypes __state)
    {
        if (__instance.ShellCasingData == null)
        {
            __state = 0;
            return;
        }
        // The original type is saved in __state so the postfix can restore it; the custom value
        // must only be visible during the call.
        __state = __instance.ShellCasingData.ShellCasingType;

        if (__instance.Owner == null || !__instance.Owner.IsLocallyOwned)
        {
            /* Why?
             * The engine designs `EjectCasing` in a way to be able to be invoked by another
             * client in the game session, which the "other client" determines by comparing
             * the sender's persistent player ID against the ID in its player list.
             * However, custom shell pools are per-gear, and only the local player's gear
             * can be mapped to its gear ID here. Casings of other players' weapons are
             * replicated from their own clients instead.
             */
            return;
        }

        if (!GearUtils.TryGetOfflineGearId(__instance.GearIDRange, out uint gearId))
        {
            return;
        }

        if (!TryGetCustomPoolEnumId(gearId, out var customShellType))
        {
            return;
        }
        Logger.Debug($"<color=aqua>BulletWeapon.EjectCasing</color> [PRE] Setting custom shell type to {(int)customShellType}");
        // Vanilla indexes m_shellPools by this enum value, so the casing is taken from the gear's
        // custom slot.
        __instance.ShellCasingData.ShellCasingType = customShellType;
    }
    /// <summary>The class is shared among all CASING-COMPATIBLE weapons.</summary>
    [HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.EjectCasing)), HarmonyWrapSafe, HarmonyPostfix]
    private static void Postfix__BulletWeapon_EjectCasing(BulletWeapon __instance, ShellTypes __state)
    {
        if (__instance.ShellCasingData == null)
        {
            return;
        }
        Logger.Debug($"<color=aqua>BulletWeapon.EjectCasing</color> [END] Revert casing to {__state}");
        // This runs even when the prefix returned early; __state then holds either the unchanged
        // type or 0.
        __instance.ShellCasingData.ShellCasingType = __state;
    }

    // ------------------------------------------------------------------ WeaponShellManager

    /// <summary>Injects custom shell pools for skinning.</summary>
    [HarmonyPatch(typeof(WeaponShellManager), nameof(WeaponShellManager.SetupPools)), HarmonyWrapSafe, HarmonyPostfix]
    private static void Postfix__WeaponShellManager_SetupPools(WeaponShellManager __instance)
    {
        Logger.Debug("<color=green>WeaponShellManager.SetupPools</color> [END]");
        SetupCustomPools(__instance);
    }
}
