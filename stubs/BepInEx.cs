// Stand-in for BepInEx 6 (IL2CPP): the plug-in base, its config file and log, and a chainloader that loads a
// plug-in type as BepInEx does: make it, register it, call Load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public object Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin>
    {
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (metadata?.GUID ?? GetType().Name) + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }

    public sealed class IL2CPPChainloader : BepInEx.Bootstrap.BaseChainloader<BasePlugin>
    {
        public static IL2CPPChainloader Instance { get; } = new();

        /// <summary>Makes the plug-in, registers it under its GUID and calls its Load.</summary>
        public BasePlugin LoadPlugin(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{pluginType.Name} has no BepInPlugin attribute");
            var plugin = (BasePlugin)Activator.CreateInstance(pluginType);
            Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource
    {
        /// <summary>Every line any source has logged, in order.</summary>
        public static readonly List<string> Lines = new();

        public static event Action<string> Logged;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            // Each line is kept in the static Lines list and raised on the static Logged event,
            // unlike BepInEx, where a source raises its own LogEvent for the listeners registered
            // with the logger.
            lock (Lines) Lines.Add(line);
            Logged?.Invoke(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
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
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(T value, ConfigDescription description)
        {
            Description = description;
            Value = value;
        }

        public ConfigDescription Description { get; }

        public T Value
        {
            get => _value;
            // Setting a value here only clamps it, unlike BepInEx, where setting an entry's value
            // also raises its SettingChanged event and saves the config file.
            set => _value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    /// <summary>An ini file of "[Section]" heads and "Key = Value" lines, read when present.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) _read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Each call makes a new entry and nothing is written to disk, unlike BepInEx, which
        /// returns the entry already bound for the same section and key and saves newly bound
        /// entries to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = _read.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return new ConfigEntry<T>(value, description);
        }
    }
}
