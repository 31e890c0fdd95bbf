// Stand-in for BepInEx 6 (IL2CPP): plug-in attributes, paths, chainloader, logging and the .cfg config file.
using System.Globalization;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string guid, DependencyFlags flags)
        {
            DependencyGUID = guid;
            Flags = flags;
        }
    }

    /// <summary>Folders of the BepInEx install; the host sets them.</summary>
    public static class Paths
    {
        /// <summary>
        /// In BepInEx these folders are set at startup. In this stub they stay null until the host
        /// assigns them.
        /// </summary>
        public static string ConfigPath { get; set; }
        public static string BepInExRootPath { get; set; }
    }

    public class PluginInfo
    {
        /// <summary>Path of the plug-in dll.</summary>
        public string Location { get; set; }
        public BepInPlugin Metadata { get; set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();
    }

    public class IL2CPPChainloader
    {
        /// <summary>
        /// In BepInEx the chainloader fills Plugins as it loads plug-ins. In this stub the
        /// dictionary starts empty and holds only what the host adds.
        /// </summary>
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();

        /// <summary>Loaded plug-ins by GUID.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Unity.IL2CPP.Logging
{
    // The plug-in only has a using for this namespace; a namespace exists across assemblies only if a type is in it.
    public static class NamespaceMarker
    {
    }
}

namespace BepInEx.Unity.IL2CPP.Utils.Collections
{
    public static class CollectionExtensions
    {
        public static Il2CppSystem.Collections.IEnumerator WrapToIl2Cpp(this System.Collections.IEnumerator e) => new(e);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogFatal(object data) => Write("Fatal", data);

        /// <summary>
        /// BepInEx passes each log entry to its registered listeners, such as the console and the
        /// disk log. This stub writes straight to the console output and has no listeners.
        /// </summary>
        private void Write(string level, object data)
            => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }

    public static class Logger
    {
        /// <summary>
        /// BepInEx also adds the new source to Logger.Sources, while this stub only creates it.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of sections and "Key = value" lines, really read and written.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly object _lock = new object();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file: section -> key -> text.
        private Dictionary<string, Dictionary<string, string>> _fileValues = new Dictionary<string, Dictionary<string, string>>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            _fileValues = ReadFile();
            if (saveOnInit)
                Save();
        }

        /// <summary>
        /// When the same section and key are bound again, BepInEx returns the entry already bound.
        /// This stub creates and stores a new entry on every call.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry;
            lock (_lock)
            {
                entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (TryGetFileText(section, key, out var text))
                    entry.SetFromText(text);
                _entries.Add(entry);
            }
            Save();
            return entry;
        }

        /// <summary>Reads the file again; each bound entry takes the file's value where it parses.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                _fileValues = ReadFile();
                foreach (var entry in _entries)
                    if (TryGetFileText(entry.Section, entry.Key, out var text))
                        entry.SetFromText(text);
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                var sections = _entries.Select(e => e.Section).Distinct().ToList();
                // Values in the file that no entry is bound to are kept, after the bound ones.
                sections.AddRange(_fileValues.Keys.Where(s => !sections.Contains(s)));
                foreach (var section in sections)
                {
                    if (sb.Length > 0)
                        sb.AppendLine();
                    sb.AppendLine($"[{section}]");
                    var bound = _entries.Where(e => e.Section == section).ToList();
                    foreach (var entry in bound)
                    {
                        sb.AppendLine();
                        foreach (var line in (entry.Description ?? "").Split('\n'))
                            sb.AppendLine("## " + line.TrimEnd('\r'));
                        sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                        sb.AppendLine("# Default value: " + ConfigEntryBase.ToText(entry.BoxedDefault));
                        sb.AppendLine($"{entry.Key} = {ConfigEntryBase.ToText(entry.BoxedValue)}");
                    }
                    if (_fileValues.TryGetValue(section, out var values))
                    {
                        foreach (var pair in values)
                        {
                            if (bound.Any(e => e.Key == pair.Key))
                                continue;
                            sb.AppendLine();
                            sb.AppendLine($"{pair.Key} = {pair.Value}");
                        }
                    }
                }
                try
                {
                    var folder = Path.GetDirectoryName(_path);
                    if (!string.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);
                    File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Console.WriteLine($"[ConfigFile] Could not write '{_path}': {e.Message}");
                }
            }
        }

        private bool TryGetFileText(string section, string key, out string text)
        {
            text = null;
            return _fileValues.TryGetValue(section, out var values) && values.TryGetValue(key, out text);
        }

        private Dictionary<string, Dictionary<string, string>> ReadFile()
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            string[] lines;
            try
            {
                if (!File.Exists(_path))
                    return result;
                lines = File.ReadAllLines(_path, Encoding.UTF8);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Console.WriteLine($"[ConfigFile] Could not read '{_path}': {e.Message}");
                return result;
            }

            string section = "";
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                if (!result.TryGetValue(section, out var values))
                    result[section] = values = new Dictionary<string, string>();
                values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return result;
        }
    }

    /// <summary>What the file needs of an entry without knowing its type.</summary>
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract object BoxedDefault { get; }

        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        /// <summary>Sets the value from the file's text; text that does not parse leaves it as it is.</summary>
        internal abstract void SetFromText(string text);

        internal static string ToText(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        /// <summary>
        /// BepInEx's converter reads many more types. Here only string, enums, int, bool and float
        /// parse, so a setting of any other type keeps its default.
        /// </summary>
        internal static bool TryParse(Type type, string text, out object value)
        {
            value = null;
            if (type == typeof(string))
                value = text;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out var e))
                value = e;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                value = i;
            else if (type == typeof(bool) && bool.TryParse(text, out var b))
                value = b;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                value = f;
            return value != null;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        public T DefaultValue { get; }
        internal override Type SettingType => typeof(T);
        internal override object BoxedDefault => DefaultValue;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            _file = file;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        /// <summary>Setting the value saves the file.</summary>
        public T Value
        {
            get => _value;
            // BepInEx's setter ignores a value equal to the current one and raises SettingChanged.
            // This stub has no event and saves the file on every set.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void SetFromText(string text)
        {
            if (TryParse(typeof(T), text, out var parsed))
                _value = (T)parsed;
        }
    }
}
