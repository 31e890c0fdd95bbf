/*
 * Links one item's GameObject to the skin system. Awake resolves the item's gear and pickup
 * components and attaches a ManagedMaterialTarget to each child MeshRenderer's GameObject. It
 * stores those targets by instance ID, passes any resolved offline gear id to them and then
 * registers with SkinManager. Start adds targets for a bullet weapon's magazine drop pool, tagging
 * them with the id already set in Awake. UpdateTargets reapplies the skin on every collected
 * target, and OnDestroy unregisters the group.
 */
using Gear;
using LevelGeneration;
using Skins.Interop;
using Skins.Utils;
using Skins.Utils.Ext;
using UnityEngine;

namespace Skins.Target
{
    [RegisterIl2Cpp]
    public class ManagedGroupTarget : MonoBehaviour
    {
        /// <summary>
        /// Keys are the Unity instance IDs of the ManagedMaterialTarget components, not of the
        /// renderers or GameObjects.
        /// </summary>
        public IReadOnlyDictionary<int, ManagedMaterialTarget> Targets => _targets;
        /// <summary>
        /// Stays 0 when Awake resolves no gear id; pool targets added in Start take whatever value
        /// is here.
        /// </summary>
        public uint OwnerOfflineGearId { get; private set; } = 0;
        public Item? Item { get; private set; }
        public ItemEquippable? ItemEquippable { get; private set; }
        public Weapon? Weapon { get; private set; }
        public BulletWeapon? BulletWeapon { get; private set; }
        public Shotgun? Shotgun { get; private set; }
        public ItemInLevel? ItemInLevel { get; private set; }
        public ArtifactPickup_Core? ArtifactPickup { get; private set; }
        public CarryItemPickup_Core? CarryItemPickupCore { get; private set; }
        public ConsumablePickup_Core? ConsumablePickupCore { get; private set; }
        private readonly Dictionary<int, ManagedMaterialTarget> _targets = new();

        private void Awake()
        {
            Item = GetComponent<Item>();
            // Every later lookup starts from Item, so without it the component removes itself
            // before registering with SkinManager.
            if (Item == null)
            {
                Logger.Error($"[{nameof(ManagedGroupTarget)}] No Item component found on the GameObject '{gameObject.name}'." +
                    $"This is illegal, destroying.");
                Destroy(this);
                return;
            }

            // The weapon lookups form a chain, each called on the component resolved on the line
            // before; the pickup lookups below all start from ItemInLevel.
            ItemEquippable = Item.GetComponentSafe<ItemEquippable>();
            Weapon = ItemEquippable.GetComponentSafe<Weapon>();
            BulletWeapon = Weapon.GetComponentSafe<BulletWeapon>();
            Shotgun = BulletWeapon.GetComponentSafe<Shotgun>();

            ItemInLevel = Item.GetComponentSafe<ItemInLevel>();
            ArtifactPickup = ItemInLevel.GetComponentSafe<ArtifactPickup_Core>();
            CarryItemPickupCore = ItemInLevel.GetComponentSafe<CarryItemPickup_Core>();
            ConsumablePickupCore = ItemInLevel.GetComponentSafe<ConsumablePickup_Core>();

            // Also returns a renderer on this GameObject itself; the default overload skips
            // inactive children, unlike the pool pass in InitializeMagPoolTarget.
            var renderers = GetComponentsInChildren<MeshRenderer>();
            foreach (var renderer in renderers)
            {
                var target = renderer.gameObject.GetComponent<ManagedMaterialTarget>();
                // Reuses a target already present on the renderer's GameObject instead of adding a
                // second one.
                target ??= renderer.gameObject.AddComponent<ManagedMaterialTarget>();
                _targets.Add(target.GetInstanceID(), target);
            }

            // Only equippable items with a gear range can yield an id; for anything else the
            // targets keep id 0.
            if (ItemEquippable != null && ItemEquippable.GearIDRange != null)
            {
                if (GearUtils.TryGetOfflineGearId(ItemEquippable.GearIDRange, out var id))
                {
                    SetAssociatedOfflineGearId(id);
                }
            }

            // Registration comes last, after the targets and the gear id are in place.
            SkinManager.RegisterGroupTarget(this);
        }

        private void Start()
        {
            // Runs after Awake, so OwnerOfflineGearId is already known when the pool targets are
            // tagged.
            InitializeExternalTargets();
        }

        private void OnDestroy()
        {
            SkinManager.UnregisterGroupTarget(this);
        }

        /// <summary>
        /// Each target receives the id and rebuilds its lookup context; the skin itself is not
        /// reapplied here.
        /// </summary>
        private void SetAssociatedOfflineGearId(uint id)
        {
            OwnerOfflineGearId = id;
            foreach (var target in Targets.Values)
            {
                target.SetAssociatedOfflineGearId(id);
            }
        }

        /// <summary>
        /// Each target reverts and reapplies; the bool returned by UpdateMaterial is ignored.
        /// </summary>
        public void UpdateTargets()
        {
            foreach (var target in Targets.Values)
            {
                target.UpdateMaterial();
            }
        }

        private void InitializeExternalTargets()
        {
            InitializeMagPoolRefs();
        }

        private void InitializeMagPoolRefs()
        {
            // Only bullet weapons carry a magazine drop pool.
            if (BulletWeapon == null) return;
            Logger.Debug($"[{nameof(ManagedGroupTarget)}] Initializing MagPool targets for BulletWeapon '{BulletWeapon.name}'");
            var pool = BulletWeapon.m_magDropPool;
            if (pool == null)
            {
                Logger.Warn($"[{nameof(ManagedGroupTarget)}] BulletWeapon '{BulletWeapon.name}' has null MagPool reference, skipping");
                return;
            }
            // The pool's template object and both its free and in-use instances are covered.
            InitializeMagPoolTarget(pool.m_originalObject);
            foreach (var instance in pool.m_freeInstances)
            {
                InitializeMagPoolTarget(instance);
            }
            foreach (var instance in pool.m_usedInstances)
            {
                InitializeMagPoolTarget(instance);
            }
        }

        private void InitializeMagPoolTarget(GameObject ins)
        {
            // The true argument includes inactive objects.
            foreach (var rend in ins.GetComponentsInChildren<MeshRenderer>(true))
            {
                InitializeMagPoolRendererTarget(rend.gameObject);
            }
        }

        private void InitializeMagPoolRendererTarget(GameObject ins)
        {
            if (ins == null) return;
            var target = ins.GetOrAddComponent<ManagedMaterialTarget>();
            // A target already collected, in Awake or from an earlier pool entry, is skipped so
            // Add never meets a duplicate key.
            if (_targets.ContainsKey(target.GetInstanceID())) return;
            _targets.Add(target.GetInstanceID(), target);
            // These targets join after the group's gear id was forwarded in Awake, so they get it
            // directly here.
            target.SetAssociatedOfflineGearId(this.OwnerOfflineGearId);
        }
    }
}
