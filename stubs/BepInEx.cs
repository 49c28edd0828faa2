// Stand-in for the BepInEx mod loader: the plugin attribute and base class, the loader that
// registers plugins, the log, and a config file that really reads, binds, saves and reloads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public static class Utility
    {
        public static readonly Encoding UTF8NoBom = new UTF8Encoding(false);
    }

    public class PluginInfo(BaseUnityPlugin instance)
    {
        public BaseUnityPlugin Instance { get; } = instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = [];
        static GameObject? manager;

        // Registers each [BepInPlugin] type of the assembly and adds it to the
        // one manager object, which wakes it.
        public static void Load(Assembly assembly)
        {
            if (manager == null) manager = new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin? metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || type.IsAbstract) continue;
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type)!;
                PluginInfos[metadata.GUID] = new PluginInfo(plugin);
                manager.Attach(plugin);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        void Log(string level, object data) => System.Console.WriteLine($"[{level} :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key) : IEquatable<ConfigDefinition>
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public bool Equals(ConfigDefinition? other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
    {
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        // Text of a value: bool, float (invariant), string, enum name, Color as
        // RRGGBBAA, KeyboardShortcut as "X + LeftAlt".
        internal string Text => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            Color c => ColorUtility.ToHtmlStringRGBA(c),
            var other => other.ToString()!
        };

        // A value that does not parse keeps the current one, with a warning.
        internal void SetText(string text)
        {
            Type type = BoxedValue.GetType();
            try
            {
                BoxedValue = type == typeof(bool) ? bool.Parse(text)
                    : type == typeof(float) ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : type == typeof(Color) ? (ColorUtility.TryParseHtmlString("#" + text, out Color c) ? c : throw new FormatException())
                    : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : throw new NotSupportedException(type.Name);
            }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                ConfigFile.Log.LogWarning($"{Definition} = '{text}' is not a valid {type.Name}; keeping {Text}");
            }
        }
    }

    public sealed class ConfigEntry<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(definition, description)
    {
        T value = defaultValue;

        public T Value
        {
            get => value;
            // Setting Value here only clamps and stores; BepInEx also raises SettingChanged and,
            // with SaveOnConfigSet on, saves the file, which this stub doesn't do.
            set => this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value!) : value;
        }

        public override object BoxedValue { get => Value!; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new("BepInEx");
        readonly List<ConfigEntryBase> entries = [];
        readonly Dictionary<ConfigDefinition, string> orphans = [];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => entries.Select(entry => entry.Definition).ToList();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Takes the file's value for the key, else the default, then saves.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.FirstOrDefault(entry => entry.Definition.Equals(definition)) is ConfigEntry<T> bound)
                return bound;
            var created = new ConfigEntry<T>(definition, defaultValue, configDescription);
            created.Value = defaultValue;
            entries.Add(created);
            if (orphans.Remove(definition, out string? text))
                created.SetText(text);
            Save();
            return created;
        }

        // Rereads the file into every bound entry; keys nothing binds are kept.
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and int equals)
                {
                    var definition = new ConfigDefinition(section, line[..equals].Trim());
                    string text = line[(equals + 1)..].Trim();
                    ConfigEntryBase? entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                    if (entry != null) entry.SetText(text);
                    else orphans[definition] = text;
                }
            }
        }

        // Sections sorted by name, each entry as its description then "Key = value".
        public void Save()
        {
            // Only each entry's description and value are written; the BepInEx file also has a
            // header line and comment lines giving each setting's type and default value.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            var all = entries.Select(e => (e.Definition, Description: e.Description.Description, e.Text))
                .Concat(orphans.Select(o => (Definition: o.Key, Description: "", Text: o.Value)));
            var output = new StringBuilder();
            foreach (var section in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                output.Append('[').Append(section.Key).Append("]\n");
                foreach (var (definition, description, text) in section)
                {
                    output.Append('\n');
                    if (description != "")
                        foreach (string line in description.Split('\n')) output.Append("## ").Append(line).Append('\n');
                    output.Append(definition.Key).Append(" = ").Append(text).Append('\n');
                }
                output.Append('\n');
            }
            File.WriteAllText(ConfigFilePath, output.ToString(), Utility.UTF8NoBom);
        }
    }

    public struct KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        public KeyCode MainKey { get; } = mainKey;
        public KeyCode[] Modifiers { get; } = modifiers;

        // Its key went down this frame with every modifier held.
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(key => Enum.Parse<KeyCode>(key.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }
    }
}
