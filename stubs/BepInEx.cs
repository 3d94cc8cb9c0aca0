// Stand-in for the BepInEx mod loader, which these machines lack: only the members the plug-in
// calls. It does the loader's part of giving a plug-in its log and its settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The path here is relative to the working directory, which is why the tests create
            // BepInEx/config first; BepInEx builds it from its own config folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // Reads "Key = value" lines under "[Section]" headers; the file is never written.
    public class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// A value from the file is converted with Convert.ChangeType here, while BepInEx parses it
        /// with its own type converters and saves a missing key's default back to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }
}
