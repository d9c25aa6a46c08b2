// Stand-in for BepInEx, the mod loader: the plug-in attributes, BaseUnityPlugin, configuration kept
// in memory, logging to the console, and the Chainloader, whose Start is the host's call that starts
// a plug-in as BepInEx would.
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
            => MinimumVersion = new Version(MinimumDependencyVersion);

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
            Logger = new ManualLogSource(Info.Metadata.Name);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Starts a plug-in type as BepInEx would: not at all when a hard dependency is missing or too
        /// old; otherwise created on a GameObject of its own (so its Awake runs) and recorded under
        /// its GUID. Destroying it runs its OnDestroy.
        /// </summary>
        public static BaseUnityPlugin Start(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (var need in type.GetCustomAttributes<BepInDependency>().Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency))
                if (!PluginInfos.TryGetValue(need.DependencyGUID, out var had) || !had.Instance || had.Metadata.Version < need.MinimumVersion)
                {
                    Console.WriteLine($"[Error  :   BepInEx] Could not load [{meta.Name} {meta.Version}] because it needs {need.DependencyGUID} {need.MinimumVersion}");
                    return null;
                }
            var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
            plugin.Info.Instance = plugin;
            return (PluginInfos[meta.GUID] = plugin.Info).Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        /// <summary>
        /// Only warnings exist here, written straight to the console; BepInEx's ManualLogSource has
        /// every level and hands messages to its log listeners.
        /// </summary>
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>One plug-in's settings, kept in memory.</summary>
    public class ConfigFile
    {
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Every setting bound, in order.</summary>
        public List<ConfigEntryBase> Entries { get; } = new();

        /// <summary>
        /// Binding a section and key that are already bound adds a second entry here; BepInEx
        /// instead returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            Entries.Add(entry);
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped here; BepInEx keeps it as Description and writes it
        /// beside the setting in the .cfg file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
            => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description)
        {
            Definition = definition;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, description)
        {
            _file = file;
            _value = defaultValue;
        }

        /// <summary>Kept within its acceptable values; a change is told to the file's SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                _file.OnSettingChanged(this);
            }
        }

        public override object BoxedValue => _value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, handed on to Lib.Harmony.</summary>
    public static class HarmonyX
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
