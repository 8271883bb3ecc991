// Stand-in for BepInEx: the plug-in loader, config files and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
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

    public static class Paths
    {
        public static string PluginPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        /// <summary>Logger and Config exist before Awake runs, as the loader sets them up.</summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads each DLL of the plugins folder into this game and starts its plug-ins.</summary>
        internal static void Start()
        {
            var context = AssemblyLoadContext.GetLoadContext(typeof(Chainloader).Assembly);
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f))
            {
                var asm = context.LoadFromAssemblyPath(Path.GetFullPath(dll));
                foreach (var type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                    new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        internal static TextWriter Output = Console.Out;
        private readonly string _source;
        public ManualLogSource(string source) => _source = source;
        private void Log(string level, object data) => Output.WriteLine($"[{level,-7}:{_source}] {data}");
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
        public abstract string Text { get; set; }
        internal string DefaultText;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        /// <summary>Setting the value raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, which returns early when the new value equals the current one,
                // this stub saves and raises SettingChanged on every set, even when the value is
                // unchanged.
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string Text
        {
            get => Format(_value);
            set => Value = Parse(value);
        }

        internal static string Format(T v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        internal static T Parse(string s) => typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), s.Trim(), true) : (T)Convert.ChangeType(s.Trim(), typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        /// <summary>Every config file of this game, for the in-game editor's `set`.</summary>
        internal static readonly List<ConfigFile> Files = new();
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        internal readonly List<ConfigEntryBase> Entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            Files.Add(this);
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                    _read[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        /// <summary>Reads the value in the file, else keeps the default and writes it with its description.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call creates a new entry, so binding the same section and key twice gives two
            // entries here, whereas BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description, DefaultText = ConfigEntry<T>.Format(defaultValue) };
            // A stored value that fails to parse silently keeps the default in this stub, whereas
            // BepInEx logs a warning before ignoring it.
            if (_read.TryGetValue((section, key), out var text))
                try { entry.Text = text; } catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException) { }
            Entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using var w = new StreamWriter(_path);
            foreach (var group in Entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (var e in group)
                {
                    w.WriteLine($"## {e.Description}");
                    w.WriteLine($"# Default value: {e.DefaultText}");
                    w.WriteLine($"{e.Key} = {e.Text}");
                    w.WriteLine();
                }
            }
        }
    }
}
