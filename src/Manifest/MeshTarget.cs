/*
 * Describes a mesh replacement read from a ".meshtarget.json" manifest: the mesh name it targets
 * and where the replacement lives inside an asset bundle. Initialize resolves the bundle path
 * against the manifest directory and, in eager mode, loads the mesh at once. Acquire and Release
 * then keep per-owner references through MeshLibrary. Only the asset bundle reference type is
 * accepted; an empty path or another type leaves no resolved path, so Acquire returns null.
 */
using Newtonsoft.Json;
using Skins.Config;
using Skins.Meshes;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Skins.Manifest
{
    [JsonObject]
    public class MeshTarget
    {
        [JsonProperty("mesh_name")]
        public string MeshNameToMatch { get; set; } = "";

        [JsonProperty("material_variants")]
        public List<string> MaterialVariantNames { get; set; } = [];

        [JsonProperty("type")]
        public MeshTargetRefType ReferenceType { get; set; }

        [JsonProperty("path")]
        public string ResourcePath { get; set; } = "";

        [JsonProperty("asset_path")]
        public string BundleAssetPath { get; set; } = "";

        [JsonIgnore]
        public bool Initialized { get; private set; }

        [JsonIgnore]
        public const string ManifestExtension = ".meshtarget.json";

        // runtime data

        [JsonIgnore]
        public SkinGroup Group { get; private set; } = null!;

        [JsonIgnore]
        private string? _absPath;

        [JsonIgnore]
        public Mesh? ResolvedMesh { get; private set; }

        public MeshTarget Initialize(string manifestPath, SkinGroup group)
        {
            Group = group;

            if ( string.IsNullOrWhiteSpace( ResourcePath ) )
            {
                Logger.Warn( $"[MeshTarget] Resource path is empty for '{MeshNameToMatch}' in '{Group.Name}', skipping..." );
                return this;
            }

            if ( ReferenceType != MeshTargetRefType.AssetBundle )
            {
                Logger.Error( $"[MeshTarget] Unsupported reference type '{ReferenceType}' for '{MeshNameToMatch}' in '{Group.Name}'" );
                return this;
            }

            var manifestDir = Path.GetDirectoryName(manifestPath);
            // A manifest at "skins/x/a.meshtarget.json" with path "mesh.bundle" resolves to the
            // absolute path of "skins/x/mesh.bundle".
            _absPath = Path.GetFullPath(Path.Combine(manifestDir, ResourcePath));

            if ( ConfigMgr.SkinLoadMode == eSkinLoadMode.Eager )
            {
                // Eager loads the mesh into the library now; it is cached and swept like any other.
                ResolvedMesh = MeshLibrary.LoadFromAssetBundle( _absPath, BundleAssetPath );
                LogLoadResult();
            }

            Initialized = true;
            return this;
        }

        /// <summary>
        /// Returns whatever MeshLibrary hands back for this owner, which may be null. The result is
        /// logged only when no mesh was resolved before the call, so repeated acquires of a loaded
        /// mesh stay quiet.
        /// </summary>
        public Mesh? Acquire(object owner)
        {
            if ( _absPath == null )
            {
                return null;
            }

            var wasResolved = ResolvedMesh != null;

            ResolvedMesh = MeshLibrary.Acquire( _absPath, BundleAssetPath, owner );

            if ( !wasResolved )
            {
                LogLoadResult();
            }

            return ResolvedMesh;
        }

        /// <summary>
        /// Release leaves ResolvedMesh as it is, so the property can still hold the last mesh
        /// returned.
        /// </summary>
        public void Release(object owner)
        {
            if ( _absPath == null )
            {
                return;
            }

            MeshLibrary.Release( _absPath, owner );
        }

        private void LogLoadResult()
        {
            if (ResolvedMesh == null)
            {
                Logger.Error($"[MeshTarget] Failed to load mesh from '{_absPath}' for '{MeshNameToMatch}' in '{Group.Name}'");
                return;
            }

            Logger.Info($"[MeshTarget] Loaded '{ResolvedMesh.name}' for '{MeshNameToMatch}' in '{Group.Name}'");
        }
    }
}
