/*
 * Swaps the material properties and mesh of one MeshRenderer according to SkinManager's skin
 * groups, and can put the originals back. Start captures the original material state and texture
 * names, builds the lookup context and applies the first skin. UpdateMaterial always reverts
 * first. It then picks a group from an override guid, from the user config's offline gear mapping,
 * or from any group that matches the context. Mesh and material targets are acquired with this
 * object as owner and released on revert, on a prefetch refresh and on destroy. In Compatible load
 * mode, every matching group's targets are acquired up front and kept until the next update.
 */
using System.Collections.Concurrent;
using Skins.Config;
using Skins.Data;
using Skins.Interop;
using Skins.Manifest;
using Skins.Textures;
using Skins.Utils;
using Skins.Utils.Ext;
using TMPro;
using UnityEngine;

namespace Skins.Target
{
    [RegisterIl2Cpp]
    public class ManagedMaterialTarget : MonoBehaviour
    {
        public MeshRenderer? MeshRenderer => _meshRenderer;
        public MeshFilter? MeshFilter => _meshFilter;
        public Material? Material => _material;
        /// <summary>
        /// Only usable after Start has captured the snapshot; before that the field is null.
        /// </summary>
        public Shader? OriginalShader => _originalMatSnapshot.Shader;
        public string? OriginalShaderName => OriginalShader?.name;
        public bool HasMeshFilter { get; private set; }
        public uint OwnerOfflineGearId { get; private set; } = 0;
        /// <summary>
        /// Left null for renderers without a MeshFilter; it is only read behind HasMeshFilter
        /// checks.
        /// </summary>
        public string CleanMeshName { get; private set; } = null!;
        public string CleanMaterialName { get; private set; } = "";
        public TargetContext Context { get; private set; } = new();
        private MeshRenderer? _meshRenderer;
        private Material? _material;
        private MeshFilter? _meshFilter;
        private Mesh? _originalMesh;
        private readonly List<MaterialTarget> _prefetchedMaterialTargets = new();
        private readonly List<MeshTarget> _prefetchedMeshTargets = new();
        private MaterialTarget? _heldMaterialTarget;
        private MeshTarget? _heldMeshTarget;
        /// <summary>
        /// True while neither material nor mesh differs from the original, letting Revert return at
        /// once.
        /// </summary>
        private bool _clean = true;
        private MaterialSnapshot _originalMatSnapshot = null!;
        private Dictionary<string, string> _originalTextureNames = new();

        /// <summary>
        /// Reading Renderer.material makes Unity create a per-renderer copy of the shared material;
        /// caching it means the copy is made once and can be destroyed in OnDestroy.
        /// </summary>
        private Material MaterialInstance => _material ??= _meshRenderer!.material;

        private void Awake()
        {
            // Runs before Start resolves the renderer, so SkinManager can see this target while
            // its renderer fields are still unset.
            SkinManager.RegisterMatTarget(this);
            Logger.Debug($"[{nameof(ManagedMaterialTarget)}] AWAKE: '{gameObject.name}' ({gameObject.GetInstanceID()})");
        }

        private void OnDestroy()
        {
            SkinManager.UnregisterMatTarget(this);
            SkinManager.ReleaseOwner(this);
            _heldMaterialTarget = null;
            _heldMeshTarget = null;
            _prefetchedMaterialTargets.Clear();
            _prefetchedMeshTargets.Clear();
            _originalMatSnapshot?.Release();
            // Only the instance copy made through MaterialInstance is destroyed; the shared
            // material the renderer started with is left alone.
            if (_material != null) Destroy(_material);
            Logger.Debug($"[{nameof(ManagedMaterialTarget)}] DESTROY: '{gameObject.name}' ({gameObject.GetInstanceID()})");
        }

        private void Start()
        {
            var text = GetComponent<TMP_Text>();
            if (text != null)
            {
                Logger.Error($"[{nameof(ManagedMaterialTarget)}] cannot be attached to a GameObject with a TMP_Text component.");
                Destroy(this);
                return;
            }
            _meshRenderer = GetComponent<MeshRenderer>();
            _meshFilter = GetComponent<MeshFilter>();
            // Only the renderer is required; without a MeshFilter the target still works, but mesh
            // swaps are skipped.
            if (_meshRenderer == null)
            {
                Logger.Error($"[{nameof(ManagedMaterialTarget)}] cannot attach to target without MeshRenderer and MeshFilter components.");
                Destroy(this);
                return;
            }
            if (_meshFilter != null) HasMeshFilter = true;

            // The shared material is read so that capturing names and state does not create an
            // instance copy.
            var originalMaterial = _meshRenderer.sharedMaterial;
            _originalMesh = _meshFilter?.sharedMesh;

            CleanMaterialName = NameUtils.GetCleanName(originalMaterial.name);
            CleanMeshName = HasMeshFilter ? NameUtils.GetCleanName(_meshFilter!.sharedMesh!.name) : null!;

            // Base/original capture: used only while swapped.
            _originalMatSnapshot = MaterialSnapshot.Capture(originalMaterial);
            // These names are matched against material targets in both UpdateMaterial and
            // PrefetchCompatible.
            _originalTextureNames = _originalMatSnapshot.GetTextureNames();

            // Needed by UpdateMaterial(); without it the lookup would run against an empty context.
            UpdateContext();

            UpdateMaterial();
        }

        /// <summary>
        /// Returns true only when a material target was applied. For example, a group with a
        /// matching mesh but no matching material swaps the mesh yet returns false. matchAny lets a
        /// missing config or a missing config entry fall back to any group that matches Context.
        /// </summary>
        public bool UpdateMaterial(bool overrideGroup = false, string overrideGroupGuid = "", bool matchAny = false)
        {
            string? guid = null;
            // Each call starts from the original state, so earlier holds are released before new
            // ones are acquired.
            Revert();

            if (ConfigMgr.SkinLoadMode == eSkinLoadMode.Compatible)
            {
                PrefetchCompatible();
            }
            else
            {
                // Outside Compatible mode, holds left from an earlier Compatible-mode update are
                // dropped.
                ReleasePrefetched();
            }

            bool isExactMatch = false;
            if (overrideGroup)
            {
                // Caller supplied the exact group guid; skip the config lookup.
                guid = overrideGroupGuid;
            }
            else if (PersistentConfig<UserConfig>.Instance == null)
            {
                // Not overriding and config not yet initialized, bail.
                if (!matchAny) return false;
            }
            else
            {
                // On a miss guid comes back null, so with matchAny the any-group branch below is
                // taken.
                isExactMatch = PersistentConfig<UserConfig>.Instance!.CurrentSkinConfig.OfflineGear.TryGetValue(OwnerOfflineGearId, out guid);
                if (!isExactMatch && !matchAny)
                {
                    // No exact match, and weren't matching any available skin without an exact match, bail
                    return false;
                }
            }

            // Look up the group. Without a guid, any group matching the context is used.
            SkinGroup? skinGroup;
            // A null guid here comes from matchAny with no config entry, or with no config at all.
            if (guid == null)
            {
                skinGroup = SkinManager.GetAnyMatchingGroup(Context);
                if (skinGroup == null)
                {
                    Logger.Warn($"[{nameof(ManagedMaterialTarget)}] failed to find any matching skin group for target with context: {Context}");
                    return false;
                }
            }
            else if (!SkinManager.TryGetGroup(guid, out skinGroup!))
            {
                Logger.Error($"[{nameof(ManagedMaterialTarget)}] failed to find skin group with guid '{guid}'");
                // Only a guid read from the config is rewritten; a failing override guid leaves
                // the config untouched.
                if (isExactMatch)
                {
                    PersistentConfig<UserConfig>.Instance!.CurrentSkinConfig.OfflineGear[OwnerOfflineGearId] = SkinGroup.VanillaGroupGuid;
                    Logger.Warn($"[{nameof(ManagedMaterialTarget)}] Reverted to vanilla skin group for OfflineGearID={OwnerOfflineGearId}");
                }
                return false;
            }

            // The mesh swap is tried before the material match and does not depend on it.
            if (HasMeshFilter && skinGroup.TryGetMeshTarget(CleanMeshName, CleanMaterialName, out var meshTarget))
            {
                var newMesh = meshTarget.Acquire(this);
                if (newMesh != null)
                {
                    _meshFilter!.sharedMesh = newMesh;
                    _heldMeshTarget = meshTarget;
                    _clean = false;
                }
            }

            // Match on material name and the texture names of the original material.
            if (!skinGroup.TryGetMaterialTarget(CleanMaterialName, _originalTextureNames, out var matTarget))
            {
                Logger.Debug($"[{nameof(ManagedMaterialTarget)}] skin group '{skinGroup.Name}' does not have a matching material target for " +
                    $"material '{CleanMaterialName}' with the required textures. This might be intentional.");
                return false;
            }

            // The first access here creates the instance copy, so a target whose group has no
            // matching material never gets one.
            var material = MaterialInstance;

            // Never assign a null shader.
            if (matTarget.Shader != null && matTarget.Shader != material.shader.name)
            {
                var replacement = ShaderRefs.Get(matTarget.Shader);
                if (replacement == null)
                {
                    Logger.Warn($"[{nameof(ManagedMaterialTarget)}] failed to load shader '{matTarget.Shader}' for material target " +
                        $"'{matTarget.MaterialNameToMatch}' in skin group '{skinGroup.Name}'. Shader will not be substituted.");
                }
                else
                {
                    material.shader = replacement;
                }
            }

            // Marking the target dirty and holding matTarget lets the next Revert restore the
            // snapshot and release these properties.
            _clean = false;
            _heldMaterialTarget = matTarget;
            foreach (var (propName, property) in matTarget.Properties)
            {
                // Null property entries are skipped; each property receives this target as its
                // owner.
                property?.Apply(material, propName, this);
            }

            if (ConfigMgr.Debug)
            {
                Logger.Debug($"[{nameof(ManagedMaterialTarget)}] ({gameObject.name}) updated material '{CleanMaterialName}' " +
                    $"({material.GetInstanceID()}) with skin group '{skinGroup.Name}'");
            }

            return true;
        }

        /// <summary>
        /// Reverts material and mesh back to the original.
        /// </summary>
        public void Revert()
        {
            if (_clean) return;
            ReleaseHeld();
            if (_material != null)
            {
                // A null _material means no copy was ever made, so the renderer still uses its
                // untouched shared material.
                _originalMatSnapshot.Restore(_material);
            }
            if (HasMeshFilter)
            {
                // Puts back the mesh captured in Start.
                _meshFilter!.sharedMesh = _originalMesh;
            }
            _clean = true;
        }

        private void ReleasePrefetched()
        {
            if (_prefetchedMaterialTargets.Count == 0 && _prefetchedMeshTargets.Count == 0) return;
            foreach (var mt in _prefetchedMaterialTargets)
            {
                foreach (var prop in mt.Properties.Values)
                {
                    prop?.Release(this);
                }
            }
            foreach (var mesh in _prefetchedMeshTargets)
            {
                mesh.Release(this);
            }
            _prefetchedMaterialTargets.Clear();
            _prefetchedMeshTargets.Clear();
        }

        private void ReleaseHeld()
        {
            if (_heldMaterialTarget != null)
            {
                foreach (var prop in _heldMaterialTarget.Properties.Values)
                {
                    prop?.Release(this);
                }
                _heldMaterialTarget = null;
            }
            if (_heldMeshTarget != null)
            {
                _heldMeshTarget.Release(this);
                _heldMeshTarget = null;
            }
        }

        private void PrefetchCompatible()
        {
            // Holds from the previous round are released first, so they are never kept twice.
            ReleasePrefetched();
            foreach (var skinGroup in SkinManager.GetAllMatchingGroups(Context))
            {
                if (skinGroup.TryGetMaterialTarget(CleanMaterialName, _originalTextureNames, out var matTarget))
                {
                    foreach (var prop in matTarget.Properties.Values)
                    {
                        // Properties are acquired for every matching group, although
                        // UpdateMaterial applies only one of them.
                        prop?.Acquire(this);
                    }
                    _prefetchedMaterialTargets.Add(matTarget);
                }

                if (HasMeshFilter && skinGroup.TryGetMeshTarget(CleanMeshName, CleanMaterialName, out var meshTarget))
                {
                    // The returned mesh is not used here; only the hold is recorded for a later
                    // release.
                    meshTarget.Acquire(this);
                    _prefetchedMeshTargets.Add(meshTarget);
                }
            }
        }

        internal void SetAssociatedOfflineGearId(uint? id)
        {
            // A null id maps to 0, the same value as an unassigned owner.
            OwnerOfflineGearId = id ?? 0;
            // The skin is not reapplied here; Start or a later UpdateMaterial picks up the new
            // context.
            UpdateContext();
        }

        private void UpdateContext()
        {
            Context = new TargetContext()
            {
                OfflineGearId = OwnerOfflineGearId
            };
        }
    }
}
