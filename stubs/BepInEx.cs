// Stand-in for the mod loader (BepInEx 5), which can't be had here: the plug-in attribute, the
// plug-in base class with its logger and config file, and nothing more than the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ManualLogSource Logger { get; }

        /// <summary>BepInEx/config/&lt;GUID&gt;.cfg under the running program's folder.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key;

        /// <summary>The value as the file holds it.</summary>
        internal abstract string Text { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value)
        {
            this.file = file;
            Section = section;
            Key = key;
            this.value = value;
        }

        /// <summary>Setting a new value writes the file, then raises the file's SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                file.OnSettingChanged();
            }
        }

        internal override string Text
        {
            get => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            set => this.value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>"[Section]" lines, then "Key = value" lines; lines that start with # are comments.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public event EventHandler SettingChanged;

        public ConfigFile(string path) => this.path = path;

        /// <summary>Takes the value from the file where the key is there, else the default, and writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            entries.Add(entry);
            Load(Read(), entry);
            Save();
            return entry;
        }

        /// <summary>Reads every bound entry from the file again, without raising SettingChanged.</summary>
        public void Reload()
        {
            var values = Read();
            foreach (var entry in entries) Load(values, entry);
        }

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                lines.AddRange(section.Select(e => $"{e.Key} = {e.Text}"));
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }

        private static void Load(Dictionary<(string, string), string> values, ConfigEntryBase entry)
        {
            if (values.TryGetValue((entry.Section, entry.Key), out var text)) entry.Text = text;
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(path)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>Writes one "[Level: Source] message" line a call to standard output.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
