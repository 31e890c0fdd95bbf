/*
 * Holds text that is either one plain string or a map from locale key to string, and reads it from
 * JSON in either form. Resolve picks the plain string, otherwise the current locale's entry,
 * otherwise the map's first value. Writing back to JSON stores only that resolved string, so a map
 * that was read in becomes a single string once saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Skins.Utils;

namespace Skins.Localization;

[JsonConverter(typeof(LocalizedStringConverter))]
public readonly struct LocalizedString
{
    private readonly string? _plain;
    private readonly IReadOnlyDictionary<string, string>? _map; // locale → string

    /// <summary>
    /// A plain string counts as empty only when it has zero length; a map counts as empty when it
    /// is missing or has no entries, which is also the state of a default-constructed value.
    /// </summary>
    public bool IsEmpty => _plain != null ? _plain.Length == 0 : _map == null || _map.Count == 0;
    
    public LocalizedString(string plain)
    {
        _plain = plain;
        _map = null;
    }
    
    public LocalizedString(Dictionary<string, string> map)
    {
        _plain = null;
        _map = map;
    }

    public static implicit operator LocalizedString(string s) => new(s);

    public static LocalizedString FromLanguageMap(Dictionary<global::Localization.Language, string> map)
    {
        var dict = new Dictionary<string, string>(map.Count);
        foreach (var (lang, str) in map)
            dict[LocaleUtils.LocaleKeyFromEnum(lang)] = str;
        return new LocalizedString(dict);
    }

    public string Resolve()
    {
        if (_plain != null)
            return _plain;
        
        if (_map == null || _map.Count == 0)
            return "";
        
        var currentLocale = Loc.CurrentLocale;
        if (_map.TryGetValue(currentLocale, out var value))
            return value;
        
        // When the current locale has no entry, the map's first value in enumeration order is
        // used.
        return _map.Values.First();
    }

    public override string ToString() => Resolve();
}

public class LocalizedStringConverter :JsonConverter<LocalizedString>
{
    public override LocalizedString ReadJson(JsonReader reader, Type objectType, LocalizedString existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        switch (reader.TokenType)
        {
            case JsonToken.String:
                return new LocalizedString((string)reader.Value!);
            
            case JsonToken.StartObject:
                var dict = new Dictionary<string, string>();
                // Collects each property name with its value read as a string; a null value
                // becomes an empty string and a repeated key keeps the last value.
                while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                {
                    if (reader.TokenType != JsonToken.PropertyName) 
                        continue;
                    var key = (string)reader.Value!;
                    var val = reader.ReadAsString() ?? "";
                    dict[key] = val;
                }
                return new LocalizedString(dict);
        }

        // Any other kind of token gives an empty plain string.
        return new LocalizedString("");
    }

    public override void WriteJson(JsonWriter writer, LocalizedString value, JsonSerializer serializer)
    {
        writer.WriteValue(value.Resolve());
    }
}
