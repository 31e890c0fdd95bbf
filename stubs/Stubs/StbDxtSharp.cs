// Stand-in for StbDxtSharp (DXT block compression); the work is handed on to BCnEncoder.Net (DXT1 = BC1, DXT5 = BC3).
using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace StbDxtSharp
{
    public enum CompressionMode
    {
        Normal,
        HighQuality
    }

    public static class StbDxt
    {
        /// <summary>BC1 blocks (8 bytes per 4x4 block) of an RGBA32 picture, rows in the given order.</summary>
        public static byte[] CompressDxt1(int width, int height, byte[] rgba, CompressionMode mode)
            => Encode(width, height, rgba, CompressionFormat.Bc1, mode);

        /// <summary>BC3 blocks (16 bytes per block) when hasAlpha, else BC1 blocks.</summary>
        public static byte[] CompressDxt(int width, int height, byte[] rgba, bool hasAlpha, CompressionMode mode)
            => Encode(width, height, rgba, hasAlpha ? CompressionFormat.Bc3 : CompressionFormat.Bc1, mode);

        private static byte[] Encode(int width, int height, byte[] rgba, CompressionFormat format, CompressionMode mode)
        {
            var encoder = new BcEncoder();
            encoder.OutputOptions.Format = format;
            encoder.OutputOptions.GenerateMipMaps = false;
            encoder.OutputOptions.Quality = mode == CompressionMode.HighQuality ? CompressionQuality.Balanced : CompressionQuality.Fast;
            return encoder.EncodeToRawBytes(rgba, width, height, PixelFormat.Rgba32, 0, out _, out _);
        }
    }
}
