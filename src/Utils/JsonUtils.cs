/*
 * Newtonsoft JSON reading with one shared settings object whose resolver supplies
 * MaterialPropertyConverter for IMaterialProperty. DeserializeFromFile logs a warning and returns
 * default when the file is missing; malformed JSON is not caught here.
 */
using Skins.Interop;
using Skins.Manifest;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Skins.Utils
{
    public static class JsonUtils
    {
        public static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new SkinsContractResolver()
        };

        public static T? Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        public static T? DeserializeFromFile<T>(string path)
        {
            if (!File.Exists(path))
            {
                Logger.Warn($"[JsonUtils] File not found: '{path}'");
                return default;
            }

            return Deserialize<T>(File.ReadAllText(path));
        }
    }

    public class SkinsContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        protected override JsonConverter? ResolveContractConverter(Type objectType)
        {
            // The type must match exactly, so a concrete class implementing the interface does not
            // get this converter from here.
            if (objectType == typeof(IMaterialProperty))
            {
                return new MaterialPropertyConverter();
            }

            return base.ResolveContractConverter(objectType);
        }
    }
}
