using System.Diagnostics;
using StbDxtSharp;
using StbImageSharp;
using UnityEngine;

namespace Skins.Textures
{
    /// <summary>
    /// The result of preparing a texture for Unity: raw RGBA to be uploaded through
    /// <c>LoadRawTextureData</c>, or block-compressed data ready for Unity to upload.
    /// </summary>
    public sealed class PreparedTexture
    {
        public byte[] Data = Array.Empty<byte>();
        public int Width;
        public int Height;
        public TextureFormat Format;
        public bool MipChain;
        public int SourceBytes;
        public double DecodeMs;
        public double CompressMs;
    }

    /// <summary>
    /// The background half of the texture load pipeline: decode the image bytes,
    /// synthesize the mip chain, and DXT-compress each level on a worker thread.
    /// Unity upload stays on the main thread; everything in here is plain
    /// <c>byte[]</c> work.
    /// </summary>
    /// <remarks>
    /// Formats produced:
    /// - when <c>compress</c> is true and both dimensions are multiples of 4:
    ///   DXT5 if any pixel is not fully opaque, DXT1 otherwise
    /// - otherwise RGBA32
    /// - a mip chain is only built when mipmaps are requested and both dimensions
    ///   are powers of two
    /// </remarks>
    public static class TexturePipeline
    {
        // Flip on load so decoded rows match Unity's bottom-up texture convention.
        static TexturePipeline()
        {
            // This flag is global to stb_image, so it affects every later decode in the process,
            // not only those made here.
            StbImage.stbi_set_flip_vertically_on_load(1);

            // Compress one block so the encoder's first-use setup is paid here.
            StbDxt.CompressDxt1(4, 4, new byte[4 * 4 * 4], CompressionMode.HighQuality);
        }

        /// <summary>
        /// Calling this runs the static constructor, paying stb's first-use setup
        /// ahead of the first texture load.
        /// </summary>
        public static void Warmup()
        {
        }

        public static PreparedTexture Prepare(byte[] fileBytes, TextureOptions options, bool compress)
        {
            var stopwatch = Stopwatch.StartNew();
            // Four components are always requested, so rgba holds width*height*4 bytes whatever
            // the file's own channel count.
            ImageResult image = ImageResult.FromMemory(fileBytes, ColorComponents.RedGreenBlueAlpha);
            int width = image.Width;
            int height = image.Height;
            byte[] rgba = image.Data;
            double decodeMs = stopwatch.Elapsed.TotalMilliseconds;

            // Block compression works on 4x4 blocks, so only sizes divisible by 4 are compressed.
            // For example, 100x60 is compressed, 102x60 stays RGBA32.
            bool compressible = width % 4 == 0 && height % 4 == 0;
            bool powerOfTwo = IsPowerOfTwo(width) && IsPowerOfTwo(height);
            // Mips are dropped for non-power-of-two sizes even when requested; MipChain reports
            // what was actually built.
            bool mips = options.Mipmaps && powerOfTwo;
            stopwatch.Restart();

            TextureFormat format;
            byte[] data;
            if (compress && compressible)
            {
                // Alpha is decided once from the full-size image and used for every mip level, so
                // all levels share one format.
                bool hasAlpha = HasAlpha(rgba);
                format = hasAlpha ? TextureFormat.DXT5 : TextureFormat.DXT1;
                data = BuildChain(rgba, width, height, mips, level => EncodeBlockLevel(level.Pixels, level.Width, level.Height, hasAlpha));
            }
            else
            {
                format = TextureFormat.RGBA32;
                data = BuildChain(rgba, width, height, mips, level => level.Pixels);
            }

            double compressMs = stopwatch.Elapsed.TotalMilliseconds;

            return new PreparedTexture
            {
                Data = data,
                Width = width,
                Height = height,
                Format = format,
                MipChain = mips,
                SourceBytes = fileBytes.Length,
                DecodeMs = decodeMs,
                CompressMs = compressMs,
            };
        }

        /// <summary>Concatenates one encoded buffer per mip level, largest level first.</summary>
        private static byte[] BuildChain(byte[] rgba, int width, int height, bool mips, Func<Level, byte[]> encode)
        {
            if (!mips)
            {
                return encode(new Level(rgba, width, height));
            }

            // Levels run down to 1x1 on the longer side. For example, 256x64 gives 1 + 8 = 9
            // levels; the shorter side stops halving at 1.
            int levelCount = 1 + (int)Math.Floor(Math.Log2(Math.Max(width, height)));
            var encoded = new List<byte[]>(levelCount);

            var current = new Level(rgba, width, height);
            for (int level = 0; level < levelCount; level++)
            {
                encoded.Add(encode(current));
                // Skips a needless downsample after the last level has been encoded.
                if (level + 1 < levelCount)
                {
                    current = Downsample(current);
                }
            }

            int totalBytes = 0;
            foreach (byte[] part in encoded)
            {
                totalBytes += part.Length;
            }

            var data = new byte[totalBytes];
            int offset = 0;
            foreach (byte[] part in encoded)
            {
                Buffer.BlockCopy(part, 0, data, offset, part.Length);
                offset += part.Length;
            }
            return data;
        }

        /// <summary>
        /// Compresses one mip level to DXT1 (no alpha) or DXT5 (alpha) in high-quality mode.
        /// A level with a side under 4 is padded by edge replication first.
        /// </summary>
        private static byte[] EncodeBlockLevel(byte[] pixels, int width, int height, bool hasAlpha)
        {
            // Sides below 4 (2x2, 1x1, or 8x2 in a non-square chain) are padded up to 4, which
            // matches the block count Unity expects for the smallest mips.
            if (width < 4 || height < 4)
            {
                pixels = PadToBlock(pixels, width, height);
                width = Math.Max(width, 4);
                height = Math.Max(height, 4);
            }

            byte[] data = StbDxt.CompressDxt(width, height, pixels, hasAlpha, CompressionMode.HighQuality);
            // DXT1 uses 8 bytes per 4x4 block and DXT5 uses 16. For example, 8x8 DXT5 is 2*2*16 =
            // 64 bytes.
            int expectedLength = width / 4 * (height / 4) * (hasAlpha ? 16 : 8);
            if (data.Length != expectedLength)
            {
                throw new InvalidOperationException(
                    $"DXT encoder produced {data.Length} bytes for {width}x{height}, expected {expectedLength}.");
            }

            return data;
        }

        /// <summary>Edge-replicates a texture out to at least 4 RGBA pixels on each side.</summary>
        private static byte[] PadToBlock(byte[] pixels, int width, int height)
        {
            int paddedWidth = Math.Max(width, 4), paddedHeight = Math.Max(height, 4);
            var padded = new byte[paddedWidth * paddedHeight * 4];
            for (int y = 0; y < paddedHeight; y++)
            {
                // Clamping repeats the last row and column, so the padding holds no new colours
                // and does not shift the block's endpoints.
                int sourceY = Math.Min(y, height - 1);
                for (int x = 0; x < paddedWidth; x++)
                {
                    int sourceX = Math.Min(x, width - 1);
                    Buffer.BlockCopy(pixels, (sourceY * width + sourceX) * 4, padded, (y * paddedWidth + x) * 4, 4);
                }
            }
            return padded;
        }

        /// <summary>Halves both dimensions (clamped at 1) with a 2x2 box filter.</summary>
        private static Level Downsample(Level src)
        {
            int width = Math.Max(1, src.Width / 2);
            int height = Math.Max(1, src.Height / 2);
            var pixels = new byte[width * height * 4];
            byte[] sourcePixels = src.Pixels;
            int sourceWidth = src.Width;

            for (int y = 0; y < height; y++)
            {
                // The clamps matter only once one side has reached 1, such as when 4x1 becomes
                // 2x1; the same row is then read twice.
                int y0 = Math.Min(y * 2, src.Height - 1);
                int y1 = Math.Min(y * 2 + 1, src.Height - 1);

                for (int x = 0; x < width; x++)
                {
                    int x0 = Math.Min(x * 2, sourceWidth - 1);
                    int x1 = Math.Min(x * 2 + 1, sourceWidth - 1);

                    int a = (y0 * sourceWidth + x0) * 4;
                    int b = (y0 * sourceWidth + x1) * 4;
                    int c = (y1 * sourceWidth + x0) * 4;
                    int d = (y1 * sourceWidth + x1) * 4;
                    int dest = (y * width + x) * 4;

                    // The +2 rounds to nearest rather than truncating. For example, 1+1+2+2 = 6,
                    // and (6+2)>>2 = 2.
                    pixels[dest] = (byte)((sourcePixels[a] + sourcePixels[b] + sourcePixels[c] + sourcePixels[d] + 2) >> 2);
                    pixels[dest + 1] = (byte)((sourcePixels[a + 1] + sourcePixels[b + 1] + sourcePixels[c + 1] + sourcePixels[d + 1] + 2) >> 2);
                    pixels[dest + 2] = (byte)((sourcePixels[a + 2] + sourcePixels[b + 2] + sourcePixels[c + 2] + sourcePixels[d + 2] + 2) >> 2);
                    pixels[dest + 3] = (byte)((sourcePixels[a + 3] + sourcePixels[b + 3] + sourcePixels[c + 3] + sourcePixels[d + 3] + 2) >> 2);
                }
            }

            return new Level(pixels, width, height);
        }

        private static bool HasAlpha(byte[] rgba)
        {
            // Only the alpha byte of each RGBA quad is checked, starting at offset 3.
            for (int i = 3; i < rgba.Length; i += 4)
            {
                if (rgba[i] != 255)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsPowerOfTwo(int v) => v > 0 && (v & (v - 1)) == 0;

        /// <summary>One RGBA8 mip level, pixels stored in row-major order.</summary>
        private readonly record struct Level(byte[] Pixels, int Width, int Height);
    }
}
