// Stand-in for the BepInEx loader's plugin API (BepInPlugin, BaseUnityPlugin, ConfigFile,
// ConfigEntry, ManualLogSource, Paths): only the members this project, its example and its tests
// call. Settings are read from "Key = Value" lines under "[Section]" in <ConfigPath>/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped in this stub; BepInEx keeps it on the attribute as a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq && eq > 0)
                    _values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (_values.TryGetValue((section, key), out var text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text); }
                catch (Exception) { }
            }
            return new ConfigEntry<T>(value);
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(T value) { _value = value; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // Setting a value here only raises SettingChanged and writes nothing; BepInEx by
                // default saves the config file on every set, and its Bind also writes missing
                // keys with their defaults, which this stub never does.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_source}] {data}");
    }
}
