using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using Skins.Config;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Skins.Textures;

/// <summary>
/// Loads, caches and owns the lifetime of every texture Skins puts on the GPU.
/// </summary>
/// <remarks>
/// This centralises loading, applies GPU compression through <c>Texture2D.Compress</c> (DXT1 or DXT5)
/// unless disabled in the developer options, and surfaces what happened through <see cref="Logger"/>
/// so performance problems are visible instead of guessed at.
/// </remarks>
public static class TextureLibrary
{
    /// <summary>
    /// Keyed by CacheKey, so one file loaded with different Linear or Mipmaps options gets separate
    /// textures.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _textures = new();
    /// <summary>
    /// Per-key estimate kept so Destroy subtracts exactly what Register added to ResidentVramBytes.
    /// </summary>
    private static readonly Dictionary<string, long> _vramBytes = new();

    // Registered textures are held by owners (preview skin, level skin). Those owners release
    // through ReleaseOwner and idle textures are swept by SweepIdle.
    private static readonly Dictionary<string, HashSet<object>> _holders = new();
    /// <summary>
    /// Time each key became unheld. Only keys present here can be freed by SweepIdle.
    /// </summary>
    private static readonly Dictionary<string, float> _idleSince = new();

    public static int LoadedCount { get; private set; }
    public static int CompressedCount { get; private set; }
    public static long BytesRead { get; private set; }
    public static double DecodeMs { get; private set; }
    public static double CompressMs { get; private set; }
    public static double UploadMs { get; private set; }
    public static long EstimatedVramBytes { get; private set; }

    public static int ResidentCount => _textures.Count;
    public static long ResidentVramBytes { get; private set; }

    /// <summary>
    /// Clears the cumulative counters only. ResidentVramBytes tracks what is loaded now and is left
    /// alone.
    /// </summary>
    public static void ResetStats()
    {
        LoadedCount = 0;
        CompressedCount = 0;
        BytesRead = 0;
        DecodeMs = 0;
        CompressMs = 0;
        UploadMs = 0;
        EstimatedVramBytes = 0;
    }

    internal static bool TryGetCached(string key, [NotNullWhen(true)] out Texture2D texture) =>
        _textures.TryGetValue(key, out texture);

    /// <summary>
    /// Records that <paramref name="owner"/> is using the texture behind <paramref name="key"/>.
    /// While anyone holds it the texture is never swept as idle.
    /// </summary>
    internal static void Acquire(string key, object owner)
    {
        if (!_holders.TryGetValue(key, out var holders))
        {
            // Reference equality, so distinct owners that compare equal through Equals are still
            // counted separately.
            holders = new HashSet<object>(ReferenceEqualityComparer.Instance);
            _holders[key] = holders;
        }

        holders.Add(owner);
        // Being held cancels any pending sweep of this key.
        _idleSince.Remove(key);
    }

    internal static void Release(string key, object owner)
    {
        if (!_holders.TryGetValue(key, out var holders))
            return;

        // Removing an owner that was not holding does nothing. Only the last holder's release
        // marks the key idle.
        if (holders.Remove(owner) && holders.Count == 0)
            MarkIdle(key);
    }

    /// <summary>
    /// Drops <paramref name="owner"/> from every texture it was using, marking any that become
    /// unused as idle. Textures are never destroyed here; idle ones are freed later by
    /// <see cref="SweepIdle"/>.
    /// </summary>
    public static void ReleaseOwner(object owner)
    {
        // Keys are marked after the loop because MarkIdle removes from _holders, which cannot
        // change while it is enumerated.
        List<string> emptied = null;

        foreach (var (key, holders) in _holders)
        {
            if (holders.Remove(owner) && holders.Count == 0)
                (emptied ??= new List<string>()).Add(key);
        }

        if (emptied == null)
            return;

        foreach (var key in emptied)
            MarkIdle(key);
    }

    private static void MarkIdle(string key)
    {
        _holders.Remove(key);
        // A key held without a registered texture gets no idle entry, since there is nothing to
        // free.
        if (_textures.ContainsKey(key))
            _idleSince[key] = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Destroys textures nobody has referenced for <paramref name="idleSeconds"/>. Returns how many were freed.
    /// </summary>
    public static int SweepIdle(float idleSeconds)
    {
        if (_idleSince.Count == 0)
            return 0;

        var now = Time.realtimeSinceStartup;
        // Collected first because Destroy cannot modify _idleSince while it is enumerated.
        List<string> doomed = null;

        foreach (var (key, idleAt) in _idleSince)
        {
            // With idleSeconds of 0, every idle texture is freed.
            if (now - idleAt >= idleSeconds)
                (doomed ??= new List<string>()).Add(key);
        }

        if (doomed == null)
            return 0;

        foreach (var key in doomed)
        {
            _idleSince.Remove(key);
            Destroy(key);
        }

        return doomed.Count;
    }

    private static void Destroy(string key)
    {
        // Textures loaded with managed false never enter _textures, so they are ignored here and
        // stay the caller's to destroy.
        if (!_textures.Remove(key, out var texture))
            return;

        if (_vramBytes.Remove(key, out var vram))
            ResidentVramBytes -= vram;

        Object.Destroy(texture);
    }

    internal static Texture2D Upload(PreparedTexture prepared, TextureOptions options, string name, string key)
    {
        var uploadTimer = Stopwatch.StartNew();

        var texture = new Texture2D(prepared.Width, prepared.Height, prepared.Format, prepared.MipChain, options.Linear);
        // Keeps Unity's unused-asset unloading from freeing it. Its lifetime is decided by this
        // class.
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // Pinned so the collector cannot move the array while native code copies it. Freed in
        // finally on both paths.
        var handle = GCHandle.Alloc(prepared.Data, GCHandleType.Pinned);
        try
        {
            // The data must match the size, format and mip chain given above. A mismatch throws,
            // and the half-built texture is destroyed.
            texture.LoadRawTextureData(handle.AddrOfPinnedObject(), prepared.Data.Length);
        }
        catch (Exception e)
        {
            Logger.Error($"[TextureLibrary] Upload of '{name}' ({prepared.Width}x{prepared.Height} {prepared.Format}, {prepared.Data.Length} bytes) failed: {e.Message}");
            Object.Destroy(texture);
            return null;
        }
        finally
        {
            handle.Free();
        }

        // Mips come with the data, so none are generated. Dropping the CPU copy saves memory.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        texture.name = name;

        // Uploads are always registered and swept when unheld. There is no unmanaged path here.
        Register(key, texture);
        Record(texture, prepared.SourceBytes, prepared.DecodeMs, prepared.CompressMs, uploadTimer.Elapsed.TotalMilliseconds);
        return texture;
    }

    /// <summary>
    /// Loads an image from disk into a compressed, mip-mapped <see cref="Texture2D"/>. Repeated calls
    /// with the same path and options return the already-loaded texture.
    /// </summary>
    public static Texture2D Load(string path, TextureOptions options = default, bool managed = true)
    {
        // A hit returns the shared registered texture, even when managed is false.
        var key = CacheKey(path, options);
        if (_textures.TryGetValue(key, out var cached))
            return cached;

        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            Logger.Warn($"[TextureLibrary] Texture not found: {path}");
            return null;
        }

        var compress = !ConfigMgr.DevEnables(eDevOpts.NoCompress);
        var mipChain = options.Mipmaps || compress;

        var decodeTimer = Stopwatch.StartNew();

        var bytes = File.ReadAllBytes(fullPath);
        // LoadImage resizes this 2x2 placeholder to the image's dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, options.Mipmaps, options.Linear);
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

        // The pixels stay readable while mipmaps or compression still need them.
        if (!ImageConversion.LoadImage(texture, bytes, markNonReadable: !mipChain))
        {
            Logger.Warn($"[TextureLibrary] Failed to decode image: {path}");
            Object.Destroy(texture);
            return null;
        }

        if (options.Mipmaps)
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: !compress);

        var decodeMs = decodeTimer.Elapsed.TotalMilliseconds;
        var compressMs = 0d;

        if (compress)
        {
            // Restarting means compressMs excludes decode time.
            decodeTimer.Restart();
            TryCompress(texture, path);
            // Compress leaves the data readable. This Apply uploads the result and frees the CPU
            // copy.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            compressMs = decodeTimer.Elapsed.TotalMilliseconds;
        }

        texture.name = Path.GetFileNameWithoutExtension(fullPath);

        // Unmanaged textures are neither cached nor swept, but they still count in the statistics.
        if (managed)
            Register(key, texture);

        Record(texture, bytes.Length, decodeMs, compressMs, 0);

        return texture;
    }

    private static void Register(string key, Texture2D texture)
    {
        _textures[key] = texture;

        var vram = EstimateVramBytes(texture);
        _vramBytes[key] = vram;
        ResidentVramBytes += vram;

        // Unused until something acquires it and then swept, so a
        // fallback load that never gets applied does not linger.
        if (!_holders.ContainsKey(key))
            _idleSince[key] = Time.realtimeSinceStartup;
    }

    private static void Record(Texture2D texture, int sourceBytes, double decodeMs, double compressMs, double uploadMs)
    {
        LoadedCount++;
        BytesRead += sourceBytes;
        DecodeMs += decodeMs;
        CompressMs += compressMs;
        UploadMs += uploadMs;
        // Cumulative over every load, including unmanaged and already destroyed textures, unlike
        // ResidentVramBytes.
        EstimatedVramBytes += EstimateVramBytes(texture);

        if (texture.format is TextureFormat.DXT1 or TextureFormat.DXT5)
            CompressedCount++;

        if (ConfigMgr.Debug)
            Logger.Debug(
                $"[TextureLibrary] '{texture.name}' {texture.width}x{texture.height} {texture.format} mips={texture.mipmapCount} " +
                $"decode={decodeMs:F1}ms compress={compressMs:F1}ms upload={uploadMs:F1}ms " +
                $"(resident {ResidentCount}, ~{ResidentVramBytes / 1024.0 / 1024.0:F0} MB)");
    }

    private static void TryCompress(Texture2D texture, string path)
    {
        // DXT needs dimensions divisible by 4.
        if (texture.width % 4 != 0 || texture.height % 4 != 0)
        {
            Logger.Warn($"[TextureLibrary] Not compressing '{path}': {texture.width}x{texture.height} is not a multiple of 4.");
            return;
        }

        // Unity picks DXT1 when there is no alpha channel and DXT5 otherwise.
        texture.Compress(highQuality: true);

        // Validate right away so an unexpected format is reported here.
        switch (texture.format)
        {
            case TextureFormat.DXT1 or TextureFormat.DXT5:
                break;
            default:
                Logger.Warn($"[TextureLibrary] Compress() left '{path}' as {texture.format}.");
                break;
        }
}

    /// <summary>
    /// Rough VRAM footprint for logging only. Mip chains add roughly a third on top of the base level.
    /// </summary>
    private static long EstimateVramBytes(Texture2D texture)
    {
        // Example: 1024x1024 DXT1 is 1024*1024*4/8 = 524,288 bytes, or 699,050 with mips. Unlisted
        // formats count as 32 bits.
        var bitsPerTexel = texture.format switch
        {
            TextureFormat.DXT1 => 4.0,
            TextureFormat.DXT5 => 8.0,
            TextureFormat.RGB24 => 24.0,
            _ => 32.0
        };

        var bytes = (double)texture.width * texture.height * bitsPerTexel / 8.0;
        if (texture.mipmapCount > 1)
            bytes *= 4.0 / 3.0;

        return (long)bytes;
    }

    public static void Unload(string path, TextureOptions options = default)
    {
        var key = CacheKey(path, options);
        // Dropping the holders outright makes later Release calls for this key return early.
        _holders.Remove(key);
        _idleSince.Remove(key);
        Destroy(key);
    }

    public static void UnloadAll()
    {
        // The statistics counters are left unchanged.
        foreach (var texture in _textures.Values)
            Object.Destroy(texture);

        _textures.Clear();
        _vramBytes.Clear();
        _holders.Clear();
        _idleSince.Clear();
        ResidentVramBytes = 0;
    }

    /// <summary>
    /// Produces the normalized path followed by, for example, "|l=False|m=True".
    /// </summary>
    internal static string CacheKey(string path, TextureOptions options) =>
        $"{NormalizePath(path)}|l={options.Linear}|m={options.Mipmaps}";

    /// <summary>
    /// Full path and lowercase, so relative and differently cased spellings of one file share a
    /// cache entry.
    /// </summary>
    internal static string NormalizePath(string path) =>
        Path.GetFullPath(path).ToLowerInvariant();
}
