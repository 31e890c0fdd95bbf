using Skins.Assets;
using UnityEngine;

namespace Skins.Meshes;

/// <summary>
/// Shared store for custom mesh assets
///
/// This class exists so custom mesh assets live independently of gear game objects.
/// Mesh assets are assigned to gear meshes via <see cref="Manifest.MeshTarget" /> but the actual mesh object
/// still belongs to the AssetBundle, not to the target game object's instance.
///
/// A reference counting scheme is used to keep track of bundles that need to kept loaded in memory.
/// When a mesh is unloaded by all owners, the underlying bundle is marked idle, but remains loaded
/// until a later <see cref="SweepIdle" /> call (throttled in <see cref="SkinProcess"/>).
/// However, when the count goes back up, the bundle is marked busy again.
///
/// </summary>
/// <remarks>
/// Using UnloadAssetsOnRelease flag with the assetbundle loader causes issues because the
/// Mesh instance is destroyed immediately, requiring it to be reloaded (and destroying the
/// gameobject assets which<see cref="Manifest.MeshTarget"/> is designed to avoid.
/// </remarks>
public static class MeshLibrary
{
    /// <summary>Meshes held at least once and not yet unloaded. Test convenience.</summary>
    public static int ResidentCount => _meshes.Count;

    /// <summary><paramref name="owner"/> is the holder of the mesh; must be stable across gear rebuilds.</summary>
    public static Mesh? Acquire(string bundlePath, string bundleAssetPath, object owner)
    {
        // Paths are turned into full lower-case paths, so different spellings of the same bundle
        // share one key and one hold set.
        string bundleKey = NormalizeBundlePath(bundlePath);
        var mesh = LoadFromAssetBundle(bundlePath, bundleAssetPath);
        if (mesh == null)
        {
            return null;
        }

        if (!_bundleHolders.TryGetValue(bundleKey, out var holders))
        {
            // Owners are compared by reference, so two distinct owner objects that are equal by
            // value still count as separate holds.
            holders = new(ReferenceEqualityComparer.Instance);
            _bundleHolders[bundleKey] = holders;
        }
        // Adding the same owner twice makes a single hold, so one Release frees it.
        holders.Add(owner);
        // A new hold cancels any pending idle unload for this bundle.
        _bundleIdleSince.Remove(bundleKey);
        return mesh;
    }

    public static void Release(string bundlePath, object owner)
    {
        string bundleKey = NormalizeBundlePath(bundlePath);
        if (!_bundleHolders.TryGetValue(bundleKey, out var holders))
        {
            return; // nothing to release
        }

        // A bundle goes idle only when its last holder leaves; releasing an owner that never held
        // it does nothing.
        if (holders.Remove(owner) && holders.Count == 0)
        {
            MarkIdle(bundleKey);
        }
    }

    /// <summary><see cref="Release"/> across every bundle.</summary>
    public static void ReleaseOwner(object owner)
    {
        List<string>? idled = null;
        // Idle bundles are collected first because MarkIdle removes entries from _bundleHolders,
        // which cannot change while it is being enumerated.
        foreach (var (bundleKey, holders) in _bundleHolders)
        {
            if (holders.Remove(owner) && holders.Count == 0)
            {
                (idled ??= new()).Add(bundleKey);
            }
        }
        if (idled == null)
        {
            return;
        }
        foreach (var bundleKey in idled)
        {
            MarkIdle(bundleKey);
        }
    }

    private static void MarkIdle(string bundleKey)
    {
        _bundleHolders.Remove(bundleKey);
        // Only bundles with managed meshes get an idle timestamp; otherwise SweepIdle would unload
        // a bundle that no cached mesh refers to.
        if (_bundleMeshKeys.ContainsKey(bundleKey))
        {
            _bundleIdleSince[bundleKey] = Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// Unloads bundles idle for at least <paramref name="idleSeconds"/>. Streamed scene
    /// loads then reuse warm bundles instead of churning disk. Returns mesh count unloaded.
    /// </summary>
    public static int SweepIdle(float idleSeconds)
    {
        if (_bundleIdleSince.Count == 0)
        {
            return 0;
        }
        float now = Time.realtimeSinceStartup;
        List<string>? due = null;
        foreach (var (bundleKey, idleAt) in _bundleIdleSince)
        {
            // Example: a bundle that went idle at 100s and is swept at 130s with idleSeconds 30
            // gets unloaded.
            if (now - idleAt >= idleSeconds)
            {
                (due ??= new()).Add(bundleKey);
            }
        }
        if (due == null)
        {
            return 0;
        }
        int unloadedMeshes = 0;
        foreach (var key in due)
        {
            _bundleIdleSince.Remove(key);
            unloadedMeshes += UnloadBundle(key);
        }
        return unloadedMeshes;
    }

    private static int UnloadBundle(string bundleKey)
    {
        int count = 0;
        if (_bundleMeshKeys.Remove(bundleKey, out var keys))
        {
            foreach (var meshKey in keys)
            {
                if (_meshes.Remove(meshKey))
                {
                    count++;
                }
            }
        }
        // The bundle is unloaded with true, which destroys its loaded assets, so any mesh still
        // assigned to a renderer becomes invalid.
        AssetBundleLoader.Unload(bundleKey, true);
        return count;
    }

    public static Mesh? LoadFromAssetBundle(string bundlePath, string bundleAssetPath, bool managed = true)
    {
        string bundleKey = NormalizeBundlePath(bundlePath);
        string key = MeshKey(bundleKey, bundleAssetPath);
        if (_meshes.TryGetValue(key, out var mesh))
        {
            return mesh;
        }

        mesh = AssetBundleLoader.LoadAsset<Mesh>(bundlePath, bundleAssetPath);
        if (mesh == null)
        {
            Logger.Warn($"[MeshLibrary] Asset '{bundleAssetPath}' not found in bundle '{bundlePath}'");
            return null;
        }

        // Keep the mesh out of unused-asset unloading. Managed meshes are
        // additionally tracked per bundle so they can be unloaded with it.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        if (managed)
        {
            _meshes[key] = mesh;
            if (!_bundleMeshKeys.TryGetValue(bundleKey, out var keys))
            {
                keys = new();
                _bundleMeshKeys[bundleKey] = keys;
            }
            keys.Add(key);
            // A freshly loaded bundle with no holder starts idle, so a load that is never acquired
            // still gets swept.
            if (!_bundleHolders.ContainsKey(bundleKey))
            {
                _bundleIdleSince[bundleKey] = Time.realtimeSinceStartup;
            }
        }
        return mesh;
    }

    /// <summary>Full eviction of every mesh and bundle.</summary>
    public static void UnloadAll()
    {
        _meshes.Clear();
        _bundleMeshKeys.Clear();
        _bundleHolders.Clear();
        _bundleIdleSince.Clear();
        AssetBundleLoader.UnloadAll(true);
    }

    private static string NormalizeBundlePath(string bundlePath)
    {
        return Path.GetFullPath(bundlePath).ToLowerInvariant();
    }

    /// <summary>Same mesh, different bundle, are distinct entries.</summary>
    private static string MeshKey(string bundleKey, string bundleAssetPath)
    {
        return bundleKey + "|" + bundleAssetPath;
    }

    // Keys are "bundlePath|assetPath" strings
    private static readonly Dictionary<string, Mesh> _meshes = new();

    /// <summary>Managed mesh keys loaded from each bundle, for <see cref="UnloadBundle"/>.</summary>
    private static readonly Dictionary<string, List<string>> _bundleMeshKeys = new();

    /// <summary>Bundle -> holders still needing its meshes.</summary>
    private static readonly Dictionary<string, HashSet<object>> _bundleHolders = new();

    /// <summary>Bundles that went idle; unloaded on a later <see cref="SweepIdle"/>.</summary>
    private static readonly Dictionary<string, float> _bundleIdleSince = new();
}
