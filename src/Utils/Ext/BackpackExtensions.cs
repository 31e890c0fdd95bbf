/*
 * Builds the TargetContext for a backpack slot, setting OfflineGearId only for the four gear slots
 * when an item is present and its gear id resolves.
 */
using Player;
using Skins.Target;

namespace Skins.Utils.Ext;

public static class BackpackExtensions
{
    public static TargetContext GetContextForSlot(this PlayerBackpack bkpk, InventorySlot slot)
    {
        TargetContext ctx = new();
        
        // Any other slot, an empty slot or an unresolved id leaves OfflineGearId null, which skin
        // selection rejects.
        if (slot is InventorySlot.GearStandard or InventorySlot.GearSpecial or InventorySlot.GearClass or InventorySlot.GearMelee)
        {
            if (bkpk.TryGetBackpackItem(slot, out BackpackItem bkpkItem) &&
                GearUtils.TryGetOfflineGearId(bkpkItem, out uint gearId))
            {
                ctx.OfflineGearId = gearId;
            }
        }

        return ctx;
    }
}
