/*
 * Keeps a name-to-shader cache that both static methods share. Preload runs Shader.Find over the
 * fixed name list, stores each shader it finds and logs an error for each miss. Get answers from
 * the cache first, falls back to Shader.Find and caches any hit; a miss is logged and returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static Skins.Config.ConfigMgr;
using static System.Reflection.BindingFlags;
using Object = UnityEngine.Object;

namespace Skins.Textures;

public class ShaderRefs
{
    /// <summary>
    /// Preload resolves these names up front, but Get also accepts names outside this list.
    /// </summary>
    public static readonly string[] ShadersToPreload =
    {
        "Cell/Player/CustomGearShader",
        "Unlit/HolographicSight_3Layers",
        "GTFO/BlendHS",
        "GTFO/MeshDecal",
        "Cell/Player/GearShader",
        "FX/FX_ParticleAdditive",
        "Cell/Player/Display_GearShader",
        "Unlit/HolographicSight_Thermal",
        "Cell/Player/Display_Hologram",
        "GTFO/Standard",
        "GTFO/Glass",
        "GTFO/Glass_DoubleSided",
        "GTFO/RefractiveGlass",
        "GTFO/RefractiveGlass_V2",
        "GTFO/TankGlass",
        "GTFO/Persistence/Clothing",
        "GTFO/FleshBulb",
        "GTFO/CMS_WorldProp"
    };

    public static readonly Dictionary<string, Shader> ShaderReferences = new();

    public static void Preload()
    {
        foreach (var shaderName in ShadersToPreload)
        {
            var shader = Shader.Find(shaderName);
            if (shader == null)
            {
                Logger.Error($"Failed to preload shader '{shaderName}'");
                continue;
            }

            ShaderReferences[shaderName] = shader;
        }
    }

    public static Shader Get(string shaderName)
    {
        if (ShaderReferences.TryGetValue(shaderName, out var shader)) return shader;

        // Misses are not cached, so a missing name repeats this lookup and the error on every
        // call.
        shader = Shader.Find(shaderName);
        if (shader == null)
        {
            Logger.Error($"Failed to load shader '{shaderName}'");
            return null;
        }

        ShaderReferences[shaderName] = shader;
        return shader;
    }
}
