/*
 * Records what a mesh renderer shows on a piece of gear. The shared material's shader and texture
 * names go to GearDump. The mesh name, paired with the material's cleaned name, goes to MeshDump.
 * Both are tagged with the gear name, the gear id (0 when absent) and the current rundown.
 */
using Skins.Utils;
using Il2CppInterop.Runtime;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace Skins.Data;

public class DumpUtils
{
    public static void RecordMatAndMesh(MeshRenderer renderer, string gearName, uint? gearId)
    {
        // Renderers that also carry a text component are skipped before anything is recorded.
        if (renderer.gameObject.GetComponent<TMP_Text>() != null)
            return; // We don't bother with these

        var textureVariant = new Dictionary<string, string?>();

        foreach (var prop in renderer.sharedMaterial.GetTexturePropertyNames())
        {
            var tex = renderer.sharedMaterial.GetTexture(prop);
            textureVariant[prop] = tex?.name;
        }

        var matCleanName = renderer.sharedMaterial.name.GetCleanName();
        GearDump.RecordMaterial(matCleanName, renderer.sharedMaterial.shader.name, textureVariant, gearName, gearId ?? 0, ModData.RundownName);
        
        var meshFilter = renderer.GetComponent<MeshFilter>();
        if (meshFilter != null && meshFilter.sharedMesh != null)
            MeshDump.RecordMesh(meshFilter.sharedMesh.name.GetCleanName(), matCleanName, gearName, gearId ?? 0, ModData.RundownName);
    }
}
