// Stand-in for BepInEx, the mod loader, which cannot be had here: the plugin attribute and base
// class, settings kept in memory, and the loader's step that starts a plugin on its manager object.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The GUID, name and version are discarded in this stub; BepInEx keeps them on the
        /// attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new ConfigFile();
    }

    public static class Paths
    {
        /// <summary>
        /// This stub gives the program's own directory; BepInEx gives its plugins folder.
        /// </summary>
        public static string PluginPath => AppContext.BaseDirectory;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; } = new GameObject("BepInEx_Manager");

        /// <summary>Starts the plugin on the manager object, where its Awake runs at once.</summary>
        public static T Start<T>() where T : BaseUnityPlugin, new() => ManagerObject.AddComponent<T>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Host: every bound setting, as a configuration manager lists them.</summary>
        public IReadOnlyList<ConfigEntryBase> Entries => _entries;

        /// <summary>
        /// The section is ignored here, and binding the same key again adds a second entry. BepInEx
        /// keys settings by section and key and saves them to a .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(key, defaultValue, configDescription);
            _entries.Add(entry);
            return entry;
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
        // A value outside the list becomes the list's first.
        public override object Clamp(object value) => Array.IndexOf(AcceptableValues, value) >= 0 ? value : AcceptableValues[0];
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    public abstract class ConfigEntryBase
    {
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string key, T defaultValue, ConfigDescription description)
        {
            Key = key;
            Description = description;
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(value, _value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() => Convert.ToString(_value, CultureInfo.InvariantCulture);
        public override void SetSerializedValue(string value) => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}
