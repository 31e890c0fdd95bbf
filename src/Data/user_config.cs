/*
 * Persists plugin settings and per-rundown skin settings to config.json in the data folder through
 * the PersistentConfig base.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Skins.Data;

public class UserConfig : PersistentConfig<UserConfig>
{
    public override string ConfigPath => Path.Combine(ModData.DataFolder, "config.json");

    /// <summary>
    /// Newtonsoft.Json serializes these internal properties because they carry JsonProperty.
    /// </summary>
    [JsonProperty("plugin_config")]
    internal PluginConfig PluginConfig { get; set; } = new();

    [JsonProperty("skins_config")]
    internal Dictionary<string, SkinConfig> SkinConfigs { get; set; } = new();

    /// <summary>
    /// This is keyed by ModData.RundownName, so it should be read after ModData.Initialize has set
    /// the rundown. The first read for a rundown creates an empty SkinConfig and calls Save
    /// immediately.
    /// </summary>
    [JsonIgnore]
    public SkinConfig CurrentSkinConfig => GetOrCreate(ModData.RundownName);

    private SkinConfig GetOrCreate(string rundownName)
    {
        if (!SkinConfigs.TryGetValue(rundownName, out var config))
        {
            config = new SkinConfig();
            SkinConfigs[rundownName] = config;
            Save();
        }
        return config;
    }
}

[JsonObject]
public class SkinConfig
{
    [JsonProperty("offline_gear")]
    public Dictionary<uint, string> OfflineGear { get; set; } = new();

    [JsonProperty("custom_compat")]
    public Dictionary<string, List<uint>> CustomCompat { get; set; } = new();
}

[JsonObject]
public class PluginConfig
{
    [JsonProperty("enable_mip_maps")]
    public bool EnableMipMaps { get; set; } = true;
}
