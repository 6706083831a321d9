// Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in attributes, the logger and
// config file that the loader hands a plug-in before Awake, keyboard shortcuts and UnityInput. No loading of .cfg files.
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// The version string is ignored here, whereas BepInEx's attribute parses it into a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility : Attribute { public BepInIncompatibility(string IncompatibilityGUID) { } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public sealed class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();
        public bool GetKey(KeyCode key) => Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public ConfigFile(string configPath) => ConfigFilePath = configPath;
        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Every call adds a new entry in this stub, even for a section and key already bound.
        /// BepInEx instead returns the existing entry and takes a value loaded from the .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries.Add(entry);
            return entry;
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            // Writes only the description line and "key = value". BepInEx's file also lists the
            // setting type, default value and acceptable values.
            File.WriteAllLines(ConfigFilePath, entries.GroupBy(e => e.Section).SelectMany(section => section
                .SelectMany(e => new[] { "## " + e.Description.Description, e.Key + " = " + e.BoxedValue, "" }).Prepend("[" + section.Key + "]")));
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; Description = description; Value = defaultValue;
        }
        public T Value
        {
            get => value;
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        public override object BoxedValue => Value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues) => values = acceptableValues;
        public override object Clamp(object value) => values.Contains((T)value) ? value : values[0];
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = modifiers.Prepend(mainKey).ToArray();
        /// <summary>
        /// Only the main key being down and the listed modifiers being held are checked, with no
        /// check that other modifier keys are up.
        /// </summary>
        public bool IsDown() => UnityInput.Current.GetKeyDown(keys[0]) && keys.Skip(1).All(UnityInput.Current.GetKey);
        public override string ToString() => string.Join(" + ", keys);
    }
}
