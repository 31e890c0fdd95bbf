/*
 * Exports a JSON snapshot of what the plugin supports to internal_data.json in the data folder. It
 * covers registered texture macros with their parameters, the names of two enums, locale keys with
 * display names, four fixed texture option presets, the dump file names and per-shader property
 * lists. Write gathers all of it into one InternalData object at call time, serializes it indented
 * and overwrites any earlier file. The descriptor classes are plain JSON shapes with fixed
 * lowercase keys, so renaming a C# property leaves the output unchanged, while changing a
 * JsonProperty string changes it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Skins.Manifest;
using Skins.Textures;
using Skins.Utils;

namespace Skins.Data;

public class InternalData
{
    public const string FileName = "internal_data.json";

    [JsonProperty("version")]
    public string Version { get; set; } = Plugin.VERSION;

    /// <summary>
    /// Stamped when the object is constructed, in the round-trip ISO 8601 form produced by the "o"
    /// format.
    /// </summary>
    [JsonProperty("generatedAt")]
    public string GeneratedAt { get; set; } = System.DateTime.UtcNow.ToString("o");

    [JsonProperty("textureMacros")]
    public List<TextureMacroDescriptor> TextureMacros { get; set; } = new();

    [JsonProperty("filterTypes")]
    public List<string> FilterTypes { get; set; } = new();

    [JsonProperty("meshTargetRefTypes")]
    public List<string> MeshTargetRefTypes { get; set; } = new();

    [JsonProperty("locales")]
    public List<LocaleDescriptor> Locales { get; set; } = new();

    /// <summary>
    /// Write fills this with a collection initializer that has no new. That adds its four presets
    /// to the empty list created here rather than replacing the list.
    /// </summary>
    [JsonProperty("textureOptionPresets")]
    public List<TextureOptionsPresetDescriptor> TextureOptionPresets { get; set; } = new();

    [JsonProperty("gearDumpFile")]
    public string GearDumpFile { get; set; } = GearDump.FileName;

    [JsonProperty("meshDumpFile")]
    public string MeshDumpFile { get; set; } = MeshDump.FileName;

    [JsonProperty("shaderProperties")]
    public Dictionary<string, List<ShaderPropertyDescriptor>> ShaderProperties { get; set; } = new();

    public static void Write()
    {
        // Macro parameter types are exported as their ToString text and enum lists as member
        // names, so renaming a member changes the exported strings.
        var data = new InternalData
        {
            TextureMacros = TextureMacro.Registry.Select(m => new TextureMacroDescriptor
            {
                Name = m.Name,
                Signature = m.Signature,
                Description = m.Description,
                Params = m.Parameters.Select(p => new MacroParamDescriptor
                {
                    Name = p.Name,
                    Type = p.Type.ToString()
                }).ToList()
            }).ToList(),

            FilterTypes = System.Enum.GetNames(typeof(SkinGroupFilterType)).ToList(),

            MeshTargetRefTypes = System.Enum.GetNames(typeof(MeshTargetRefType)).ToList(),

            Locales = LocaleUtils.LocaleKeyToDisplayName
                .Select(kv => new LocaleDescriptor { Key = kv.Key, DisplayName = kv.Value })
                .ToList(),

            TextureOptionPresets =
            {
                new TextureOptionsPresetDescriptor { Name = "Albedo", Linear = false, Mipmaps = true },
                new TextureOptionsPresetDescriptor { Name = "Data", Linear = true, Mipmaps = true },
                new TextureOptionsPresetDescriptor { Name = "AlbedoNoMips", Linear = false, Mipmaps = false },
                new TextureOptionsPresetDescriptor { Name = "DataNoMips", Linear = true, Mipmaps = false }
            },

            GearDumpFile = GearDump.FileName,
            MeshDumpFile = MeshDump.FileName,
            ShaderProperties = MakeShaderProperties()
        };

        var path = Path.Combine(ModData.DataFolder, FileName);
        // A write failure is logged and swallowed, so callers see no exception.
        try
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
            Logger.Info($"[InternalData] Written to '{path}'");
        }
        catch (System.Exception ex)
        {
            Logger.Error($"[InternalData] Failed to write: {ex.Message}");
        }
    }

    /// <summary>
    /// Keeps only the properties the exported format can name. 2D textures become Texture2D, Float
    /// and Range both become Float, and Color and Vector keep their names. Everything else is
    /// dropped. For example, a shader with a 2D texture, a cube texture and a Range property yields
    /// [Texture2D, Float]. A shader left with no properties gets no key at all.
    /// </summary>
    private static Dictionary<string, List<ShaderPropertyDescriptor>> MakeShaderProperties()
    {
        var result = new Dictionary<string, List<ShaderPropertyDescriptor>>();
        foreach (var (key, shader) in ShaderRefs.ShaderReferences)
        {
            var props = new List<ShaderPropertyDescriptor>();
            // Indices run from 0 to GetPropertyCount minus one, matching Unity's index-based
            // shader property API.
            var count = shader.GetPropertyCount();
            for (var i = 0; i < count; i++)
            {
                var type = shader.GetPropertyType(i);
                var typeStr = type switch
                {
                    UnityEngine.Rendering.ShaderPropertyType.Texture => shader.GetPropertyTextureDimension(i) == UnityEngine.Rendering.TextureDimension.Tex2D ? "Texture2D" : null,
                    UnityEngine.Rendering.ShaderPropertyType.Float => "Float",
                    UnityEngine.Rendering.ShaderPropertyType.Range => "Float",
                    UnityEngine.Rendering.ShaderPropertyType.Color => "Color",
                    UnityEngine.Rendering.ShaderPropertyType.Vector => "Vector",
                    _ => null
                };
                if (typeStr == null)
                    continue;

                props.Add(new ShaderPropertyDescriptor
                {
                    Name = shader.GetPropertyName(i),
                    Type = typeStr
                });
            }

            if (props.Count > 0)
                result[key] = props;
        }

        return result;
    }
}

/// <summary>
/// Pairs a locale key with its display name, both taken from LocaleUtils.LocaleKeyToDisplayName.
/// </summary>
public class LocaleDescriptor
{
    [JsonProperty("key")]
    public string Key { get; set; } = "";

    [JsonProperty("displayName")]
    public string DisplayName { get; set; } = "";
}

public class TextureMacroDescriptor
{
    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("signature")]
    public string Signature { get; set; } = "";

    [JsonProperty("description")]
    public string Description { get; set; } = "";

    [JsonProperty("params")]
    public List<MacroParamDescriptor> Params { get; set; } = new();
}

public class MacroParamDescriptor
{
    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("type")]
    public string Type { get; set; } = "";
}

/// <summary>
/// Linear and Mipmaps are exported exactly as given; the four named combinations are built in
/// Write.
/// </summary>
public class TextureOptionsPresetDescriptor
{
    [JsonProperty("name")]
    public string Name { get; set; } = "";
    [JsonProperty("linear")]
    public bool Linear { get; set; }
    [JsonProperty("mipmaps")]
    public bool Mipmaps { get; set; }
}

public class ShaderPropertyDescriptor
{
    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("type")]
    public string Type { get; set; } = "";
}
