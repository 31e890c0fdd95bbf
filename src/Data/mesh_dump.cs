/*
 * Keeps an in-memory record of which meshes were seen on which materials and gears, mirrored to a
 * JSON file in the data folder. Load replaces the record from disk and rebuilds the name lookup.
 * RecordMesh adds only facts not yet present and then asks for a save. Saves are throttled to one
 * per fifteen seconds unless forced. Load should run before any recording, because it replaces the
 * record and discards anything recorded earlier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Skins.Utils;

namespace Skins.Data;

/// <summary>
/// Manages the mesh dump JSON file (internal_data_mesh_dump.json).
/// Written incrementally as meshes are recorded.
/// </summary>
public static class MeshDump
{
    public const string FileName = "internal_data_mesh_dump.json";

    private static MeshDumpFile _current = new();
    private static bool _dirty = false;
    private static DateTime _nextAllowedFlush = DateTime.MinValue;
    private static readonly TimeSpan FlushCooldown = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Maps each mesh name to its entry inside _current.Meshes, so lookups update the same objects
    /// that get serialized.
    /// </summary>
    private static readonly Dictionary<string, MeshDumpEntry> Index = new();

    public static void Load()
    {
        Index.Clear();
        var path = Path.Combine(ModData.DataFolder, FileName);
        if (!File.Exists(path))
        {
            _current = new MeshDumpFile();
            return;
        }

        try
        {
            _current = JsonUtils.DeserializeFromFile<MeshDumpFile>(path) ?? new MeshDumpFile();
            foreach (var entry in _current.Meshes)
                Index.TryAdd(entry.MeshName, entry);
            Logger.Info($"[MeshDump] Loaded {_current.Meshes.Count} mesh(es) from '{path}'");
        }
        catch (Exception ex)
        {
            Logger.Error($"[MeshDump] Failed to load: {ex.Message}");
            _current = new MeshDumpFile();
        }
    }

    /// <summary>
    /// Record that <paramref name="meshName"/> was applied to
    /// <paramref name="materialName"/> on gear <paramref name="gearName"/>.
    /// Creates the mesh entry if needed. No-op if already present.
    /// </summary>
    public static void RecordMesh(string meshName, string materialName, string gearName, uint offlineGearId, string rundownName)
    {
        var changed = false;

        if (!Index.TryGetValue(meshName, out var entry))
        {
            entry = new MeshDumpEntry { MeshName = meshName };
            _current.Meshes.Add(entry);
            Index[meshName] = entry;
            changed = true;
        }

        if (!entry.SeenOnMaterials.Contains(materialName))
        {
            entry.SeenOnMaterials.Add(materialName);
            changed = true;
        }

        // A gear is matched by offline gear id when the id is non-zero and by name otherwise,
        // always within the same rundown. So id 7 seen in two rundowns gives two refs, while id 0
        // falls back to comparing names.
        var gearRefChanged = offlineGearId != 0
            ? !entry.SeenOnGears.Any(g => g.OfflineGearId == offlineGearId && g.RundownName == rundownName)
            : !entry.SeenOnGears.Any(g => g.Name == gearName && g.RundownName == rundownName);
        // Refs with an empty or null gear name are never stored, though the mesh entry and
        // material may still be recorded.
        if (gearRefChanged && !string.IsNullOrEmpty(gearName))
        {
            entry.SeenOnGears.Add(new MeshDumpGearRef
            {
                Name = gearName,
                OfflineGearId = offlineGearId,
                RundownName = rundownName
            });
            changed = true;
        }

        if (changed)
        {
            _dirty = true;
            TryFlush();
        }
    }

    /// <summary>
    /// Changes made inside the cooldown stay only in memory, marked dirty, until a later RecordMesh
    /// after the cooldown or a FlushNow call writes them. A failed write leaves the flag set and
    /// the cooldown unchanged, so the next attempt retries immediately.
    /// </summary>
    private static void TryFlush(bool force = false)
    {
        if (!_dirty) return;
        var now = DateTime.UtcNow;
        if (!force && now < _nextAllowedFlush) return;
        _current.UpdatedAt = now.ToString("o");
        var path = Path.Combine(ModData.DataFolder, FileName);
        try
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(_current, Formatting.Indented));
            _dirty = false;
            _nextAllowedFlush = now + FlushCooldown;
            Logger.Info($"[MeshDump] Saved {_current.Meshes.Count} mesh(es)");
        }
        catch (Exception ex)
        {
            Logger.Error($"[MeshDump] Failed to write: {ex.Message}");
        }
    }

    /// <summary>Force flush ignoring cooldown.</summary>
    public static void FlushNow() => TryFlush(force: true);
}

public class MeshDumpFile
{
    [JsonProperty("version")] public string Version { get; set; } = Plugin.VERSION;
    [JsonProperty("updatedAt")] public string UpdatedAt { get; set; } = System.DateTime.UtcNow.ToString("o");
    [JsonProperty("meshes")] public List<MeshDumpEntry> Meshes { get; set; } = new();
}

public class MeshDumpEntry
{
    [JsonProperty("meshName")] public string MeshName { get; set; } = "";
    [JsonProperty("seenOnGears")] public List<MeshDumpGearRef> SeenOnGears { get; set; } = new();
    [JsonProperty("seenOnMaterials")] public List<string> SeenOnMaterials { get; set; } = new();
}

public class MeshDumpGearRef
{
    /// <summary>
    /// A value of zero makes RecordMesh match this ref by name instead of by id.
    /// </summary>
    [JsonProperty("offlineGearId")] public uint OfflineGearId { get; set; } = 0;
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("rundownName")] public string RundownName { get; set; } = ModData.VanillaRundownKey;
}
