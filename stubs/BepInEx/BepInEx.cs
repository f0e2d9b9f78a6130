// Stand-in for the BepInEx loader: the plugin attribute and base class, the config file, the log source
// and the chainloader that loads the plugins once per process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static bool started;

        /// <summary>
        /// Loads the plugin assemblies in the folder, then adds each [BepInPlugin] class to one manager
        /// object (which runs its Awake). Once per process, as in the game.
        /// </summary>
        public static void Start(string pluginFolder)
        {
            if (started) return;
            started = true;
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet();
            // Plugins are added in the folder's file order; BepInEx instead sorts them by their
            // declared dependencies.
            foreach (string file in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                if (loaded.Contains(AssemblyName.GetAssemblyName(file).Name)) continue;
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                        manager.AddComponent(t);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public object DefaultValue;
        internal abstract string Text { get; }
        internal static string Write(object v) =>
            v is bool b ? (b ? "true" : "false") : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        T value;
        /// <summary>Setting the value saves the file.</summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal void Load(T v) => value = v;
        internal override string Text => Write(value);
    }

    /// <summary>A settings file of [Section] headers and Key = value lines, each entry under its description and default.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = Path.GetFullPath(configPath);
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>An entry in the file is read; a missing one is written with its default. Binding again gives the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Load(defaultValue);
            if (stored.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Load(typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// No header naming the plugin and its GUID is written at the top, unlike BepInEx's config
        /// files.
        /// </summary>
        public void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.Description);
                    lines.Add("# Setting type: " + e.DefaultValue.GetType().Name);
                    lines.Add("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
                    lines.Add(e.Key + " = " + e.Text);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
