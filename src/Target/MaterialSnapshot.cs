/*
 * Captures a material's shader, its enabled keywords and the value of each shader property, sorted
 * by type, and can write them back onto a material later. Capture pins every non-null texture in
 * VanillaRegistry and records its instance ID. Release drops those pins. Restore leaves the pins
 * alone, so a caller that wants the textures kept for a revert should call Release only after it.
 */
using Skins.Assets;
using UnityEngine;
using UnityEngine.Rendering;

namespace Skins.Target;

public class MaterialSnapshot
{
    public Dictionary<string, float> Floats { get; } = new();
    public Dictionary<string, Color> Colors { get; } = new();
    public Dictionary<string, Vector4> Vectors { get; } = new();
    public Dictionary<string, Texture?> Textures { get; } = new();
    public List<string> EnabledKeywords { get; } = new();

    /// <summary>Only set when constructed via <see cref="Capture"/>.</summary>
    public Shader Shader { get; private set; } = null!;

    /// <summary>
    /// Holds one instance ID per non-null texture property. A texture used by two properties is
    /// retained twice and released twice.
    /// </summary>
    private int[] _retainedTextureIds = Array.Empty<int>();

    public static MaterialSnapshot Capture(Material mat)
    {
        var snapshot = new MaterialSnapshot();
        snapshot.Shader = mat.shader;

        foreach (var keyword in mat.GetShaderKeywords())
        {
            if (mat.IsKeywordEnabled(keyword))
            {
                snapshot.EnabledKeywords.Add(keyword);
            }
        }

        var shader = mat.shader;
        // Only Float, Range, Color, Vector and Texture properties are recorded. Properties of any
        // other type are skipped and are not restored.
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            var name = shader.GetPropertyName(i);
            switch (shader.GetPropertyType(i))
            {
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    snapshot.Floats[name] = mat.GetFloat(name);
                    break;
                case ShaderPropertyType.Color:
                    snapshot.Colors[name] = mat.GetColor(name);
                    break;
                case ShaderPropertyType.Vector:
                    snapshot.Vectors[name] = mat.GetVector(name);
                    break;
                case ShaderPropertyType.Texture:
                    snapshot.Textures[name] = mat.GetTexture(name);
                    break;
            }
        }

        // Pin captured textures so they survive VanillaRegistry.Clear — otherwise
        // revert would assign a destroyed texture.
        var retained = new List<int>();
        foreach (var tex in snapshot.Textures.Values)
        {
            if (tex == null)
                continue;
            VanillaRegistry.Retain(tex);
            retained.Add(tex.GetInstanceID());
        }
        snapshot._retainedTextureIds = retained.ToArray();

        return snapshot;
    }

    public void Release()
    {
        foreach (var id in _retainedTextureIds)
        {
            VanillaRegistry.ReleaseById(id);
        }
        // Emptying the array makes a second Release do nothing instead of releasing each pin
        // again.
        _retainedTextureIds = Array.Empty<int>();
    }

    public void Restore(Material mat)
    {
        // Shader is null only for snapshots built with new instead of Capture. In that case the
        // material keeps its current shader.
        if (Shader != null)
        {
            mat.shader = Shader;
        }

        foreach (var (name, val) in Floats)
        {
            mat.SetFloat(name, val);
        }

        foreach (var (name, val) in Colors)
        {
            mat.SetColor(name, val);
        }

        foreach (var (name, val) in Vectors)
        {
            mat.SetVector(name, val);
        }

        foreach (var (name, val) in Textures)
        {
            mat.SetTexture(name, val);
        }

        // Every keyword is turned off first, so keywords enabled after the capture do not survive.
        // Then only the captured keywords are turned back on.
        foreach (var keyword in mat.shaderKeywords)
        {
            mat.DisableKeyword(keyword);
        }

        foreach (var keyword in EnabledKeywords)
        {
            mat.EnableKeyword(keyword);
        }
    }

    public Dictionary<string, string?> GetTextureNames()
    {
        var names = new Dictionary<string, string?>();
        foreach (var (key, val) in Textures)
        {
            // A null texture maps to a null name rather than being left out.
            names[key] = val?.name;
        }
        return names;
    }
}
