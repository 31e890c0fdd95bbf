/*
 * Converts TextureOptions to and from JSON for Newtonsoft.Json. WriteJson writes a preset name
 * when the value equals one of the four presets, and an object with linear and mipmaps otherwise.
 * ReadJson accepts either form and throws JsonException for an unknown preset name.
 */
using Newtonsoft.Json;

namespace Skins.Textures
{
    /// <summary>
    /// Custom converter for <see cref="TextureOptions"/> that allows the curated preset
    /// combinations to be specified by name, e.g. <c>"TexOptions": "DataNoMips"</c>,
    /// while still accepting the explanatory object form
    /// <c>{ "linear": true, "mipmaps": false }</c> for custom options.
    /// </summary>
    public class TextureOptionsConverter : JsonConverter<TextureOptions>
    {
        public override void WriteJson(JsonWriter writer, TextureOptions value, JsonSerializer serializer)
        {
            string? preset = null;
            // Comparison is by value, so options read from the object form are written back as a
            // name whenever they equal a preset.
            if (value.Equals(TextureOptions.Albedo)) preset = nameof(TextureOptions.Albedo);
            else if (value.Equals(TextureOptions.Data)) preset = nameof(TextureOptions.Data);
            else if (value.Equals(TextureOptions.AlbedoNoMips)) preset = nameof(TextureOptions.AlbedoNoMips);
            else if (value.Equals(TextureOptions.DataNoMips)) preset = nameof(TextureOptions.DataNoMips);

            if (preset != null)
            {
                writer.WriteValue(preset);
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName("linear");
            writer.WriteValue(value.Linear);
            writer.WritePropertyName("mipmaps");
            writer.WriteValue(value.Mipmaps);
            writer.WriteEndObject();
        }

        public override TextureOptions ReadJson(JsonReader reader, Type objectType, TextureOptions existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Names are matched case-sensitively, so "albedo" in lowercase throws.
            if (reader.TokenType == JsonToken.String)
            {
                string name = (string)reader.Value!;
                return name switch
                {
                    nameof(TextureOptions.Albedo) => TextureOptions.Albedo,
                    nameof(TextureOptions.Data) => TextureOptions.Data,
                    nameof(TextureOptions.AlbedoNoMips) => TextureOptions.AlbedoNoMips,
                    nameof(TextureOptions.DataNoMips) => TextureOptions.DataNoMips,
                    _ => throw new JsonException($"Unknown TextureOptions preset: {name}")
                };
            }

            // Defaults for absent properties: an empty object {} reads as linear false, mipmaps
            // true.
            bool linear = false;
            bool mipmaps = true;

            // The loop ends at the object's EndObject; tokens that are not property names, such as
            // values of unknown properties, are skipped.
            while (reader.Read() && reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType != JsonToken.PropertyName)
                {
                    continue;
                }

                string propertyName = (string)reader.Value!;
                switch (propertyName)
                {
                    case "linear":
                        // ReadAsBoolean advances onto the value, and a JSON null falls back to the
                        // same default as a missing property.
                        linear = reader.ReadAsBoolean() ?? false;
                        break;
                    case "mipmaps":
                        mipmaps = reader.ReadAsBoolean() ?? true;
                        break;
                }
            }

            return new TextureOptions(linear, mipmaps);
        }
    }
}
