/*
 * Describes which materials a skin group targets and which property values it writes onto them, as
 * read from a ".mattarget.json" manifest. IsMatchVariant treats match groups as alternatives: a
 * group matches only when all of its conditions hold against a map from slot names to texture
 * names. Initialize must run once after deserialization. It folds the deprecated texture_names map
 * into an extra match group, drops properties that failed to deserialize, and initializes the rest
 * relative to the manifest's directory.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Skins.Manifest
{
    [JsonObject]
    public class MaterialTarget
    {
        [JsonProperty("material_name")]
        public string MaterialNameToMatch { get; set; } = "";

        [JsonProperty("match_groups")]
        public List<MaterialTargetMatchGroup> MatchGroups { get; set; } = [];

        /// <summary>
        /// Write-only alias, so manifests that use the camelCase key fill the same list. If both
        /// keys appear, whichever is read last replaces the list.
        /// </summary>
        [JsonProperty("matchGroups")]
        public List<MaterialTargetMatchGroup> MatchGroupsLegacy { set => MatchGroups = value; }

        [Obsolete( "Deprecated: use matchGroups instead" )]
        [JsonProperty("texture_names" )]
        private Dictionary<string, string>? LegacyTextureNames { get; set; }

        [JsonProperty("shader")]
        public string? Shader { get; set; }

        [JsonProperty("properties")]
        public Dictionary<string, IMaterialProperty?> Properties { get; set; } = [];

        [JsonIgnore]
        public const string ManifestExtension = ".mattarget.json";

        [JsonIgnore]
        public bool Initialized { get; private set; }

        [JsonIgnore]
        public SkinGroup Group { get; private set; } = null!;

        /// <summary>
        /// With no match groups every variant matches; otherwise one satisfied group is enough. For
        /// example, groups [{_MainTex=a}, {_MainTex=b}] match a map where _MainTex is b.
        /// </summary>
        public bool IsMatchVariant(Dictionary<string, string> textureNames)
        {
            if ( MatchGroups.Count == 0 )
            {
                return true;
            }

            foreach ( var group in MatchGroups )
            {
                if ( group.IsMatch( textureNames ) )
                {
                    return true;
                }
            }

            return false;
        }

        public MaterialTarget Initialize(string manifestPath, SkinGroup group)
        {
            Group = group;

            var dirname = Path.GetDirectoryName(manifestPath);

            // Legacy entries become one group whose conditions must all hold, appended after any
            // explicit groups. The field is then cleared so a second Initialize doesn't append the
            // group again.
            if ( LegacyTextureNames is not null && LegacyTextureNames.Count > 0 )
            {
                Logger.Warn( $"[MaterialTarget] '{MaterialNameToMatch}': 'texture_names' is deprecated, please migrate to 'matchGroups'." );

                var matchGroup = new MaterialTargetMatchGroup();

                foreach ( var ( key, value ) in LegacyTextureNames )
                {
                    matchGroup.Conditions.Add( new MaterialTargetMatchCondition() { Slot = key, Value = value } );
                }

                MatchGroups.Add( matchGroup );

                LegacyTextureNames = null;
            }

            // Iterates over a copy of the keys because null entries are removed from the
            // dictionary during the loop.
            foreach ( var propertyName in Properties.Keys.ToArray() )
            {
                var property = Properties[propertyName];

                if ( property == null )
                {
                    Logger.Error( $"[MaterialTarget] property '{propertyName}' in material target '{MaterialNameToMatch}' "
                                + "is null or could not be deserialized." );
                    Properties.Remove( propertyName );
                    continue;
                }

                property.Initialize( dirname, propertyName );
            }

            Logger.Info( $"[MaterialTarget] Initialized '{MaterialNameToMatch}' with {Properties.Count} "
                + $"property(s) in '{Group.Name}' ({manifestPath})" );

            Initialized = true;
            return this;
        }


        /// <summary>
        /// Null entries are skipped here because Unload can run on a target whose Initialize never
        /// removed them.
        /// </summary>
        public void Unload()
        {
            foreach ( var prop in Properties.Values )
            {
                prop?.Unload();
            }
        }
    }

    [JsonObject]
    public class MaterialTargetMatchGroup
    {
        [JsonProperty("conditions")]
        public List<MaterialTargetMatchCondition> Conditions { get; set; } = [];

        /// <summary>
        /// An empty condition list matches any map.
        /// </summary>
        public bool IsMatch( Dictionary<string, string> textureNames )
        {
            foreach ( var condition in Conditions )
            {
                if ( !condition.IsMatch( textureNames ) )
                {
                    return false;
                }
            }
            return true;
        }
    }

    [JsonObject]
    public class MaterialTargetMatchCondition
    {
        [JsonProperty("slot")]
        public string Slot { get; set; } = "";

        [JsonProperty("value")]
        public string Value { get; set; } = "";

        /// <summary>
        /// The slot must be present and its texture name must equal Value exactly; a missing slot
        /// fails even when Value is empty.
        /// </summary>
        public bool IsMatch( Dictionary<string, string> textureNames )
        {
            return textureNames.TryGetValue(Slot, out var val) && val == Value;
        }
    }
}
