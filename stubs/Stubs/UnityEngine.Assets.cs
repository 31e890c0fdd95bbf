// Stand-in for the Unity engine's value types and assets (UnityEngine, UnityEngine.Rendering): shaders with their
// declared properties, materials, textures kept in managed memory, meshes, sprites, asset bundles; GL draws nothing.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum TextureDimension { Unknown = -1, None = 0, Tex2D = 2, Tex3D = 3, Cube = 4 }
}

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 operator *(Vector2 v, float d) => new(v.x * d, v.y * d);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1 };
        /// <summary>Rotation from angles in degrees, applied z, x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double r = Math.PI / 360, cx = Math.Cos(x * r), sx = Math.Sin(x * r), cy = Math.Cos(y * r), sy = Math.Sin(y * r), cz = Math.Cos(z * r), sz = Math.Sin(z * r);
            return new Quaternion
            {
                x = (float)(sx * cy * cz + cx * sy * sz), y = (float)(cx * sy * cz - sx * cy * sz),
                z = (float)(cx * cy * sz - sx * sy * cz), w = (float)(cx * cy * cz + sx * sy * sz),
            };
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
        public static Color red => new(1, 0, 0);
        public static Color green => new(0, 1, 0);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) =>
            new((byte)Math.Round(Mathf.Clamp01(c.r) * 255), (byte)Math.Round(Mathf.Clamp01(c.g) * 255), (byte)Math.Round(Mathf.Clamp01(c.b) * 255), (byte)Math.Round(Mathf.Clamp01(c.a) * 255));
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new();
        private readonly List<(string Name, ShaderPropertyType Type)> _properties;

        /// <summary>A shader the game ships, declaring its properties; Find returns it from then on.</summary>
        public Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            _properties = properties.ToList();
            Loaded[name] = this;
        }

        public static Shader Find(string name) => Loaded.TryGetValue(name, out var s) && s ? s : null;
        public int GetPropertyCount() => _properties.Count;
        public string GetPropertyName(int index) => _properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => _properties[index].Type;
        public int FindPropertyIndex(string propertyName) => _properties.FindIndex(p => p.Name == propertyName);
        /// <summary>Every texture property of the stand-in's shaders is a 2D texture.</summary>
        public TextureDimension GetPropertyTextureDimension(int index) => _properties[index].Type == ShaderPropertyType.Texture ? TextureDimension.Tex2D : TextureDimension.None;
    }

    public class Material : Object
    {
        private Dictionary<string, float> _floats = new();
        private Dictionary<string, Color> _colors = new();
        private Dictionary<string, Vector4> _vectors = new();
        private Dictionary<string, Texture> _textures = new();
        private HashSet<string> _keywords = new();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyFrom(source);
        }

        public Shader shader { get; set; }
        public string[] shaderKeywords
        {
            get => _keywords.ToArray();
            set => _keywords = new HashSet<string>(value);
        }

        public float GetFloat(string name) => _floats.GetValueOrDefault(name);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public Color GetColor(string name) => _colors.GetValueOrDefault(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Vector4 GetVector(string name) => _vectors.GetValueOrDefault(name);
        public void SetVector(string name, Vector4 value) => _vectors[name] = value;
        public Texture GetTexture(string name) => _textures.GetValueOrDefault(name);
        public void SetTexture(string name, Texture value) => _textures[name] = value;

        /// <summary>The texture properties the material's shader declares.</summary>
        public string[] GetTexturePropertyNames() => Enumerable.Range(0, shader.GetPropertyCount())
            .Where(i => shader.GetPropertyType(i) == ShaderPropertyType.Texture).Select(shader.GetPropertyName).ToArray();

        public string[] GetShaderKeywords() => shaderKeywords;
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        /// <summary>Binds the material for drawing; there is nothing to draw here.</summary>
        public bool SetPass(int pass) => shader != null;

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.CopyFrom(this);
            return copy;
        }

        private void CopyFrom(Material source)
        {
            _floats = new(source._floats);
            _colors = new(source._colors);
            _vectors = new(source._vectors);
            _textures = new(source._textures);
            _keywords = new(source._keywords);
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        private byte[] _data;
        private bool _readable = true;
        private readonly bool _mipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The linear argument is ignored here, whereas Unity uses it to choose a linear rather
        /// than an sRGB colour space for the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _mipChain = mipChain;
            _pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount => _mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(width, height))) : 1;

        public void SetPixel(int x, int y, Color color) => Pixels()[y * width + x] = color;
        public Color GetPixel(int x, int y) => Pixels()[y * width + x];
        public void SetPixels(Color[] colors) => Array.Copy(colors.Select(c => (Color32)c).ToArray(), Pixels(), colors.Length);

        /// <summary>Uploads the pixels; with makeNoLongerReadable the CPU copy can no longer be written.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => _readable &= !makeNoLongerReadable;

        /// <summary>Takes raw data in the texture's format, every mip level of the chain; the size must match exactly.</summary>
        public void LoadRawTextureData(IntPtr data, int size)
        {
            long expected = 0;
            for (int level = 0, w = width, h = height; level < mipmapCount; level++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
                expected += format switch
                {
                    TextureFormat.DXT1 => (w + 3) / 4 * ((h + 3) / 4) * 8,
                    TextureFormat.DXT5 => (w + 3) / 4 * ((h + 3) / 4) * 16,
                    TextureFormat.RGB24 => w * h * 3,
                    TextureFormat.Alpha8 => w * h,
                    _ => w * h * 4,
                };
            if (size != expected)
                throw new UnityException($"LoadRawTextureData: wrong amount of data provided ({size} bytes, {expected} expected)");
            _data = new byte[size];
            Marshal.Copy(data, _data, 0, size);
            // Only RGBA32 data is copied back into the pixels, so after loading RGB24 or Alpha8
            // data GetPixel still returns the old pixels, whereas Unity reads the new data.
            if (format is TextureFormat.RGBA32)
                for (var i = 0; i < _pixels.Length; i++)
                    _pixels[i] = new Color32(_data[i * 4], _data[i * 4 + 1], _data[i * 4 + 2], _data[i * 4 + 3]);
        }

        /// <summary>Block-compresses the pixels: DXT5 where any pixel is not opaque, DXT1 otherwise.</summary>
        public void Compress(bool highQuality)
        {
            if (width % 4 != 0 || height % 4 != 0 || format is TextureFormat.DXT1 or TextureFormat.DXT5) return;
            var rgba = _pixels.SelectMany(p => new[] { p.r, p.g, p.b, p.a }).ToArray();
            var hasAlpha = _pixels.Any(p => p.a != 255);
            _data = StbDxtSharp.StbDxt.CompressDxt(width, height, rgba, hasAlpha, StbDxtSharp.CompressionMode.HighQuality);
            format = hasAlpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
        }

        /// <summary>Copies pixels from the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    if (rt != null && destX + x < width && destY + y < height)
                        Pixels()[(destY + y) * width + destX + x] = rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }

        internal void Load(ImageResult image)
        {
            width = image.Width;
            height = image.Height;
            format = TextureFormat.RGBA32;
            _pixels = new Color32[width * height];
            // Row 0 is the picture's bottom row, as in Unity; StbImage gives it first only while its flip flag is set.
            var bottomFirst = StbImage.stbi__vertically_flip_on_load_global != 0;
            for (var i = 0; i < _pixels.Length; i++)
            {
                var j = bottomFirst ? i : (height - 1 - i / width) * width + i % width;
                _pixels[i] = new Color32(image.Data[j * 4], image.Data[j * 4 + 1], image.Data[j * 4 + 2], image.Data[j * 4 + 3]);
            }
        }

        private Color32[] Pixels() => _readable ? _pixels : throw new UnityException($"Texture '{name}' is not readable.");
    }

    public class RenderTexture : Texture
    {
        internal readonly Color32[] Pixels;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; Pixels = new Color32[width * height]; }
        public static RenderTexture active { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, which takes the image's size.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                tex.Load(ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha));
            }
            catch (Exception)
            {
                return false;
            }
            tex.Apply(true, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, rect = rect, pivot = pivot, name = texture.name };
    }

    /// <summary>
    /// The stub's mesh holds no vertices, triangles or other geometry, unlike Unity's Mesh; it only
    /// carries the name that Object provides.
    /// </summary>
    public sealed class Mesh : Object { }

    public class MeshFilter : Component
    {
        /// <summary>The filter that made each mesh copy; a copy of the filter makes its own.</summary>
        private static readonly ConditionalWeakTable<Mesh, MeshFilter> Owners = new();
        public Mesh sharedMesh { get; set; }
        /// <summary>The filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null || Owners.TryGetValue(sharedMesh, out var owner) && ReferenceEquals(owner, this)) return sharedMesh;
                var copy = Instantiate(sharedMesh);
                copy.name = sharedMesh.name + " Instance";
                Owners.Add(copy, this);
                return sharedMesh = copy;
            }
        }
    }

    public class Renderer : Component
    {
        /// <summary>The renderer that made each material copy; a copy of the renderer makes its own.</summary>
        private static readonly ConditionalWeakTable<Material, Renderer> Owners = new();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>The renderer's own copy of its material, made on first use, so the shared one stays as it is.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial == null || Owners.TryGetValue(sharedMaterial, out var owner) && ReferenceEquals(owner, this)) return sharedMaterial;
                var copy = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                Owners.Add(copy, this);
                return sharedMaterial = copy;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; }
    }

    public class Collider2D : Behaviour { }
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; }
        public Vector2 offset { get; set; }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// In Unity anchoredPosition, offsetMin, offsetMax and sizeDelta are all derived from one
        /// layout and setting one changes the others. In this stub each is an independent stored
        /// value; only anchoredPosition3D links anchoredPosition with localPosition.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector3 anchoredPosition3D { get => new(anchoredPosition.x, anchoredPosition.y, localPosition.z); set { anchoredPosition = new(value.x, value.y); localPosition = value; } }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>
    /// The stand-in's bundle file is plain text: one asset a line, "&lt;asset path&gt;" or "&lt;asset path&gt;=&lt;asset name&gt;";
    /// loading an asset makes a new object of the asked type with that name. An asset not listed gives null.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, string> _assets = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> _loaded = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0))
            {
                var parts = line.Split('=', 2);
                bundle._assets[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : Path.GetFileNameWithoutExtension(parts[0].Trim());
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (_loaded.TryGetValue(name, out var loaded) && loaded is T t && t) return t;
            if (!_assets.TryGetValue(name, out var assetName)) return null;
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = assetName;
            _loaded[name] = asset;
            return asset;
        }

        /// <summary>Unloads the bundle; with unloadAllLoadedObjects its loaded assets are destroyed too.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var asset in _loaded.Values) Destroy(asset);
            _loaded.Clear();
            Destroy(this);
        }
    }

    /// <summary>Immediate-mode drawing; there is no screen here, so it draws nothing.</summary>
    public static class GL
    {
        public const int LINES = 1;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
    }
}
