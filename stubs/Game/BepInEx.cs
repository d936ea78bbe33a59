// Stand-in for the BepInEx 5 mod loader: plugin attributes, the root folder, the plugin base
// class, a loader call, config files and log sources. Not BepInEx: only what the plugins here use.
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }

        // Hard or soft, a dependency that is present loads first; a missing one is not checked.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "BepInEx";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Chainloader
    {
        // Loads the [BepInPlugin] classes of the given assemblies, each after the plugins it
        // depends on (hard or soft) that are among them, each on a GameObject of its own.
        public static List<BaseUnityPlugin> Load(IEnumerable<Assembly> assemblies)
        {
            Dictionary<string, Type> byGuid = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var order = new List<Type>();
            foreach (Type t in byGuid.Values) Visit(t, byGuid, order);
            return order.Select(t => (BaseUnityPlugin)new GameObject(t.Name).AddComponent(t)).ToList();
        }

        private static void Visit(Type t, Dictionary<string, Type> byGuid, List<Type> order)
        {
            if (order.Contains(t)) return;
            foreach (BepInDependency d in t.GetCustomAttributes<BepInDependency>())
                if (byGuid.TryGetValue(d.DependencyGUID, out Type dep)) Visit(dep, byGuid, order);
            order.Add(t);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get { return _value; }
            // Setting Value here only clamps it; BepInEx's ConfigEntry also raises SettingChanged
            // and, with SaveOnConfigSet on by default, saves the file, whereas here a value set in
            // code reaches the file only at the next Bind.
            set { _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }

        public override object BoxedValue { get { return Value; } }
    }

    // A .cfg file: read when opened; each Bind takes the file's value when it has one, else the
    // default, and writes the file back with every bound entry under its [Section].
    public class ConfigFile
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice here adds a second entry, which Save writes
            // again, whereas BepInEx returns the entry already bound and throws if its type
            // differs.
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (_read.TryGetValue(section + "\n" + key, out string text))
            {
                // A value that fails to parse is dropped silently here; BepInEx also keeps the
                // default, but it logs a warning.
                try { e.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), Inv)); }
                catch (Exception) { }
            }
            _entries.Add(e);
            Save();
            return e;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> s in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + s.Key + "]");
                foreach (ConfigEntryBase e in s)
                {
                    object v = e.BoxedValue;
                    lines.Add("");
                    // Each entry gets only its description and key line here, while BepInEx's file
                    // also has a header and comment lines for the setting type, the default value
                    // and the acceptable values.
                    lines.Add("## " + e.Description.Description);
                    lines.Add(e.Key + " = " + (v is bool b ? (b ? "true" : "false") : Convert.ToString(v, Inv)));
                }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line written by any source, for readers such as tests.
        public static event Action<string> LineWritten;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data;
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
