// Stand-in for BepInEx, the mod loader that loads SteadyCrew: plug-in attributes, the chainloader's
// plug-in list and load step, the .cfg config file and the log. Not the loader itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates the BepInEx loader: a plug-in's constructor reads its BepInPlugin attribute to name
    /// its logger and its GUID.cfg config, and Chainloader.Load registers it by GUID and adds it to
    /// one manager object kept across scene loads. Each Bind converts the text read from the file
    /// or takes the default, clamps it and rewrites the file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        /// <summary>
        /// BepInEx keeps the flags in a Flags property; this stub drops them.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject;

        // The loader's part for one plug-in: its PluginInfo, the manager object, the component.
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            var info = new PluginInfo { Metadata = typeof(T).GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            T plugin = ManagerObject.AddComponent<T>();
            info.Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T min, T max) { this.min = min; this.max = max; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
        public override string Describe() { return "From " + min + " to " + max; }
    }

    public class ConfigDescription
    {
        public string Description;
        public AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract string Text { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T Value
        {
            get { return value; }
            // Setting Value here only clamps it, while BepInEx also raises SettingChanged and,
            // with SaveOnConfigSet on by default, saves the file.
            set { this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }
        public override string Text { get { return Convert.ToString(value, CultureInfo.InvariantCulture); } }
    }

    // A .cfg file: "[Section]" and "Key = value" lines; every bound entry is written back with its description.
    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<string, string> read = new Dictionary<string, string>();

        // The values in the file are read once, before any entry is bound and written back.
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string at = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) at = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    string[] kv = line.Split(new[] { '=' }, 2);
                    read[at + "." + kv[0].Trim()] = kv[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, written twice, where
        /// BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description };
            entry.Value = read.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            var sb = new StringBuilder();
            string at = null;
            foreach (ConfigEntryBase e in entries)
            {
                if (e.Section != at) sb.Append(at == null ? "" : "\n").Append('[').Append(at = e.Section).Append("]\n");
                sb.Append("\n## ").Append(e.Description.Description).Append('\n');
                if (e.Description.AcceptableValues != null) sb.Append("# Acceptable value range: ").Append(e.Description.AcceptableValues.Describe()).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(e.Text).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    // Writes "[Level: Source] text" lines to standard output and keeps them for the tests.
    public class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();
        public readonly string SourceName;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Log(string level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}
