/*
 * Holds the colour-space and mipmap flags that textures are created with, and offers presets for
 * sRGB colour and linear data textures, each with or without mips.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace Skins.Textures;

[JsonConverter(typeof(TextureOptionsConverter))]
public readonly record struct TextureOptions(bool Linear, bool Mipmaps)
{
    public static readonly TextureOptions Albedo = new(Linear: false, Mipmaps: true);
    public static readonly TextureOptions Data = new(Linear: true, Mipmaps: true);
    public static readonly TextureOptions AlbedoNoMips = new(Linear: false, Mipmaps: false);
    public static readonly TextureOptions DataNoMips = new(Linear: true, Mipmaps: false);
}
