// Stand-in for BepInEx: the plug-in attribute, BaseUnityPlugin with its Logger, Config and Info, and
// the paths the host sets before it creates the plug-in.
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Set by the host from the game folder.</summary>
    public static class Paths
    {
        /// <summary>&lt;game&gt;/BepInEx/config</summary>
        public static string ConfigPath { get; set; }
        /// <summary>&lt;game&gt;/BepInEx/plugins</summary>
        public static string PluginPath { get; set; }
    }

    public sealed class PluginInfo
    {
        /// <summary>The plug-in DLL's path: &lt;PluginPath&gt;/&lt;plug-in name&gt;/&lt;dll&gt;.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            // The saveOnInit argument is ignored and this stub never writes the file, unlike
            // BepInEx, which saves the config file when saveOnInit is true.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
            Info = new PluginInfo { Location = Path.Combine(Paths.PluginPath, meta.Name, Path.GetFileName(GetType().Assembly.Location)) };
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        /// <summary>
        /// This stub writes straight to the console, unlike BepInEx, which passes each message to
        /// its log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it here, unlike BepInEx, whose ConfigEntry raises
        /// SettingChanged and can save the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>Reads "[Section]" and "Key = Value" lines; a key that is not in the file keeps its default.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // The description is dropped, and the bound entry is never written back to the file.
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_values.TryGetValue(section + "." + key, out string text))
                entry.Value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }
}
