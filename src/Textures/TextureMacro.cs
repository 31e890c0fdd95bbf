/*
 * Turns strings of the form @NAME(args)[width,height] into small generated textures: solid
 * colours, checkerboards and gradients. Resolve trims the value and checks a cache keyed by
 * options. It then parses the value with one regex, checks the size against the GPU limit, finds
 * the implementation by name and caches any non-null result. Each implementation parses its own
 * string arguments with the invariant culture and passes colours to the shared Solid, Checker or
 * gradient builders. The cache is shared static state until UnloadAll destroys its textures and
 * empties it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Skins.Textures;

/// <summary>
/// One macro: Name is the key Resolve looks up case-insensitively, and Parameters describe the
/// expected arguments for display and for Signature.
/// </summary>
public interface ITextureMacroImpl
{
    string Name { get; }
    string Description { get; }
    IReadOnlyList<MacroParam> Parameters { get; }

    // args are the raw comma-separated arguments with surrounding whitespace trimmed.
    Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions options);

    string Signature => Parameters.Count == 0
        ? $"@{Name}[width,height]"
        : $"@{Name}({string.Join(",", Parameters.Select(p => p.Name))})[width,height]";
}

/// <summary>
/// Names one macro argument and the kind of value it expects.
/// </summary>
public record MacroParam(string Name, MacroParamType Type);

public static class TextureMacro
{
    private const int DefaultSize = 4;

    /// <summary>
    /// Group 1 is the name, group 2 the raw text inside the parentheses, and groups 3 and 4 the
    /// width and height. Both parts are optional, but a size bracket must give both numbers, and
    /// arguments cannot contain ')'.
    /// </summary>
    private static readonly Regex MacroRe = new(
        @"^@(\w+)(?:\(([^)]*)\))?(?:\[(\d+),\s*(\d+)\])?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Every entry needs a distinct Name ignoring case, because ByName is built with ToDictionary
    /// and a duplicate key would throw during static initialization.
    /// </summary>
    public static IReadOnlyList<ITextureMacroImpl> Registry { get; } = new List<ITextureMacroImpl>
    {
        new WhiteMacro(), new BlackMacro(), new TransparentMacro(), new NormalMacro(),
        new GreyMacro(), new RgbaMacro(), new Rgba32Macro(), new HslMacro(),
        new MetallicSmoothnessMacro(), new CheckerMacro(), new GradientHMacro(), new GradientVMacro(),
    }.AsReadOnly();

    /// <summary>
    /// Must stay below Registry, because static initializers run in textual order and Registry has
    /// to be filled before this runs.
    /// </summary>
    private static readonly Dictionary<string, ITextureMacroImpl> ByName =
        Registry.ToDictionary(m => m.Name, m => m, StringComparer.OrdinalIgnoreCase);

    // keyed by the raw value plus linear/mip flags.
    private static readonly Dictionary<string, Texture2D> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Checks only the shape of the string, so an unknown name or an out-of-range size still passes
    /// here and is rejected later in Resolve.
    /// </summary>
    public static bool IsMacro(string value) => MacroRe.IsMatch(value.Trim());

    public static Texture2D Resolve(string value, TextureOptions options = default)
    {
        var trimmed = value.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;

        // For example, '@GREY(128)' with Albedo options becomes '@GREY(128)|l=False|m=True'.
        // Differently spaced arguments such as '@GREY( 128)' produce separate entries even though
        // they yield the same texture.
        var cacheKey = $"{trimmed}|l={options.Linear}|m={options.Mipmaps}";
        if (Cache.TryGetValue(cacheKey, out var cached)) return cached;

        var match = MacroRe.Match(trimmed);
        if (!match.Success)
        {
            Logger.Warn($"[TextureMacro] Invalid macro format: '{trimmed}'");
            return null;
        }

        var name = match.Groups[1].Value;
        // Split trims every entry and drops the empty ones, so '(1, ,0.5)' yields two arguments
        // rather than three and later values shift left.
        var args = match.Groups[2].Success
            ? match.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();
        // A digit run too large for int fails TryParse and silently falls back to DefaultSize.
        var width = match.Groups[3].Success && int.TryParse(match.Groups[3].Value, out var w) ? w : DefaultSize;
        var height = match.Groups[4].Success && int.TryParse(match.Groups[4].Value, out var h) ? h : DefaultSize;

        // The size is checked against the running GPU's maximum texture size. A zero such as [0,4]
        // is rejected here and nothing is cached.
        var maxSize = SystemInfo.maxTextureSize;
        if (width < 1 || height < 1 || width > maxSize || height > maxSize)
        {
            Logger.Warn($"[TextureMacro] Invalid macro size {width}x{height} (1-{maxSize}): '{trimmed}'");
            return null;
        }

        // The name is looked up after the size check, so an unknown macro with a bad size logs
        // only the size warning.
        if (!ByName.TryGetValue(name, out var impl))
        {
            Logger.Warn($"[TextureMacro] Unknown macro: '@{name}'");
            return null;
        }

        // Implementations return null when given too few arguments. Null is not cached, so the
        // same bad value is parsed and warned about again on every call.
        var result = impl.Evaluate(args, new Vector2Int(width, height), options);
        if (result != null)
        {
            // Keeps Unity's unused-asset unloading from freeing a texture that the cache still
            // holds; UnloadAll is the place that destroys it.
            result.hideFlags = HideFlags.DontUnloadUnusedAsset;
            result.name = $"macro_{trimmed}";
            Cache[cacheKey] = result;
        }
        return result;
    }

    public static void UnloadAll()
    {
        // Unity defers Destroy to the end of the frame, but the cache is emptied at once, so later
        // Resolve calls build fresh textures.
        foreach (var tex in Cache.Values) UnityEngine.Object.Destroy(tex);
        Cache.Clear();
    }

    /// <summary>
    /// These parameter tables are shared by several macros; GREY, HSL, METALLIC_SMOOTHNESS and
    /// CHECKER build their own arrays instead.
    /// </summary>
    private static readonly MacroParam[] NoParams = Array.Empty<MacroParam>();
    private static readonly MacroParam[] RgbaParams01 =
    {
        new("r", MacroParamType.Float01), new("g", MacroParamType.Float01),
        new("b", MacroParamType.Float01), new("a", MacroParamType.Float01),
    };
    private static readonly MacroParam[] RgbaParams255 =
    {
        new("r", MacroParamType.Float255), new("g", MacroParamType.Float255),
        new("b", MacroParamType.Float255), new("a", MacroParamType.Float255),
    };
    private static readonly MacroParam[] TwoColorsParams01 =
    {
        new("r1", MacroParamType.Float01), new("g1", MacroParamType.Float01),
        new("b1", MacroParamType.Float01), new("a1", MacroParamType.Float01),
        new("r2", MacroParamType.Float01), new("g2", MacroParamType.Float01),
        new("b2", MacroParamType.Float01), new("a2", MacroParamType.Float01),
    };

    private sealed class WhiteMacro : ITextureMacroImpl
    {
        public string Name => "WHITE";
        public string Description => "Solid white texture";
        public IReadOnlyList<MacroParam> Parameters => NoParams;
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts) => Solid(Color.white, size.x, size.y, opts);
    }
    private sealed class BlackMacro : ITextureMacroImpl
    {
        public string Name => "BLACK";
        public string Description => "Solid black texture";
        public IReadOnlyList<MacroParam> Parameters => NoParams;
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts) => Solid(Color.black, size.x, size.y, opts);
    }
    private sealed class TransparentMacro : ITextureMacroImpl
    {
        public string Name => "TRANSPARENT";
        public string Description => "Fully transparent texture";
        public IReadOnlyList<MacroParam> Parameters => NoParams;
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts) => Solid(Color.clear, size.x, size.y, opts);
    }
    private sealed class NormalMacro : ITextureMacroImpl
    {
        public string Name => "NORMAL";
        public string Description => "Default normal map (0.5, 0.5, 1, 1)";
        public IReadOnlyList<MacroParam> Parameters => NoParams;
        /// <summary>
        /// (0.5, 0.5, 1) encodes a tangent-space normal that points straight out along Z, meaning a
        /// flat surface.
        /// </summary>
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts) => Solid(new Color(0.5f, 0.5f, 1f, 1f), size.x, size.y, opts);
    }
    private sealed class GreyMacro : ITextureMacroImpl
    {
        public string Name => "GREY";
        public string Description => "Grey texture; value 0-255";
        public IReadOnlyList<MacroParam> Parameters { get; } = new[] { new MacroParam("value", MacroParamType.Float255) };
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts)
        {
            // The value is divided by 255, so @GREY(64) gives about 0.251 per channel. A missing
            // or unparsable value falls back to 0.5, and nothing is clamped.
            var v = args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var iv) ? iv / 255f : 0.5f;
            return Solid(new Color(v, v, v, 1f), size.x, size.y, opts);
        }
    }
    private sealed class RgbaMacro : ITextureMacroImpl
    {
        public string Name => "RGBA";
        public string Description => "Solid color, channels 0-1";
        public IReadOnlyList<MacroParam> Parameters => RgbaParams01;
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts)
        {
            // At least four arguments are needed and any beyond four are ignored. An unparsable
            // channel becomes 0, or 1 for alpha, inside ParseColor01.
            if (args.Length < 4) { Logger.Warn("[TextureMacro] @RGBA requires 4 arguments (R,G,B,A) in 0-1 range"); return null; }
            return Solid(ParseColor01(args), size.x, size.y, opts);
        }
    }
    private sealed class Rgba32Macro : ITextureMacroImpl
    {
        public string Name => "RGBA32";
        public string Description => "Solid color, channels 0-255";
        public IReadOnlyList<MacroParam> Parameters => RgbaParams255;
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts)
        {
            // Same rules as RGBA, but each channel is divided by 255, so @RGBA32(255,128,0,255)
            // gives about (1, 0.502, 0, 1).
            if (args.Length < 4) { Logger.Warn("[TextureMacro] @RGBA32 requires 4 arguments (R,G,B,A) in 0-255 range"); return null; }
            return Solid(ParseColor255(args), size.x, size.y, opts);
        }
    }
    private sealed class HslMacro : ITextureMacroImpl
    {
        public string Name => "HSL";
        public string Description => "HSL color (H: 0-360, S/L: 0-100)";
        public IReadOnlyList<MacroParam> Parameters { get; } = new[]
        {
            new MacroParam("h", MacroParamType.Degrees),
            new MacroParam("s", MacroParamType.Percent),
            new MacroParam("l", MacroParamType.Percent),
        };
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts)
        {
            // Only three arguments are required. An optional fourth sets alpha in the 0-1 range
            // inside HslToColor, although Parameters does not list it.
            if (args.Length < 3) { Logger.Warn("[TextureMacro] @HSL requires 3 arguments (H, S, L)"); return null; }
            return Solid(HslToColor(args), size.x, size.y, opts);
        }
    }
    private sealed class MetallicSmoothnessMacro : ITextureMacroImpl
    {
        public string Name => "METALLIC_SMOOTHNESS";
        public string Description => "Metallic/smoothness map: R = metallic, G = smoothness, B = 0, A = 1";
        public IReadOnlyList<MacroParam> Parameters { get; } = new[]
        {
            new MacroParam("metallic", MacroParamType.Float01),
            new MacroParam("smoothness", MacroParamType.Float01),
        };
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts)
        {
            // Missing or unparsable values default to 0, so a bare @METALLIC_SMOOTHNESS gives a
            // non-metallic map with zero smoothness.
            float r = args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var fr) ? fr : 0f;
            float gv = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fg) ? fg : 0f;
            return Solid(new Color(r, gv, 0f, 1f), size.x, size.y, opts);
        }
    }
    private sealed class CheckerMacro : ITextureMacroImpl
    {
        public string Name => "CHECKER";
        public string Description => "Checkerboard with two RGBA colors";
        public IReadOnlyList<MacroParam> Parameters { get; } = new[]
        {
            new MacroParam("r1", MacroParamType.Float01), new MacroParam("g1", MacroParamType.Float01),
            new MacroParam("b1", MacroParamType.Float01), new MacroParam("a1", MacroParamType.Float01),
            new MacroParam("r2", MacroParamType.Float01), new MacroParam("g2", MacroParamType.Float01),
            new MacroParam("b2", MacroParamType.Float01), new MacroParam("a2", MacroParamType.Float01),
            new MacroParam("cells", MacroParamType.PositiveInt),
        };
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts)
        {
            // Below four arguments the colours are white and black. Four to seven override only
            // the first colour, and the ninth sets cells per axis, which defaults to 2.
            var colorA = args.Length >= 4 ? ParseColor01(args) : Color.white;
            var colorB = args.Length >= 8 ? ParseColor01(args, 4) : Color.black;
            int cells = args.Length >= 9 && int.TryParse(args[8], out var c) ? c : 2;
            return Checker(colorA, colorB, cells, size.x, size.y, opts);
        }
    }
    private sealed class GradientHMacro : ITextureMacroImpl
    {
        public string Name => "GRADIENT_H";
        public string Description => "Horizontal gradient between two colors";
        public IReadOnlyList<MacroParam> Parameters => TwoColorsParams01;
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts)
        {
            // The defaults run from black on the left to white on the right.
            var left = args.Length >= 4 ? ParseColor01(args) : Color.black;
            var right = args.Length >= 8 ? ParseColor01(args, 4) : Color.white;
            return GradientH(left, right, size.x, size.y, opts);
        }
    }
    private sealed class GradientVMacro : ITextureMacroImpl
    {
        public string Name => "GRADIENT_V";
        public string Description => "Vertical gradient between two colors";
        public IReadOnlyList<MacroParam> Parameters => TwoColorsParams01;
        public Texture2D Evaluate(string[] args, Vector2Int size, TextureOptions opts)
        {
            // Unity stores row 0 at the bottom of a texture, so the first colour appears along the
            // bottom edge.
            var bottom = args.Length >= 4 ? ParseColor01(args) : Color.black;
            var top = args.Length >= 8 ? ParseColor01(args, 4) : Color.white;
            return GradientV(bottom, top, size.x, size.y, opts);
        }
    }

    internal static Texture2D Solid(Color color, int w, int h, TextureOptions options)
    {
        // Each builder creates its texture with the colour space and mipmap setting from the
        // options, which is why Resolve keys its cache on both flags.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, options.Mipmaps, options.Linear);
        var pixels = new Color[w * h];
        Array.Fill(pixels, color);
        tex.SetPixels(pixels);
        // makeNoLongerReadable frees the CPU copy, so scripts can no longer read or change the
        // pixels afterwards. Mip levels are computed first when Mipmaps is set.
        tex.Apply(options.Mipmaps, makeNoLongerReadable: true);
        return tex;
    }

    internal static Texture2D Checker(Color a, Color b, int cells, int w, int h, TextureOptions options)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, options.Mipmaps, options.Linear);
        var pixels = new Color[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // Multiplying before the integer division lets cells not divide the size evenly.
                // With w=8 and cells=2, x from 0 to 3 gives cx 0 and x from 4 to 7 gives cx 1, and
                // a pixel gets colour a when cx+cy is even.
                var cx = x * cells / w;
                var cy = y * cells / h;
                pixels[y * w + x] = (cx + cy) % 2 == 0 ? a : b;
            }
        tex.SetPixels(pixels);
        tex.Apply(options.Mipmaps, makeNoLongerReadable: true);
        return tex;
    }

    internal static Texture2D GradientH(Color a, Color b, int w, int h, TextureOptions options)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, options.Mipmaps, options.Linear);
        var pixels = new Color[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                pixels[y * w + x] = Color.Lerp(a, b, (float)x / Mathf.Max(1, w - 1));
        tex.SetPixels(pixels);
        tex.Apply(options.Mipmaps, makeNoLongerReadable: true);
        return tex;
    }

    internal static Texture2D GradientV(Color a, Color b, int w, int h, TextureOptions options)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, options.Mipmaps, options.Linear);
        var pixels = new Color[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                pixels[y * w + x] = Color.Lerp(a, b, (float)y / Mathf.Max(1, h - 1));
        tex.SetPixels(pixels);
        tex.Apply(options.Mipmaps, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// Reads four consecutive arguments starting at offset, and the callers' length checks keep
    /// offset+3 in range. An unparsable channel becomes 0 except alpha, which becomes 1.
    /// </summary>
    internal static Color ParseColor01(string[] args, int offset = 0) => new(
        float.TryParse(args[offset], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0f,
        float.TryParse(args[offset + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g) ? g : 0f,
        float.TryParse(args[offset + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) ? b : 0f,
        float.TryParse(args[offset + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : 1f);

    /// <summary>
    /// Same as ParseColor01, but each parsed value is divided by 255, while the defaults stay 0 and
    /// 1.
    /// </summary>
    internal static Color ParseColor255(string[] args, int offset = 0) => new(
        float.TryParse(args[offset], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r / 255f : 0f,
        float.TryParse(args[offset + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var g) ? g / 255f : 0f,
        float.TryParse(args[offset + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) ? b / 255f : 0f,
        float.TryParse(args[offset + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a / 255f : 1f);

    internal static Color HslToColor(string[] args)
    {
        // Hue is scaled from degrees and S and L from percent. For @HSL(0,100,50), h=0, s=1 and
        // l=0.5 give q=1 and p=0, and HueToRgb at t=1/3, 0 and -1/3 returns 1, 0 and 0, which is
        // pure red.
        float h = float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var hv) ? hv / 360f : 0f;
        float s = float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var sv) ? sv / 100f : 0f;
        float l = float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lv) ? lv / 100f : 0f;
        float alpha = args.Length >= 4 && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var av) ? av : 1f;
        // With zero saturation every channel equals lightness, so the hue is ignored.
        if (s == 0f) return new Color(l, l, l, alpha);
        float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
        float p = 2f * l - q;
        return new Color(HueToRgb(p, q, h + 1f / 3f), HueToRgb(p, q, h), HueToRgb(p, q, h - 1f / 3f), alpha);
    }

    /// <summary>
    /// Wraps t into 0-1 once, which covers the ±1/3 shifts applied to a hue already in 0-1. It then
    /// rises from p to q below 1/6, holds q up to 1/2, falls back to p by 2/3, and stays at p after
    /// that.
    /// </summary>
    internal static float HueToRgb(float p, float q, float t)
    {
        if (t < 0f) t += 1f;
        if (t > 1f) t -= 1f;
        if (t < 1f / 6f) return p + (q - p) * 6f * t;
        if (t < 1f / 2f) return q;
        if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
        return p;
    }
}
