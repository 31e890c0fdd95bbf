using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Skins.Assets
{
    /// <summary>
    /// Loads each asset bundle once from its file and keeps it, keyed by its full lower-case path,
    /// until it is unloaded.
    /// </summary>
    public static class AssetBundleLoader
    {
        private static readonly Dictionary<string, AssetBundle> Bundles = new();

        /// <summary>
        /// Returns null with a warning when the bundle file or the asset is missing.
        /// </summary>
        public static T? LoadAsset<T>(string bundlePath, string assetPath) where T : UnityEngine.Object
        {
            var key = BundleKey(bundlePath);
            if (!Bundles.TryGetValue(key, out var bundle) || bundle == null)
            {
                bundle = File.Exists(bundlePath) ? AssetBundle.LoadFromFile(bundlePath) : null;
                if (bundle == null)
                {
                    Logger.Warn($"[AssetBundleLoader] Failed to load asset bundle '{bundlePath}'");
                    return null;
                }
                Bundles[key] = bundle;
            }

            var asset = bundle.LoadAsset<T>(assetPath);
            if (asset == null)
                Logger.Warn($"[AssetBundleLoader] Asset '{assetPath}' not found in bundle '{bundlePath}'");
            return asset;
        }

        public static void Unload(string bundlePath, bool unloadAllLoadedObjects)
        {
            if (Bundles.Remove(BundleKey(bundlePath), out var bundle) && bundle != null)
                bundle.Unload(unloadAllLoadedObjects);
        }

        public static void UnloadAll(bool unloadAllLoadedObjects)
        {
            foreach (var bundle in Bundles.Values)
            {
                if (bundle != null)
                    bundle.Unload(unloadAllLoadedObjects);
            }
            Bundles.Clear();
        }

        private static string BundleKey(string bundlePath) => Path.GetFullPath(bundlePath).ToLowerInvariant();
    }
}
