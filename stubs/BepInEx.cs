// Stand-in for the BepInEx plug-in loader, written from this mod's callers: the plug-in base class,
// its attribute, the config folder, a .cfg file of bound entries and the log source the plug-in hands on.
using System;
using System.Collections.Generic;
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

    public sealed class PluginInfo
    {
        public string Location { get; set; } = "";
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host sets it before plug-ins wake.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>What the loader knows of the next plug-in it wakes: the host sets Location here.</summary>
        public static string NextLocation = "";
        private ConfigFile config;
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            Info = new PluginInfo { Location = NextLocation, Metadata = metadata };
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>
        /// The source name is dropped and the class has no logging methods in this stub, unlike
        /// BepInEx, whose ManualLogSource keeps the name as SourceName and passes messages to its
        /// log listeners.
        /// </summary>
        public ManualLogSource(string sourceName) { }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private T value;
        public string Section { get; }
        public string Key { get; }
        public T DefaultValue { get; }
        public string Description { get; }
        public T Value
        {
            get => value;
            // Setting a value raises no SettingChanged event in this stub, unlike BepInEx, where
            // both the entry and its config file raise one.
            set { this.value = value; if (file.SaveOnConfigSet) file.Save(); }
        }
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description, T value)
        {
            this.file = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description; this.value = value;
        }
        internal string Text => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A .cfg file of [Section] headers and Key = Value lines. Bind reads a stored value when the
    /// file holds one, else the default, and the file is written back when asked to save.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> entries = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    {
                        int split = line.IndexOf('=');
                        stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                    }
                }
            }
            if (saveOnInit) Save();
        }

        /// <summary>
        /// Binding the same section and key again makes a new entry here that replaces the old one,
        /// unlike BepInEx, which hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            T value = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, value);
            entries.RemoveAll(e => e.Section == section && e.Key == key);
            entries.Add((section, key, description, () => entry.Text));
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            foreach (var (section, key, _, text) in entries) stored[(section, key)] = text();
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in stored.GroupBy(pair => pair.Key.Item1))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var pair in group)
                {
                    var description = entries.FirstOrDefault(e => e.Section == group.Key && e.Key == pair.Key.Item2).Description;
                    if (!string.IsNullOrEmpty(description)) writer.WriteLine("# " + description);
                    writer.WriteLine($"{pair.Key.Item2} = {pair.Value}");
                }
                writer.WriteLine();
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    // The loader's bootstrap namespace; the mod only imports it.
    public static class Chainloader { }
}
