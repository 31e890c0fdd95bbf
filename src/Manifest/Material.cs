/*
 * Reads material property values from manifest JSON and writes them onto Unity materials.
 * MaterialPropertyConverter uses an entry's "type" field to choose a concrete property class and
 * deserializes its "data" object into it. Each class then asks ShaderPropCheck whether the
 * material's shader declares the property with a matching type before setting it. Float, color and
 * vector values apply at once. Texture2DProperty resolves a macro or a file path in Initialize,
 * counts per-owner references in TextureLibrary, and queues applies that arrive before the texture
 * is cached until a load finishes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Skins.Config;
using Skins.Textures;
using Skins.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Skins.Manifest
{
    /// <summary>
    /// One texture slot. Its source is either a macro, resolved to a texture in Initialize, or a
    /// path relative to the manifest directory, loaded through TextureLibrary and TextureLoader.
    /// Acquire, Release and the path branch of Apply do nothing until Initialize has set a cache
    /// key.
    /// </summary>
    [JsonObject]
    public class Texture2DProperty : IMaterialProperty
    {
        /// <summary>
        /// An empty or whitespace value means no substitution: Initialize leaves every runtime
        /// field unset, so Apply returns without touching the material.
        /// </summary>
        [JsonProperty("src")]
        public string Source { get; set; } = "";

        [JsonIgnore]
        private string _propertyName = "";

        [JsonIgnore]
        private Texture2D? _macroTexture;

        [JsonIgnore]
        private string? _loadPath;

        [JsonIgnore]
        private string? _cacheKey;

        /// <summary>
        /// True while an asynchronous TextureLoader request is outstanding, so repeated Acquire or
        /// Apply calls don't issue duplicate requests; the load callback clears it.
        /// </summary>
        [JsonIgnore]
        private bool _requested;

        /// <summary>
        /// Applies that arrived before the texture was cached, at most one per owner. FlushPending
        /// replays them once a load completes; a failed load or Release drops them.
        /// </summary>
        [JsonIgnore]
        private readonly List<PendingApply> _pending = [];

        /// <summary>
        /// Optional in the manifest. Initialize fills it from the slot when it is absent, and for
        /// macros replaces it with the slot-inferred options.
        /// </summary>
        [JsonProperty("options")]
        public TextureOptions? Options { get; set; }

        public void Initialize( string? dirBase, string propertyName )
        {
            _propertyName = propertyName;

            if ( string.IsNullOrWhiteSpace( Source ) )
            {
                Logger.Warn( $"[Texture2DProperty] Empty source for property '{propertyName}'. "
                    + "This is interpreted as no substitution — please remove empty texture entries." );
                return;
            }

            // Macros are resolved synchronously here and bypass the cache, so _cacheKey stays null
            // and Acquire and Release ignore them.
            if ( TextureMacro.IsMacro( Source ) )
            {
                Options = TextureUtils.InferOptionsFromSlot( propertyName );
                _macroTexture = TextureMacro.Resolve( Source, Options.Value );

                if ( _macroTexture == null )
                {
                    Logger.Warn( $"[Texture2DProperty] Bad texture macro '{Source}' for property '{propertyName}'." );
                }
                return;
            }

            if ( dirBase == null )
            {
                Logger.Error( $"[Texture2DProperty] Cannot resolve relative path '{Source}' for property '{propertyName}': manifest directory is invalid." );
                return;
            }

            // The cache key comes from both the full path and the options, so Acquire, Release,
            // Apply and FlushPending all look up the same library entry.
            Options ??= TextureUtils.InferOptionsFromSlot( propertyName );
            // GetFullPath normalizes segments such as "..": dirBase "skins/a" with Source
            // "../tex/b.png" gives the absolute path of "skins/tex/b.png".
            _loadPath = Path.GetFullPath( Path.Combine( dirBase, Source ) );
            _cacheKey = TextureLibrary.CacheKey( _loadPath, Options.Value );

            // Eager mode starts the load during initialization; otherwise the first Acquire or
            // Apply that misses the cache starts it.
            if ( ConfigMgr.SkinLoadMode == eSkinLoadMode.Eager )
            {
                RequestLoad();
            }
        }

        /// <summary>
        /// Registers the owner's reference and starts a load if the texture isn't cached yet; no
        /// material is touched.
        /// </summary>
        public void Acquire( object owner )
        {
            if ( _cacheKey == null )
            {
                return;
            }

            TextureLibrary.Acquire( _cacheKey, owner );

            if ( !TextureLibrary.TryGetCached( _cacheKey, out _ ) )
            {
                RequestLoad();
            }
        }

        /// <summary>
        /// Drops the owner's queued applies first, so a load that completes later won't write into
        /// a material this owner has let go, then releases the library reference.
        /// </summary>
        public void Release( object owner )
        {
            if ( _cacheKey == null )
            {
                return;
            }
            _pending.RemoveAll( p => p.Owner == owner );
            TextureLibrary.Release( _cacheKey, owner );
        }

        /// <summary>
        /// Path textures are acquired again for the owner, so Apply works without a prior Acquire.
        /// A cached texture is set at once; otherwise the request is queued and a load is started.
        /// </summary>
        public void Apply( Material material, string propertyName, object owner )
        {
            if ( _macroTexture != null )
            {
                SetTextureOn( material, propertyName, _macroTexture );
                return;
            }

            if ( _cacheKey == null )
            {
                return;
            }

            TextureLibrary.Acquire( _cacheKey, owner );

            if ( TextureLibrary.TryGetCached( _cacheKey, out Texture2D texture ) )
            {
                SetTextureOn( material, propertyName, texture );
                return;
            }

            // Replacing any earlier entry for the same owner keeps only its latest material and
            // property name, so a flush sets each owner's material once.
            _pending.RemoveAll( p => p.Owner == owner );
            _pending.Add( new PendingApply( owner, material, propertyName ) );
            RequestLoad();
        }

        /// <summary>
        /// Returns early when a request is already in flight or Initialize produced no load path,
        /// as for macros or empty sources.
        /// </summary>
        private void RequestLoad()
        {
            if ( _requested || _loadPath == null || Options == null )
            {
                return;
            }

            // The legacy path loads synchronously into the shared cache and flushes right away. A
            // failed load still calls FlushPending, which then clears the queue because nothing is
            // cached.
            if ( ConfigMgr.DevEnables( eDevOpts.LegacyLoad ) )
            {
                if ( TextureLibrary.Load( _loadPath, Options.Value ) == null )
                {
                    LogLoadFailure();
                }

                FlushPending();
                return;
            }

            // The callback clears the flag first so a later Acquire can retry after a failure. On
            // failure the queued applies are discarded rather than kept for that retry.
            _requested = true;
            TextureLoader.Request( _loadPath, Options.Value, texture =>
            {
                _requested = false;

                if ( texture == null )
                {
                    LogLoadFailure();
                    _pending.Clear();
                    return;
                }

                FlushPending();
            } );
        }

        /// <summary>
        /// Reads the texture back from the cache instead of taking the loader's result, and clears
        /// the queue whenever it gets past the empty check, so each queued apply runs at most once.
        /// </summary>
        private void FlushPending()
        {
            if ( _pending.Count == 0 )
            {
                return;
            }

            if ( !TextureLibrary.TryGetCached( _cacheKey, out Texture2D texture ) )
            {
                _pending.Clear();
                return;
            }

            foreach ( var (_, material, propertyName) in _pending )
            {
                // Each late apply is isolated: an exception from one material is logged at debug
                // level, and the remaining entries still receive the texture.
                try
                {
                    SetTextureOn( material, propertyName, texture );
                }
                catch ( Exception ex )
                {
                    Logger.Debug( $"[Texture2DProperty] Skipped late apply of '{Source}': {ex.Message}" );
                }
            }

            _pending.Clear();
        }

        private void LogLoadFailure()
        {
            Logger.Error( $"[Texture2DProperty] Failed to load texture from '{Source}' for property '{_propertyName}'." );
        }

        private static void SetTextureOn( Material material, string propertyName, Texture2D texture )
        {
            if ( !ShaderPropCheck.Verify( material, propertyName, nameof( Texture2DProperty ), ShaderPropertyType.Texture ) )
            {
                return;
            }

            // Assigning the emissive map also enables the ENABLE_EMISSIVE shader keyword; other
            // texture slots set no keywords.
            if ( propertyName == "_EmissiveMap" )
            {
                material.EnableKeyword( "ENABLE_EMISSIVE" );
            }

            material.SetTexture( propertyName, texture );
        }

        /// <summary>
        /// Unloads by path and options rather than per owner and discards queued applies. Macro
        /// textures are left as they are.
        /// </summary>
        public void Unload()
        {
            if ( _loadPath != null && Options != null )
            {
                TextureLibrary.Unload( _loadPath, Options.Value );
            }

            _pending.Clear();
        }

        private readonly record struct PendingApply( object Owner, Material Material, string PropertyName );
    }

    [JsonObject]
    public class FloatProperty : IMaterialProperty
    {
        [JsonProperty("value")]
        public float Value { get; set; }

        /// <summary>
        /// Both plain float and range shader properties are accepted, since both are written with
        /// SetFloat.
        /// </summary>
        public void Apply( Material material, string propertyName, object owner )
        {
            if ( !ShaderPropCheck.Verify( material, propertyName, nameof( FloatProperty ), ShaderPropertyType.Float, ShaderPropertyType.Range ) )
            {
                return;
            }

            material.SetFloat( propertyName, Value );
        }
    }

    [JsonObject]
    public class ColorProperty : IMaterialProperty
    {
        [JsonProperty("r")]
        public float R { get; set; }

        [JsonProperty("g")]
        public float G { get; set; }

        [JsonProperty("b")]
        public float B { get; set; }

        /// <summary>
        /// Alpha defaults to opaque when the manifest omits "a"; the colour channels default to 0.
        /// </summary>
        [JsonProperty("a")]
        public float A { get; set; } = 1.0f;

        public void Apply( Material material, string propertyName, object owner )
        {
            if ( !ShaderPropCheck.Verify( material, propertyName, nameof( ColorProperty ), ShaderPropertyType.Color ) )
            {
                return;
            }

            material.SetColor( propertyName, new Color( R, G, B, A ) );
        }
    }

    [JsonObject]
    public class VectorProperty : IMaterialProperty
    {
        [JsonProperty("x")]
        public float X { get; set; }

        [JsonProperty("y")]
        public float Y { get; set; }

        [JsonProperty("z")]
        public float Z { get; set; }

        /// <summary>
        /// Vector components that the manifest omits default to 0.
        /// </summary>
        [JsonProperty("w")]
        public float W { get; set; }

        public void Apply( Material material, string propertyName, object owner )
        {
            if ( !ShaderPropCheck.Verify( material, propertyName, nameof( VectorProperty ), ShaderPropertyType.Vector ) )
            {
                return;
            }

            material.SetVector( propertyName, new Vector4( X, Y, Z, W ) );
        }
    }

    public static class ShaderPropCheck
    {
        /// <summary>
        /// Returns true only when the shader declares propertyName and its type equals expected or,
        /// if given, expected2. Otherwise it logs a warning tagged with callerTag and returns
        /// false, and the caller skips the set.
        /// </summary>
        internal static bool Verify( Material material, string propertyName, string callerTag, ShaderPropertyType expected, ShaderPropertyType? expected2 = null )
        {
            var shader = material.shader;
            var propIndex = shader.FindPropertyIndex( propertyName );

            if ( propIndex < 0 )
            {
                Logger.Warn( $"[{callerTag}] Shader '{shader.name}' does not have property '{propertyName}'." );
                return false;
            }

            var shaderPropType = shader.GetPropertyType( propIndex );

            if ( shaderPropType != expected && ( !expected2.HasValue || shaderPropType != expected2.Value ) )
            {
                // Formats the expected types for the warning, for example "Float or Range" for
                // FloatProperty.
                var expMsg = expected2 == null ? expected.ToString() : $"{expected} or {expected2}";
                Logger.Warn( $"[{callerTag}] Shader '{shader.name}' property '{propertyName}' is type "
                    + $"'{shaderPropType}', expected '{expMsg}'. Property will not be applied." );
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Reads entries such as {"type":"Float","data":{"value":0.5}}. A malformed entry is logged and
    /// becomes null instead of throwing, and MaterialTarget.Initialize later removes null entries.
    /// </summary>
    public class MaterialPropertyConverter : JsonConverter<IMaterialProperty?>
    {
        public override bool CanWrite => false;

        public override void WriteJson( JsonWriter writer, IMaterialProperty? value, JsonSerializer serializer )
        {
            throw new NotSupportedException( "MaterialPropertyConverter does not support writing." );
        }

        public override IMaterialProperty? ReadJson( JsonReader reader, Type objectType, IMaterialProperty? existingValue, bool hasExistingValue, JsonSerializer serializer )
        {
            if ( reader.TokenType == JsonToken.Null )
            {
                return null;
            }

            // Loading the whole entry into a JObject lets "type" be read before "data" is
            // deserialized, whatever the key order.
            var entry = JObject.Load( reader );
            var typeName = entry[ "type" ]?.Value<string>();

            if ( typeName == null )
            {
                Logger.Error( "[MaterialProperty] missing 'type' field in material property entry." );
                return null;
            }

            var data = entry[ "data" ];

            if ( data == null )
            {
                Logger.Error( $"[MaterialProperty] entry of type '{typeName}' is missing the required 'data' field." );
                return null;
            }

            // Type names must match exactly and are case-sensitive, so "float" falls through to
            // the default branch.
            switch ( typeName )
            {
                case "Texture2D":
                        // Passing the outer serializer carries its settings and converters over to
                        // the nested object.
                        var tex = data.ToObject<Texture2DProperty>(serializer);

                        if (tex == null)
                        {
                            Logger.Error("[MaterialProperty] failed to deserialize Texture2D.");
                        }

                        return tex;

                case "Float":
                        var flt = data.ToObject<FloatProperty>(serializer);

                        if (flt == null)
                        {
                            Logger.Error("[MaterialProperty] failed to deserialize Float.");
                        }

                        return flt;

                case "Color":
                        var col = data.ToObject<ColorProperty>(serializer);

                        if (col == null)
                        {
                            Logger.Error("[MaterialProperty] failed to deserialize Color.");
                        }
                    
                        return col;

                case "Vector":
                        var vec = data.ToObject<VectorProperty>(serializer);

                        if (vec == null)
                        {
                            Logger.Error("[MaterialProperty] failed to deserialize Vector.");
                        }
                    
                        return vec;

                default:
                        Logger.Error( $"[MaterialProperty] unknown material property type '{typeName}'." );
                        return null;
            }
        }
    }
}
