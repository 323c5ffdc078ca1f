// Stand-in for the BepInEx mod loader: a small working replacement, written from the plug-in's
// calls, for its plug-in attributes, its plug-in base class, its configuration files and the
// loader's step that puts each plug-in on a game object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo {
        public BepInPlugin Metadata { get; internal set; }
    }

    /// <summary>The folder that holds each plug-in's .cfg file; whoever starts the loader sets it.</summary>
    public static class Paths {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin() {
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
        }
    }

    public static class Utility {
        public static bool IsNullOrWhiteSpace(string self) => string.IsNullOrWhiteSpace(self);
    }

    public static class Chainloader {
        /// <summary>Puts each [BepInPlugin] class of the assembly on a game object of its own, which runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly) {
            // Each plug-in gets a game object of its own here, and any [BepInProcess] limit is
            // ignored; the BepInEx chainloader puts every plug-in on its one manager object and
            // skips plug-ins whose process names do not match the game.
            return assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => {
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    Debug.Log("Loading [" + meta.Name + " " + meta.Version + "]");
                    return (BaseUnityPlugin)new GameObject(t.FullName).AddComponent(t);
                })
                .ToList();
        }
    }
}

namespace BepInEx.Configuration {
    public class ConfigDefinition {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public class ConfigDescription {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T> {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// An empty list is accepted here and fails only when Clamp reads its first value; BepInEx
        /// throws at construction when no value is given.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }

    public class SettingChangedEventArgs : EventArgs {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description) {
            ConfigFile = configFile;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>
        /// A value that cannot be converted throws out of this method, and so out of Bind or
        /// Reload; BepInEx catches the failure, logs a warning and keeps the entry's value.
        /// </summary>
        public void SetSerializedValue(string value) {
            Type type = DefaultValue.GetType();
            BoxedValue = type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                : type == typeof(string) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        internal static string Serialize(object value) {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A setting whose value is kept to its acceptable values, saved, and announced when it changes.</summary>
    public class ConfigEntry<T> : ConfigEntryBase {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, defaultValue, description) {
            _value = defaultValue;
        }

        public T Value {
            get => _value;
            set {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(clamped, _value)) return;
                _value = clamped;
                // Every change saves the file here; BepInEx saves only while the file's
                // SaveOnConfigSet is on, and also raises the file's own SettingChanged event.
                ConfigFile.Save();
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A plug-in's .cfg file: sections of "Key = value" lines, each under its description and
    /// default. Values found in the file are given to the entries bound under their section and key.
    /// </summary>
    public class ConfigFile {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> fileValues = new Dictionary<string, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath) {
            ConfigFilePath = configPath;
            Reload();
        }

        public ConfigEntryBase this[string section, string key] => entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
            if (this[section, key] is ConfigEntry<T> bound) return bound;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            if (fileValues.TryGetValue(section + "\n" + key, out string saved)) entry.SetSerializedValue(saved);
            Save();
            return entry;
        }

        public void Reload() {
            fileValues = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim())) {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("=")) {
                    string[] pair = line.Split(new[] { '=' }, 2);
                    fileValues[section + "\n" + pair[0].Trim()] = pair[1].Trim();
                }
            }
            foreach (ConfigEntryBase entry in entries.ToList()) {
                if (fileValues.TryGetValue(entry.Definition.Section + "\n" + entry.Definition.Key, out string saved)) entry.SetSerializedValue(saved);
            }
        }

        /// <summary>
        /// Only bound entries are written, so a value read from the file under a key with no entry
        /// is lost at the next save; BepInEx writes such orphaned values back.
        /// </summary>
        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            List<string> lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Definition.Section)) {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section) {
                    lines.Add("");
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    /// <summary>A main key and the modifiers held with it, written as text such as "T + LeftAlt".</summary>
    public struct KeyboardShortcut {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        /// <summary>True while the main key and every modifier are held.</summary>
        public bool IsPressed() => Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// Text that does not parse as key names throws here; BepInEx logs an error and gives
        /// KeyboardShortcut.Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text) {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
