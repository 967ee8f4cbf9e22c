using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace SolveRa
{
    /// <summary>
    /// A configuration manager lists a section's settings by Order, highest first, then by name.
    /// Numbering every setting keeps each section in the order its settings were bound.
    /// </summary>
    internal static class SettingOrder
    {
        /// <summary>
        /// A description's tags can't be added to, so a setting without attributes gets a new
        /// description that carries them.
        /// </summary>
        static readonly AccessTools.FieldRef<ConfigEntryBase, ConfigDescription> Description =
            AccessTools.FieldRefAccess<ConfigEntryBase, ConfigDescription>("<Description>k__BackingField");

        /// <summary>
        /// Runs again after every start, so settings bound since the last call are numbered too.
        /// </summary>
        internal static void Apply(ConfigFile config)
        {
            var entries = config.Select(pair => pair.Value).ToList();
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var attributes = entry.Description.Tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault();
                if (attributes == null)
                {
                    attributes = new ConfigurationManagerAttributes();
                    Description(entry) = new ConfigDescription(entry.Description.Description,
                        entry.Description.AcceptableValues, entry.Description.Tags.Append(attributes).ToArray());
                }
                // The first setting bound gets the highest number.
                attributes.Order = entries.Count - i;
            }
        }
    }
}
