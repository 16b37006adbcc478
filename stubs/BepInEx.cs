// Stand-in for the mod loader (BepInEx): plugin attribute and base class, a config file that a
// person can edit, and a console logger, written from what the plugin and its host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host may point it elsewhere before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    /// <summary>
    /// Base of every plugin. The loader adds the plugin class to a GameObject, so its Awake runs
    /// with Config and Logger ready.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        public event EventHandler SettingChanged;
        internal abstract string Serialized { get; }
        internal abstract bool TryLoad(string text);
        internal void RaiseChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            m_file = file;
            m_value = value;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value))
                    return;
                m_value = value;
                m_file.Save();
                RaiseChanged();
            }
        }

        internal override string Serialized =>
            m_value is bool b ? (b ? "true" : "false") : Convert.ToString(m_value, CultureInfo.InvariantCulture);

        /// <summary>Takes the file's text; false when it gives no new value.</summary>
        internal override bool TryLoad(string text)
        {
            T parsed;
            try
            {
                parsed = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text.Trim(), true)
                    : (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                return false;
            }
            if (EqualityComparer<T>.Default.Equals(m_value, parsed))
                return false;
            m_value = parsed;
            return true;
        }
    }

    /// <summary>
    /// A .cfg file of [Section] headers, "## description" comments and "Key = Value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_saved;
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            m_saved = ReadFile();
        }

        /// <summary>
        /// Each call adds a new entry, even for a section and key that are already bound. BepInEx
        /// instead returns the entry already bound there.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (m_saved.TryGetValue((section, key), out string saved))
                entry.TryLoad(saved);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Re-reads the file and raises SettingChanged on each entry whose value changed.</summary>
        public void Reload()
        {
            Dictionary<(string, string), string> values = ReadFile();
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (values.TryGetValue((entry.Section, entry.Key), out string text) && entry.TryLoad(text))
                    entry.RaiseChanged();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (ConfigEntryBase entry in section)
                {
                    // Writes only the description and the value. BepInEx also writes comment lines
                    // giving the setting's type and its default value.
                    lines.Add($"## {entry.Description}");
                    lines.Add($"{entry.Key} = {entry.Serialized}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath))
                return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Prints straight to the console. BepInEx instead hands log events to its registered
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
