using System.IO;
using Newtonsoft.Json;
using Skins.Utils;

namespace Skins.Data;

/// <summary>
/// One JSON file per settings type T at its ConfigPath. Instance is null until Load has run.
/// </summary>
public abstract class PersistentConfig<T> where T : PersistentConfig<T>, new()
{
    public static T? Instance { get; private set; }

    [JsonIgnore]
    public abstract string ConfigPath { get; }

    /// <summary>
    /// A missing file is written from a new T. A file that is not valid JSON keeps the current
    /// Instance and returns false.
    /// </summary>
    public static bool Load()
    {
        var path = new T().ConfigPath;
        if (!File.Exists(path))
        {
            Instance = new T();
            Save();
            return true;
        }

        try
        {
            Instance = JsonUtils.Deserialize<T>(File.ReadAllText(path)) ?? new T();
            return true;
        }
        catch (JsonException e)
        {
            Logger.Error($"[PersistentConfig] Failed to read '{path}': {e.Message}");
            return false;
        }
    }

    public static void Save()
    {
        if (Instance == null) return;
        File.WriteAllText(Instance.ConfigPath, JsonConvert.SerializeObject(Instance, Formatting.Indented, JsonUtils.Settings));
    }
}
