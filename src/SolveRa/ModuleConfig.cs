/*
 * Wraps the host's config file so that each sub-mod binds its settings as if the file were its
 * own. Bind cleans the section and key, prefixes the section with the sub-mod's title, and binds
 * it in the shared file. It also records the unprefixed section and key in Entries, which the host
 * later matches against a sub-mod's old separate config file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace SolveRa
{
    /// <summary>
    /// A view of the host's config file where each sub-mod's sections all sit under one
    /// prefix, the sub-mod's title.
    /// </summary>
    public sealed class ModuleConfig
    {
        static readonly char[] Invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        /// <summary>Setting names may not contain what separates a name from its value.</summary>
        static string Clean(string name)
        {
            if (name.IndexOfAny(Invalid) < 0)
            {
                return name;
            }
            // Splitting on the separators and joining drops them. For example, "Range [m]" splits
            // into "Range ", "m" and "", which join to "Range m".
            string[] parts = name.Split(Invalid);
            return string.Join("", parts).Trim();
        }
        readonly ConfigFile _file;
        readonly string _prefix;
        /// <summary>
        /// Holds the cleaned names without the prefix, as they appeared in the sub-mod's old file.
        /// </summary>
        internal readonly List<Bound> Entries = new List<Bound>();

        internal ModuleConfig(ConfigFile file, string title)
        {
            _file = file;
            // A null title (a standalone host) gives no prefix. A title "Foo" with section
            // "General" gives "Foo - General".
            _prefix = title == null ? "" : title + " - ";
        }

        public ConfigFile File { get { return _file; } }
        public string ConfigFilePath { get { return _file.ConfigFilePath; } }
        public void Reload() { }
        public void Save() { _file.Save(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            section = Clean(section);
            key = Clean(key);
            var entry = _file.Bind(_prefix + section, key, defaultValue, configDescription);
            // Binding the same section and key twice records it only once.
            if (!Entries.Any(b => b.Section == section && b.Key == key))
            {
                Entries.Add(new Bound { Section = section, Key = key, Entry = entry });
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(definition.Section, definition.Key, defaultValue, configDescription);
        }

        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
        {
            // Only the prefix is added here, not the cleaning done in Bind.
            return _file.TryGetEntry(new ConfigDefinition(_prefix + definition.Section, definition.Key), out entry);
        }

        public sealed class Bound
        {
            public string Section, Key;
            public ConfigEntryBase Entry;
        }
    }
}
