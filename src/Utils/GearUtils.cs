/*
 * Reads gear identity from game objects. ExtractOfflineGearId pulls the number out of an
 * "OfflineGear_ID_<digits>" instance ID. The item overloads check for a GearIDRange and pass it to
 * the range overload, which calls ExtractOfflineGearId. The shell helpers first map a range's
 * shell-casing component to a ShellTypes value through its data block, then map that type to a
 * casing prefab on the current WeaponShellManager.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using GameData;
using ItemSync;
using Player;

namespace Skins.Utils
{
    public static class GearUtils
    {
        /// <summary>
        /// The pattern is anchored at both ends, so "OfflineGear_ID_42" yields 42, while
        /// "OfflineGear_ID_42x" or any prefix fails.
        /// </summary>
        const string GearIdPattern = @"^OfflineGear_ID_(\d+)$";

        static readonly Regex GearIdRe = new(GearIdPattern, RegexOptions.Compiled);

        /// <summary>
        /// If <paramref name="gearPartId"/> is in the offline gear format, return its numeric ID.
        /// </summary>
        public static uint? ExtractOfflineGearId(string? gearPartId)
        {
            if (gearPartId is null)
                return null;

            var match = GearIdRe.Match(gearPartId);
            if (!match.Success)
                return null;

            // Digits that overflow uint, such as "OfflineGear_ID_99999999999", give null instead
            // of throwing.
            return uint.TryParse(match.Groups[1].Value, out var n) ? n : null;
        }

        /// <summary>
        /// Convenience overload for when you start with a <see cref="BackpackItem"/>.
        /// </summary>
        public static bool TryGetOfflineGearId(BackpackItem item, out uint gearId)
        {
            // An item without a range reports false with gearId set to 0.
            if (item.GearIDRange != null)
                return TryGetOfflineGearId(item.GearIDRange, out gearId);
            gearId = 0;
            return false;
        }

        public static bool TryGetOfflineGearId(ItemEquippable item, out uint gearId)
        {
            if (item.GearIDRange != null)
                return TryGetOfflineGearId(item.GearIDRange, out gearId);
            gearId = 0;
            return false;
        }

        /// <summary>
        /// This expects a non-null range; both item overloads check before calling it.
        /// </summary>
        public static bool TryGetOfflineGearId(Gear.GearIDRange idRange, out uint gearId)
        {
            var id = ExtractOfflineGearId(idRange.PlayfabItemInstanceId);
            if (id.HasValue)
            {
                gearId = id.Value;
                return true;
            }
            gearId = 0;
            return false;
        }

        public static bool TryGetShellType(Gear.GearIDRange idRange, out ShellTypes type)
        {
            // The out value is set to default first, so every false return leaves it assigned.
            type = default;

            if (idRange == null)
                return false;

            uint typeId = idRange.GetCompID(Gear.eGearComponent.WeaponShellCasing);
            // HasBlock is checked first so that GetBlock is called only for a casing ID that has a
            // data block.
            if (WeaponShellCasingDataBlock.HasBlock(typeId))
            {
                var block = WeaponShellCasingDataBlock.GetBlock(typeId);
                type = block.ShellCasingType;
                return true;
            }

            return false;
        }

        public static bool TryGetShellTypePrefab(ShellTypes type, [NotNullWhen(true)] out UnityEngine.GameObject? prefab)
        {
            var manager = WeaponShellManager.Current;

            // Only four casing types have a prefab; any other type gives null and a false result.
            prefab = type switch
            {
                ShellTypes.ShellType_9mm => manager.m_shell_9mm_prefab,
                ShellTypes.ShellType_45_ACP => manager.m_shell_45_ACP_prefab,
                ShellTypes.ShellType_338 => manager.m_shell_338_prefab,
                ShellTypes.ShellType_12_Gauge => manager.m_shell_12_Gauge_prefab,
                _ => null
            };

            return prefab != null;
        }
    }
}
