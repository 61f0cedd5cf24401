// Stand-in for the BepInEx 5 mod loader: the plugin base class, its attribute, the config path,
// a plain-text config file and a console logger. HarmonyX's UnpatchSelf hands on to Lib.Harmony.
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
        /// <summary>
        /// The version argument is ignored in this stub, while BepInEx keeps it as the plugin's
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; a host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message to the console as "[Level: Source] message".</summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        /// <summary>
        /// The message goes straight to the console here, while BepInEx hands it to its registered
        /// log listeners, such as its console and disk logs.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info: " + _sourceName + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning: " + _sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        /// <summary>True on the frame the key was pressed.</summary>
        public bool IsDown()
        {
            // Only the main key is checked in this stub, while BepInEx's KeyboardShortcut also
            // needs its modifier keys held and no other keys.
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        }

        public override string ToString() => MainKey.ToString();
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Serialize();
        internal abstract void Deserialize(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            _value = defaultValue;
        }

        /// <summary>Setting a value saves the file.</summary>
        public T Value
        {
            get => _value;
            // This stub stores and saves even an unchanged value and raises no SettingChanged
            // event, while BepInEx returns early on an equal value and raises that event on a
            // change.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string Serialize() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void Deserialize(string text)
        {
            try
            {
                if (typeof(T) == typeof(KeyboardShortcut))
                {
                    _value = (T)(object)new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true));
                }
                else
                {
                    _value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                // An unreadable value keeps the default.
            }
        }
    }

    /// <summary>Settings kept as "Key = Value" lines under "[Section]" headers.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _loaded = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    _loaded[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (_loaded.TryGetValue(section + "." + key, out string text))
            {
                entry.Deserialize(text);
            }

            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using StreamWriter writer = new StreamWriter(ConfigFilePath);
            string section = null;
            foreach (ConfigEntryBase entry in _entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    writer.WriteLine((writer.BaseStream.Position > 0 ? Environment.NewLine : string.Empty) + "[" + section + "]");
                }

                writer.WriteLine("# " + entry.Description);
                writer.WriteLine(entry.Key + " = " + entry.Serialize());
            }
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch this instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
