// Stand-in for BepInEx 5, the plug-in host that can't be had here: only the members that the
// plug-in, the target stand-in and the Host stand-in call, written from those calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        // <game folder>/BepInEx/config, set by the host before any plug-in is created.
        public static string ConfigPath { get; set; }
    }

    // A plain class: nothing in src/ calls UnityEngine.
    public abstract class BaseUnityPlugin
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path)
        {
            this.path = path;
        }

        // Returns the value the user wrote as "key = value" under [section]. Where the file or the
        // key is missing, it writes the section, the description as a comment and "key = default".
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && eq > 0 && line.Substring(0, eq).Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T)) };
            }

            string text = defaultValue is bool b ? (b ? "true" : "false") : defaultValue.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, "[" + section + "]\n\n## " + description + "\n" + key + " = " + text + "\n\n");
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string sourceName)
        {
            name = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        // One console line each, as BepInEx's console shows it: "[Info   :Source] message".
        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + name + "] " + data);
        }
    }
}
