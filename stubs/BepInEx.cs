// Stand-in for the BepInEx IL2CPP loader: the plug-in attributes, a config file written to disk in
// the loader's .cfg form, the IL2CPP base plug-in, the chainloader's list of plug-ins and the loader's
// paths under a folder the host gives (Paths.SetRoot).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here, so nothing filters by it; BepInEx keeps it as
        /// ProcessName, and its chainloader skips a plug-in whose listed processes leave out the
        /// running one.
        /// </summary>
        public BepInProcess(string processName) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>The host's BepInEx folder: config/ and plugins/ under it.</summary>
        public static void SetRoot(string root)
        {
            ConfigPath = Path.Combine(root, "config");
            PluginPath = Path.Combine(root, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal ConfigFile File;
        internal abstract string Text { get; set; }
        internal abstract string DefaultText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal T Default;

        public T Value
        {
            get => _value;
            // Unlike BepInEx, this setter does not run the value through the entry's
            // acceptable-value check and raises no SettingChanged event; it only stores the value
            // and saves through the file.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                File.Changed();
            }
        }

        internal override string Text
        {
            get => Format(_value);
            set { if (TryRead(value, out var v)) _value = v; }
        }

        internal override string DefaultText => Format(Default);

        static string Format(T v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

        static bool TryRead(string text, out T value)
        {
            value = default;
            try
            {
                var t = typeof(T);
                value = (T)(t.IsEnum ? Enum.Parse(t, text.Trim(), true) : Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>A .cfg file: [Section] headers, "## description" and "# Default value:" comments, key = value lines.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new();
        readonly Dictionary<(string, string), string> _orphans = new();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // An entry bound under another type fails the as-cast and gets a second entry with the
            // same section and key, where BepInEx's cast would throw.
            if (TryGetEntry<T>(section, key, out var found)) return found;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, File = this, Default = defaultValue };
            entry.Text = entry.DefaultText;
            if (_orphans.Remove((section, key), out var text)) entry.Text = text;
            _entries.Add(entry);
            Changed();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key) as ConfigEntry<T>;
            return entry != null;
        }

        public void Reload()
        {
            _orphans.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line[..eq].Trim();
                var value = line[(eq + 1)..].Trim();
                var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (entry != null) entry.Text = value;
                else _orphans[(section, key)] = value;
            }
        }

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Each section once: its bound entries, then the values read from the file that nothing bound yet.
            foreach (var section in _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    sb.Append("## ").AppendLine(e.Description);
                    sb.Append("# Default value: ").AppendLine(e.DefaultText);
                    sb.Append(e.Key).Append(" = ").AppendLine(e.Text).AppendLine();
                }
                foreach (var o in _orphans.Where(o => o.Key.Item1 == section))
                    sb.Append(o.Key.Item2).Append(" = ").AppendLine(o.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public abstract void Load();
        public virtual bool Unload() => false;
    }

    /// <summary>The loader's chainloader: the plug-ins it loaded, by GUID.</summary>
    public sealed class IL2CPPChainloader : Bootstrap.BaseChainloader<BasePlugin>
    {
        public static IL2CPPChainloader Instance { get; } = new();
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>
    /// This class is empty in this stub, while in BepInEx it holds the StartCoroutine extension for
    /// IL2CPP MonoBehaviours.
    /// </summary>
    public static class MonoBehaviourExtensions { }
}

namespace BepInEx.Bootstrap
{
    public abstract class BaseChainloader<TPlugin>
    {
        /// <summary>
        /// Nothing in this stub ever adds to it, while BepInEx's chainloader fills it with each
        /// plug-in it loads.
        /// </summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace BepInEx
{
    public class PluginInfo { }
}
