// Stand-in for BepInEx, the mod loader: plugin attributes, the plugin base class, its logger,
// the loaded plugin list and a config file that is really written and read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        /// <summary>
        /// Version stays a string in this stub, where BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    // Information about a loaded plugin; only its presence is read.
    public class PluginInfo
    {
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // Paths.ConfigPath is null until the host sets it in this stub, whereas BepInEx fills
            // it before any plugin loads; Path.Combine throws on a null path.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            // This logger writes straight to the console, where BepInEx's logs go to its
            // registered listeners.
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// This stays empty unless the host adds entries, where BepInEx's chainloader fills it with
        /// every loaded plugin.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>
    /// A config file of [Section] headers, "## description" lines and "Key = value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by section and key, for entries not bound yet.
        private Dictionary<(string, string), string> fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                fileValues = Read();
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
            {
                return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue((section, key), out string text))
            {
                entry.SetValue(entry.Parse(text), false);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again and sets every bound entry from it. A malformed file throws and
        /// changes nothing.
        /// </summary>
        public void Reload()
        {
            Dictionary<(string, string), string> values = Read();
            List<(ConfigEntryBase entry, object value)> parsed = new List<(ConfigEntryBase, object)>();
            foreach (ConfigEntryBase entry in entries)
            {
                if (values.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    parsed.Add((entry, entry.Parse(text)));
                }
            }
            fileValues = values;
            foreach ((ConfigEntryBase entry, object value) in parsed)
            {
                entry.SetValue(value, true);
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    sb.Append("## ").AppendLine(entry.Description);
                    sb.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private Dictionary<(string, string), string> Read()
        {
            Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (section != null && equals > 0)
                {
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
                else
                {
                    // A line with no section or no key throws here, where BepInEx's reload skips
                    // lines it can't split.
                    throw new FormatException("Malformed line in " + ConfigFilePath + ": " + raw);
                }
            }
            return values;
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case float f:
                    return f.ToString(CultureInfo.InvariantCulture);
                case bool b:
                    return b ? "true" : "false";
                case Color c:
                    Color32 c32 = c;
                    return c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2") + c32.a.ToString("X2");
                default:
                    return value.ToString();
            }
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Color) && text.Length == 8 && ColorUtility.TryParseHtmlString("#" + text, out Color color))
            {
                return color;
            }
            // Only float, bool, enums and eight-digit colors can be read in this stub; BepInEx's
            // converter also reads strings, ints and other types.
            throw new FormatException("Can't read '" + text + "' as " + type.Name);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }

        internal abstract object Parse(string text);
        internal abstract string GetSerializedValue();
        internal abstract void SetValue(object newValue, bool notify);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, description)
        {
            value = defaultValue;
        }

        // A new value raises SettingChanged and saves the file.
        public T Value
        {
            get => value;
            set
            {
                if (Set(value))
                {
                    ConfigFile.Save();
                }
            }
        }

        internal override object Parse(string text) => ConfigFile.Parse(text, typeof(T));
        internal override string GetSerializedValue() => ConfigFile.Write(value);

        internal override void SetValue(object newValue, bool notify)
        {
            if (notify)
            {
                Set((T)newValue);
            }
            else
            {
                value = (T)newValue;
            }
        }

        private bool Set(T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(value, newValue))
            {
                return false;
            }
            value = newValue;
            ConfigFile.OnSettingChanged(this);
            return true;
        }
    }
}
