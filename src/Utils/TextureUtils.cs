using Skins.Textures;
using UnityEngine;

namespace Skins.Utils
{
    public static class TextureUtils
    {
        /// <summary>
        /// Returns a 1x1 white Texture2D.
        /// </summary>
        public static Texture2D CreateBlankWhiteTexture()
        {
            // Uses the default format. The pixel reaches the GPU only after Apply.
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, Color.white);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Returns a 1x1 Texture2D colored to the given value.
        /// </summary>
        public static Texture2D CreateBlankTexture(Color color)
        {
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        public static Sprite SpriteFromRenderTexture(RenderTexture rt)
        {
            // ReadPixels copies from the active render texture, so rt is made active and the
            // previous one is restored afterwards. The copy has no mip maps.
            Texture2D tex = new(rt.width, rt.height, TextureFormat.RGBA32, false);
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;

            tex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;

            // The pivot is centered. Each call creates a new texture.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        public static Sprite SpriteFromTexture2D(this Texture2D tex)
        {
            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// The listed slots hold data, not colour, so they are sampled linear; every other slot is sRGB.
        /// Mip maps follow the user config and are off when no config is loaded.
        /// </summary>
        public static TextureOptions InferOptionsFromSlot(string slot)
        {
            bool linear = slot switch
            {
                "_BumpMap" or "_MetallicGlossMap" or "_AOCurveTex"
                or "_SpecGlossMap" or "_HeightMap"
                or "_DistortionTex" or "_DistortionSignal" => true,
                _ => false
            };

            var enableMipMaps = Data.PersistentConfig<Data.UserConfig>.Instance?.PluginConfig.EnableMipMaps ?? false;
            return new TextureOptions(linear, enableMipMaps);
        }
    }
}
