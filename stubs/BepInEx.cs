// Stand-in for BepInEx, the mod loader: the plugin base class and attribute, its paths, the log,
// the config file, and StandInLoader, which does the loader's part for one plugin.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    /// <summary>The loader's part: a fresh world, the game's folders, and the plugin on its manager object.</summary>
    public static class StandInLoader
    {
        public static T Start<T>(string gameDirectory) where T : BaseUnityPlugin
        {
            Engine.Reset();
            Paths.PluginPath = Directory.CreateDirectory(Path.Combine(gameDirectory, "BepInEx", "plugins")).FullName;
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(gameDirectory, "BepInEx", "config")).FullName;
            Jotunn.Managers.PrefabManager.Reset();
            Jotunn.Managers.PieceManager.Reset();
            return new GameObject("BepInEx_Manager").AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// This writes straight to standard output as [Level:Source], whereas the real log source
        /// hands messages to the loader's log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The real range throws when the minimum is not below the maximum; this one accepts any
        /// pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        internal override string Describe() => $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. The real entry also clamps it to its acceptable
        /// values, raises SettingChanged and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// A file of [Section] headers and Key = Value lines. Bind takes the value in the file, else
    /// the default, clamps it, and writes the whole file back so that a person can edit it.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_fileValues = new();
        private readonly List<(string Section, string Text)> m_entries = new();

        /// <summary>
        /// saveOnInit is ignored here, so nothing is written until the first Bind; the real file
        /// saves at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            string section = "";
            foreach (string raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call adds a fresh entry and text block, even for a key that is already bound; the
        /// real file returns the existing entry for such a key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (m_fileValues.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // A value that does not parse is replaced by the default.
                }
            }
            if (configDescription.AcceptableValues != null)
            {
                value = (T)configDescription.AcceptableValues.Clamp(value);
            }
            var entry = new ConfigEntry<T> { Value = value };
            string range = configDescription.AcceptableValues != null ? configDescription.AcceptableValues.Describe() + "\n" : "";
            m_entries.Add((section, $"## {configDescription.Description}\n# Setting type: {typeof(T).Name}\n# Default value: {Format(defaultValue)}\n{range}{key} = {Format(value)}\n"));
            Save();
            return entry;
        }

        internal static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            var lines = new List<string>();
            foreach (IGrouping<string, (string Section, string Text)> section in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]\n");
                lines.AddRange(section.Select(e => e.Text));
            }
            File.WriteAllText(m_path, string.Join("\n", lines));
        }
    }
}
