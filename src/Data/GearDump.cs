/*
 * Keeps a JSON file in the mod data folder listing each material seen on gear, with its shader,
 * texture names and the gears it appeared on. Load reads the file and rebuilds an in-memory index
 * keyed by material name plus texture assignments. RecordMaterial finds or adds an entry through
 * that index, appends a gear reference when it is new, and marks the data dirty. TryFlush writes
 * the whole file at most once per 15 seconds unless forced, so FlushNow is needed to save changes
 * made during the cooldown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using Skins.Utils;

namespace Skins.Data;

public class GearDumpFile
{
    [JsonProperty("version")] public string Version { get; set; } = Plugin.VERSION;
    [JsonProperty("updatedAt")] public string UpdatedAt { get; set; } = DateTime.UtcNow.ToString("o");
    [JsonProperty("materials")] public List<GearDumpMaterial> Materials { get; set; } = new();
}

public class GearDumpMaterial
{
    [JsonProperty("materialName")] public string MaterialName { get; set; } = "";
    [JsonProperty("shaderName")]   public string ShaderName   { get; set; } = "";
    [JsonProperty("textures")]     public Dictionary<string, string?> Textures { get; set; } = new();
    [JsonProperty("seenOnGears")]  public List<GearDumpGearRef> SeenOnGears { get; set; } = new();
}

public class GearDumpGearRef
{
    [JsonProperty("offlineGearId")] public uint   OfflineGearId { get; set; }
    [JsonProperty("name")]          public string Name        { get; set; } = "";
    [JsonProperty("rundownName")]   public string RundownName { get; set; } = ModData.VanillaRundownKey;
}

public static class GearDump
{
    public const string FileName = "internal_data_gear_dump.json";

    /// <summary>
    /// Builds the index key from the material name and its non-null textures, sorted by property
    /// name, so the same assignments give the same key in any order; for example material M with
    /// _MainTex=a and _BumpMap=b gives "M|_BumpMap=b,_MainTex=a".
    /// </summary>
    private static string MakeKey(string materialName, Dictionary<string, string> textures)
    {
        string texString = string.Join(",",
            textures.Where(kvp => kvp.Value != null)
                    .OrderBy(kvp => kvp.Key)
                    .Select(kvp => kvp.Key + "=" + kvp.Value));

        return materialName + "|" + texString;
    }

    static GearDumpFile _current = new();
    static readonly Dictionary<string, GearDumpMaterial> Index = new();

    static bool      _dirty    = false;
    static DateTime  _nextAllowedFlush = DateTime.MinValue;
    static readonly TimeSpan FlushCooldown = TimeSpan.FromSeconds(15);

    public static void Load()
    {
        Index.Clear();
        
        var path = Path.Combine(ModData.DataFolder, FileName);
        if (!File.Exists(path))
        {
            _current = new GearDumpFile();
            return;
        }

        try
        {
            _current = JsonUtils.DeserializeFromFile<GearDumpFile>(path) ?? new GearDumpFile();

            foreach (var m in _current.Materials)
            {
                var key = MakeKey(m.MaterialName, m.Textures!);
                // TryAdd keeps the first entry when two stored materials produce the same key;
                // later duplicates stay in the file but cannot be reached through the index.
                Index.TryAdd(key, m);
            }
            
            Logger.Info($"[GearDump] Loaded {_current.Materials.Count} material(s) from '{path}'");
        }
        catch (Exception ex)
        {
            Logger.Error("[GearDump] Failed to load: " + ex.Message);
            _current = new GearDumpFile();
        }
    }

    public static void RecordMaterial(
        string materialName,
        string shaderName,
        Dictionary<string, string?> textures,
        string gearName,
        uint offlineGearId,
        string rundownName)
    {
        var key = MakeKey(materialName, textures!);
        bool changed = false;

        if (!Index.TryGetValue(key, out var entry))
        {
            entry = new GearDumpMaterial
            {
                MaterialName = materialName,
                ShaderName   = shaderName,
                Textures     = textures
            };
            _current.Materials.Add(entry);
            Index[key] = entry;
            changed = true;
        }

        bool gearSeen;
        // A non-zero gear id identifies the gear within a rundown; id 0 means none was given, so
        // the gear name is compared instead.
        if (offlineGearId != 0)
            gearSeen = entry.SeenOnGears.Any(g => g.OfflineGearId == offlineGearId && g.RundownName == rundownName);
        else 
            gearSeen = entry.SeenOnGears.Any(g => g.Name == gearName && g.RundownName == rundownName);
        
        
        // A gear with an empty name is not added as a reference, but a newly created material
        // entry is still saved.
        if (!gearSeen && !string.IsNullOrEmpty(gearName))
        {
            entry.SeenOnGears.Add(new GearDumpGearRef
            {
                Name          = gearName,
                OfflineGearId = offlineGearId,
                RundownName   = rundownName
            });
            changed = true;
        }

        if (changed)
        {
            _dirty = true;
            TryFlush();
        }
    }

    private static void TryFlush(bool force = false)
    {
        if (!_dirty)
            return;
        var now = DateTime.UtcNow;
        // Unforced writes inside the cooldown return early with the data still dirty; the next
        // change after the cooldown, or FlushNow, saves them.
        if (!force && now < _nextAllowedFlush)
            return;

        _current.UpdatedAt = now.ToString("o");

        var path = Path.Combine(ModData.DataFolder, FileName);
        try
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(_current, Formatting.Indented));
            // Dirty is cleared and the cooldown restarted only after a successful write, so a
            // failed write is retried by the next flush.
            _dirty = false;
            _nextAllowedFlush = now + FlushCooldown;
            Logger.Info($"[GearDump] Saved {_current.Materials.Count} material(s)");
        }
        catch (Exception ex)
        {
            Logger.Error("[GearDump] Failed to write: " + ex.Message);
        }
    }

    public static void FlushNow() => TryFlush(force: true);
}
