using System;
using System.IO;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;

namespace KeepLoaded
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.keeploaded";
        public const string Name = "Fentetor's Keep Loaded";
        public const string Version = "1.0.2";

        /// <summary>
        /// Marks are stored in the item's custom data under this key, so changing it makes existing
        /// marks unreadable.
        /// </summary>
        private const string LoadedKey = "welravan_keeploaded";

        private static ConfigEntry<bool> _crossbows;
        private static ConfigEntry<bool> _grapplingHook;

        private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> WeaponLoaded =
            AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");
        private static readonly Action<Player, ItemDrop.ItemData> SetWeaponLoaded =
            AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(AccessTools.Method(typeof(Player), "SetWeaponLoaded"));

        private void MigrateConfig()
        {
            var oldPath = Path.Combine(BepInEx.Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldPath)) return;
            File.Copy(oldPath, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            _crossbows = Config.Bind("General", "Crossbows stay loaded", true,
                "A loaded crossbow stays loaded when you switch to another weapon and back.");
            _grapplingHook = Config.Bind("General", "Grappling hook stays loaded", true,
                "A loaded grappling hook stays loaded when you switch to another item and back.");
            PatchModule(typeof(Plugin));
        }

        private static bool Applies(ItemDrop.ItemData item)
        {
            // Only weapons that need reloading are handled. A null item or missing shared data is
            // ignored.
            if (item?.m_shared == null || !item.m_shared.m_attack.m_requiresReload) return false;
            if (item.m_shared.m_skillType == Skills.SkillType.Crossbows) return _crossbows.Value;

            // A grappling hook is recognised by its prefab name, or by an item name containing
            // "grappl" in any case.
            var isGrapple = (item.m_dropPrefab != null && item.m_dropPrefab.name.Contains("Grappling"))
                            || item.m_shared.m_name.ToLowerInvariant().Contains("grappl");
            return isGrapple && _grapplingHook.Value;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        [HarmonyPrefix]
        private static void Unequip(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance is not Player player || player != Player.m_localPlayer || item == null) return;
            // Marks the loaded weapon as it is put away.
            if (WeaponLoaded(player) == item && Applies(item) && player.IsItemEquiped(item))
            {
                item.m_customData[LoadedKey] = "1";
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
        [HarmonyPrefix]
        private static void UpdateWeaponLoading(Player __instance, ItemDrop.ItemData weapon)
        {
            // An item that is already loaded, or has no mark, is left alone.
            if (weapon == null || WeaponLoaded(__instance) == weapon || !weapon.m_customData.ContainsKey(LoadedKey))
                return;
            // This item was put away loaded: mark it loaded again.
            weapon.m_customData.Remove(LoadedKey);
            if (Applies(weapon)) SetWeaponLoaded(__instance, weapon);
        }
    }
}
