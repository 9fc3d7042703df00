// Stand-in for BepInEx, the plug-in loader, which can't be had here. A plug-in is a MonoBehaviour
// that the loader adds to a GameObject; its settings live in memory here instead of a .cfg file.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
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
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue, string description)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
            Description = description;
        }

        public T DefaultValue { get; }
        public string Description { get; }
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();

        // Binding the same section and key again hands back the entry already bound.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (!m_entries.TryGetValue(id, out object entry))
            {
                entry = new ConfigEntry<T>(defaultValue, description);
                m_entries[id] = entry;
            }
            return (ConfigEntry<T>)entry;
        }
    }
}
