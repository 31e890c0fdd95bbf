using System.IO.Compression;
using System.Reflection;
using System.Text;
using Host;

// The plug-in and the game stand-in are process-wide, so tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Skins.Tests;

/// <summary>
/// One game started in-process by the host stand-in, in a fresh folder, with its log captured.
/// </summary>
public static class World
{
    public static readonly string Root = Directory.CreateTempSubdirectory("skins-tests-").FullName;
    public static string AppData => Path.Combine(Root, "appdata");
    public static string DataFolder => Path.Combine(AppData, "io.zallerex.gtfo.Skins");
    public static string SkinsFolder => Path.Combine(DataFolder, "skins");
    public static string ProfileSkinsFolder => Path.Combine(Root, "BepInEx", "Assets", "Skins");
    private static readonly StringBuilder LogText = new();
    private static readonly object StartLock = new();
    private static bool _started;

    public static string Log { get { lock (LogText) return LogText.ToString(); } }

    /// <summary>Starts the game once; <paramref name="beforeStart"/> lays out files of the first start only.</summary>
    public static void Start(Action beforeStart = null)
    {
        lock (StartLock)
        {
            if (_started) return;
            _started = true;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Directory.CreateDirectory(SkinsFolder);
            Directory.CreateDirectory(ProfileSkinsFolder);
            beforeStart?.Invoke();
            Console.SetOut(new Tee(Console.Out));
            GameHost.Start(Path.Combine(Root, "BepInEx"));
        }
    }

    /// <summary>Steps frames of the game.</summary>
    public static void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++) GameHost.Frame();
    }

    /// <summary>Sets a Skins.cfg entry of ConfigMgr in memory only (the file and its watcher stay still); returns the value it had.</summary>
    public static T Setting<T>(string entry, T value)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        var conf = typeof(Config.ConfigMgr).GetField(entry, flags)!.GetValue(null)!;
        var e = conf.GetType().GetField("_entry", flags)!.GetValue(conf)!;
        var field = e.GetType().GetField("_value", flags)!;
        var old = (T)field.GetValue(e);
        field.SetValue(e, value);
        return old;
    }

    /// <summary>Writes a skin group folder: its manifest and target files (name to JSON).</summary>
    public static string Group(string folder, string guid, string filterGroups = "[]", params (string File, string Json)[] files)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "manifest.skingroup.json"),
            $$"""{"name": "{{guid}} name", "author": "tester", "guid": "{{guid}}", "filterGroups": {{filterGroups}}}""");
        foreach (var (file, json) in files) File.WriteAllText(Path.Combine(folder, file), json);
        return folder;
    }

    /// <summary>A filter group list matching one offline gear id.</summary>
    public static string ForGear(uint id) => $$"""[{"filters": [{"type": "OfflineGearPersistentID", "value": "{{id}}"}]}]""";

    /// <summary>Writes an RGBA PNG of one colour.</summary>
    public static void Png(string path, int width, int height, byte r, byte g, byte b, byte a = 255)
    {
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width; x++) raw.Write(new[] { r, g, b, a });
        }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
        using var f = File.Create(path);
        f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(f, "IHDR", [.. BE(width), .. BE(height), 8, 6, 0, 0, 0]);
        Chunk(f, "IDAT", z.ToArray());
        Chunk(f, "IEND", []);
    }

    private static byte[] BE(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    private static void Chunk(Stream s, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        s.Write(BE(data.Length));
        s.Write(body);
        s.Write(BE((int)Crc(body)));
    }

    private static uint Crc(byte[] data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    private sealed class Tee(TextWriter inner) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char value) { lock (LogText) LogText.Append(value); inner.Write(value); }
        public override void WriteLine(string value) { lock (LogText) LogText.AppendLine(value); inner.WriteLine(value); }
    }
}
