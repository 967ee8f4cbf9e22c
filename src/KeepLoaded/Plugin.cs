/*
 * Keeps a loaded reload weapon of the local player loaded after switching items. A prefix on
 * Humanoid.UnequipItem marks such a weapon in its custom data as it is unequipped. When the
 * player's weapon-loading update later meets a marked weapon that is not the loaded one, a second
 * prefix clears the mark and loads the weapon at once. Applies, driven by the two switches bound
 * in Awake, decides which items qualify.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using UnityEngine;

namespace KeepLoaded
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.keeploaded";
        public const string Name = "Fentetor's Keep Loaded";
        public const string Version = "1.0.2";

        private static ConfigEntry<bool> _crossbows, _grapplingHook;

        /// <summary>
        /// If this plugin's config file is absent but a file named with the "welravan.valheim."
        /// prefix exists, that file is copied in and reloaded; it runs before the Bind calls so
        /// they see the copied values.
        /// </summary>
        private void MigrateConfig()
        {
            var oldPath = System.IO.Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(oldPath)) return;
            System.IO.File.Copy(oldPath, Config.ConfigFilePath);
            Config.Reload();
        }

        void Awake()
        {
            MigrateConfig();
            _crossbows = Config.Bind("General", "Crossbows stay loaded", true,
                "A loaded crossbow stays loaded when you switch to another weapon and back.");
            _grapplingHook = Config.Bind("General", "Grappling hook stays loaded", true,
                "A loaded grappling hook stays loaded when you switch to another item and back.");
            PatchModule(typeof(Plugin));
        }

        /// <summary>
        /// Only items whose attack requires a reload qualify. Crossbows are found by skill type and
        /// follow their switch. Any other reload item counts as a hook if its prefab name has
        /// "Grappling" or its lowercased shared name has "grappl".
        /// </summary>
        static bool Applies(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || !item.m_shared.m_attack.m_requiresReload) return false;
            if (item.m_shared.m_skillType == Skills.SkillType.Crossbows) return _crossbows.Value;
            var name = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            return (name.Contains("Grappling") || item.m_shared.m_name.ToLowerInvariant().Contains("grappl")) && _grapplingHook.Value;
        }

        /// <summary>
        /// Reads the player's private m_weaponLoaded field, the weapon currently counted as loaded.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> WeaponLoaded =
            AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");

        static readonly System.Action<Player, ItemDrop.ItemData> SetWeaponLoaded =
            AccessTools.MethodDelegate<System.Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "SetWeaponLoaded"));

        const string LoadedKey = "welravan_keeploaded";

        // A loaded weapon of the local player is marked as it is unequipped.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPrefix]
        static void Unequip(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer || item == null) return;
            // As a prefix this runs before the game unequips, so the item is still equipped and
            // still the loaded weapon here.
            if (!ReferenceEquals(WeaponLoaded(player), item) || !Applies(item) || !player.IsItemEquiped(item)) return;
            item.m_customData[LoadedKey] = "1";
        }

        // A marked weapon that is not the loaded one loses its mark and is loaded again straight away.
        [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
        [HarmonyPrefix]
        static void UpdateWeaponLoading(Player __instance, ItemDrop.ItemData weapon)
        {
            if (weapon == null || ReferenceEquals(WeaponLoaded(__instance), weapon) || !weapon.m_customData.ContainsKey(LoadedKey)) return;
            // The mark goes before the switch check, so a weapon marked while its switch was on is
            // not restored once the switch is off.
            weapon.m_customData.Remove(LoadedKey);
            if (Applies(weapon))
                SetWeaponLoaded(__instance, weapon);
        }
    }
}
