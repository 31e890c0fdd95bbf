using System.Text.RegularExpressions;
using Gear;
using HarmonyLib;
using Skins.Config;
using Skins.Data;
using Skins.Target;
using Skins.Utils;
using TMPro;
using UnityEngine;

namespace Skins.Patches;

[HarmonyPatch]
public class GearPatches
{
    /// <summary>
    /// Runs after the gear root is fully cloned/instantiated. Hooked on
    /// <c>OnAllPartsSpawned</c> (not <c>OnPartSpawned</c>) because that callback fires
    /// once per part — doing the work from there would repeat it per part and blow up
    /// cost on gear with many parts. Doing it once gear-wide is both cheaper and safe
    /// (every mesh is in place by then).
    /// </summary>
    [HarmonyPatch(typeof(GearPartHolder), nameof(GearPartHolder.OnAllPartsSpawned))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix__GearPartHolder_OnAllPartsSpawned(GearPartHolder __instance)
    {
        if (__instance.GearIDRange == null)
        {
            return;
        }
        var cleanedName = __instance.name.Replace("GearPartHolder_", "");

        if (__instance.GearIDRange.PlayfabItemInstanceId == null)
        {
            Logger.Warn("Failed to extract gear ID for '" + cleanedName + "', PlayfabItemInstanceId is null");
            return;
        }

        var gearId = GearUtils.ExtractOfflineGearId(__instance.GearIDRange.PlayfabItemInstanceId);
        if (gearId == null)
        {
            Logger.Warn($"Failed to extract gear ID for '{cleanedName}', PlayfabItemInstanceId '{__instance.GearIDRange.PlayfabItemInstanceId}'");
            return;
        }

        string dump = $"[Gear] '{cleanedName}' #{gearId}\n";

        if (GearUtils.TryGetShellType(__instance.GearIDRange, out var shellType))
        {
            // The pool is set up before the Item lookup, so gear without a findable Item still
            // gets skinned casings.
            ShellSkinning.SetupPoolForGear(gearId.Value, shellType);

            if (GearUtils.TryGetShellTypePrefab(shellType, out var shellPrefab))
            {
                // Record prefab of shells.
                foreach (var meshRenderer in shellPrefab.GetComponentsInChildren<MeshRenderer>())
                {
                    DumpUtils.RecordMatAndMesh(meshRenderer, cleanedName, gearId);
                }
            }
        }

        // GearPartHolder sibling pattern: `[GearPartHolder_<X>]/[<X>]`.
        // See usage in AssetLibrary
        var gearItem = __instance.GetComponentInChildren<Item>() ;
        if (gearItem == null)
        {
            // Depending on the hierarchy, the Item may be a child or an ancestor of the holder, so
            // both directions are searched.
            gearItem = __instance.GetComponentInParent<Item>();
        }
        if (gearItem == null)
        {
            Logger.Warn($"OnAllPartsSpawned: Cannot find Item in direct hierarchy (gearId={gearId}, name='{cleanedName}'), skipping.");
            return;
        }
        gearItem.gameObject.AddComponent<ManagedGroupTarget>();

        foreach (MeshRenderer meshRenderer in gearItem.GetComponentsInChildren<MeshRenderer>())
        {
            if (Config.ConfigMgr.DumpGearTree)
            {
                // --- Group
                dump += $"    [Group] '{meshRenderer.gameObject.name}'\n";

                // --- Mesh Renderer
                var meshFilter = meshRenderer.GetComponent<MeshFilter>();

                // Text renderers are left out of the dump, as they are of the record.
                if (meshRenderer.gameObject.GetComponent<TMP_Text>() != null)
                {
                    continue; // Font
                }
                dump += $"        [MeshRenderer] '{meshRenderer.name}' ({meshRenderer.GetInstanceID()})\n" +
                        $"            [Material] '{NameUtils.GetCleanName(meshRenderer.sharedMaterial.name)}' ({meshRenderer.sharedMaterial.GetInstanceID()})\n" +
                        $"            [Shader] '{meshRenderer.sharedMaterial.shader.name}' ({meshRenderer.sharedMaterial.shader.GetInstanceID()})\n";
                foreach (var texName in meshRenderer.sharedMaterial.GetTexturePropertyNames())
                {
                    var tex = meshRenderer.sharedMaterial.GetTexture(texName);
                    dump += $"            [Texture] {texName}: {(tex == null ? "null" : $"'{tex.name}' ({tex.GetInstanceID()})")}\n";
                }

                // --- Mesh Filter
                dump += $"        [MeshFilter] '{meshFilter.name}' ({meshFilter.GetInstanceID()})\n" +
                        $"            [Mesh] '{meshFilter.sharedMesh.name}' ({meshFilter.sharedMesh.GetInstanceID()})\n";
            }

            // --- Materials/Meshes record
            DumpUtils.RecordMatAndMesh(meshRenderer, cleanedName, gearId);
        }

        // -- Dump
        if (Config.ConfigMgr.DumpGearTree)
        {
            // The dump is keyed by gear ID, so each gear is written once.
            LogDumper.DumpUnique("GearTree", (int)gearId!, dump);
        }
    }
}
