/*
 * Checks that a material target manifest read through JsonUtils turns each property entry into its
 * typed property class, and that initializing the target removes the entry whose type could not be
 * read.
 */
using Skins.Manifest;
using Skins.Textures;
using Skins.Utils;
using Xunit;

namespace Skins.Tests;

public class BuildTests
{
    [Fact]
    public void MaterialTargetManifestReadsThroughTheProjectConverters()
    {
        World.Start();
        // Texture options appear in both forms, a name such as DataNoMips and an object with
        // linear and mipmaps flags, and the type Sparkle names no property class the reader knows.
        var target = JsonUtils.Deserialize<MaterialTarget>("""
            {"material_name": "Rifle_Body", "shader": "Cell/Player/CustomGearShader", "properties": {
              "_MainTex": {"type": "Texture2D", "data": {"src": "albedo.png", "options": "DataNoMips"}},
              "_BumpMap": {"type": "Texture2D", "data": {"src": "normal.png", "options": {"linear": true, "mipmaps": false}}},
              "_Glossiness": {"type": "Float", "data": {"value": 0.25}},
              "_Color": {"type": "Color", "data": {"r": 1, "g": 0.5, "b": 0}},
              "_Offset": {"type": "Vector", "data": {"x": 1, "y": 2, "z": 3, "w": 4}},
              "_Sparkle": {"type": "Sparkle", "data": {}}}}
            """);

        Assert.Equal(TextureOptions.DataNoMips, ((Texture2DProperty)target.Properties["_MainTex"]).Options);
        Assert.Equal(new TextureOptions(true, false), ((Texture2DProperty)target.Properties["_BumpMap"]).Options);
        Assert.Equal(0.25f, ((FloatProperty)target.Properties["_Glossiness"]).Value);
        var color = (ColorProperty)target.Properties["_Color"];
        // The color entry leaves out a, and the reader fills it with 1.
        Assert.Equal((1f, 0.5f, 0f, 1f), (color.R, color.G, color.B, color.A));
        Assert.Equal(4f, ((VectorProperty)target.Properties["_Offset"]).W);
        Assert.Null(target.Properties["_Sparkle"]);

        // Initialize takes the manifest's path under World.Root and a skin group; afterwards the
        // null _Sparkle entry is gone and the other keys keep their order.
        target.Initialize(Path.Combine(World.Root, "pack", "rifle.mattarget.json"), Manifest.SkinGroup.Vanilla);
        Assert.Equal(["_MainTex", "_BumpMap", "_Glossiness", "_Color", "_Offset"], target.Properties.Keys);
    }
}
