// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in
// attributes, the plug-in base class, config files on disk and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable and relative by default here. In BepInEx the loader sets this path under its
        /// own folder in the game directory.
        /// </summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// Only the Info level exists, and it prints straight to the console. BepInEx sends log
        /// events to every registered listener, such as the console and the log file.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key;
        internal ConfigDescription description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file) => this.file = file;

        public T Value
        {
            get => value;
            set
            {
                this.value = description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
                file.Save();
            }
        }
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>A config file of "[Section]" headers and "Key = value" lines.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new();
        readonly List<ConfigEntryBase> entries = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                var section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.IndexOf('=') is var at && at > 0)
                        stored[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.section == section && e.key == key) is { } existing) return existing;
            var entry = new ConfigEntry<T>(this) { section = section, key = key, description = configDescription };
            entries.Add(entry);
            var value = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            entry.Value = value;
            return entry;
        }

        public void Save()
        {
            foreach (var e in entries) stored[(e.section, e.key)] = e.Text;
            var lines = new List<string>();
            foreach (var section in stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                lines.Add($"[{section}]");
                foreach (var pair in stored.Where(p => p.Key.Item1 == section))
                {
                    var entry = entries.FirstOrDefault(e => e.section == section && e.key == pair.Key.Item2);
                    // Each key gets only its description and its value. BepInEx also writes
                    // comment lines for the setting type, the default value and any acceptable
                    // range.
                    if (!string.IsNullOrEmpty(entry?.description?.Description)) lines.Add("## " + entry.description.Description);
                    lines.Add($"{pair.Key.Item2} = {pair.Value}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
