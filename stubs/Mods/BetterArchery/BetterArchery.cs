// Stand-in for Better Archery (ishid4.mods.betterarchery): its "Arrow Improvements" settings (arrow
// velocity and aim for bows with ammo), retrievable arrows and the quiver on players' backs.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "1.9.8")]
    public class BetterArcheryPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ArrowImprovements;
        public static ConfigEntry<float> ArrowVelocity;
        public static ConfigEntry<Vector3> AimDirection;

        void Awake()
        {
            ArrowImprovements = Config.Bind("Arrow Improvements", "Enable Arrow Improvements", true, "Bows shoot at the arrow velocity and aim below.");
            ArrowVelocity = Config.Bind("Arrow Improvements", "Set Arrow Velocity", 70f, "Speed of a bow's arrows (m/s).");
            AimDirection = Config.Bind("Arrow Improvements", "Set Aim Direction", Vector3.zero, "Added to the direction of arrows that have their own projectile.");
            var harmony = new Harmony("ishid4.mods.betterarchery");
            harmony.PatchAll(typeof(RetrieveArrows));
            harmony.PatchAll(typeof(Patches));
        }

        // A player's bow shot with ammo equipped.
        internal static bool Improves(Character shooter, ItemDrop.ItemData weapon) =>
            ArrowImprovements.Value && shooter is Player player && player.GetAmmoItem() != null
            && weapon?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
    }

    // A bow's projectile leaves one of the shooter's equipped ammo where it hits.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    public static class RetrieveArrows
    {
        public static bool Prefix(Projectile __instance, Vector3 hitPoint, bool water, bool ___m_didHit, Character ___m_owner, ItemDrop.ItemData ___m_weapon)
        {
            if (___m_didHit || water || !(___m_owner is Humanoid shooter) || ___m_weapon?.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow)
                return true;
            var ammo = shooter.GetAmmoItem();
            if (ammo?.m_dropPrefab != null)
            {
                var arrow = Object.Instantiate(ammo.m_dropPrefab, hitPoint + Vector3.up * 0.1f, Quaternion.identity);
                var drop = arrow.GetComponent<ItemDrop>();
                if (drop != null) drop.m_itemData.m_stack = 1;
            }
            return true;
        }
    }

    public static class Patches
    {
        public static Dictionary<Humanoid, GameObject> QuiverInstances = new Dictionary<Humanoid, GameObject>();

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        [HarmonyPrefix]
        static void ArrowSpeed(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (BetterArcheryPlugin.Improves(___m_character, ___m_weapon)) __instance.m_projectileVel = BetterArcheryPlugin.ArrowVelocity.Value;
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPrefix]
        static void ArrowAim(Character owner, ref Vector3 velocity, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            if (BetterArcheryPlugin.Improves(owner, item) && ammo?.m_shared.m_attack.m_attackProjectile != null)
                velocity += BetterArcheryPlugin.AimDirection.Value * velocity.magnitude;
        }

        [HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
        [HarmonyPostfix]
        static void EquipmentChanged(Humanoid __instance) => CreateOrUpdateQuiverVisual(__instance);

        // A player's quiver hangs on its back; the arrows in it show the equipped ammo.
        public static void CreateOrUpdateQuiverVisual(Humanoid humanoid)
        {
            if (humanoid == null || !humanoid.IsPlayer()) return;
            if (!QuiverInstances.TryGetValue(humanoid, out var quiver) || quiver == null)
            {
                quiver = new GameObject("BetterArchery_Quiver");
                quiver.transform.SetParent(humanoid.transform, false);
                quiver.transform.localPosition = new Vector3(0f, 1.3f, -0.25f);
                QuiverInstances[humanoid] = quiver;
            }
            var ammo = humanoid.GetAmmoItem();
            var arrows = quiver.transform.childCount > 0 ? quiver.transform.GetChild(0).gameObject : null;
            if (arrows != null && (ammo?.m_dropPrefab == null || arrows.name != ammo.m_dropPrefab.name))
            {
                Object.Destroy(arrows);
                arrows = null;
            }
            if (arrows == null && ammo?.m_dropPrefab != null)
                new GameObject(ammo.m_dropPrefab.name).transform.SetParent(quiver.transform, false);
        }
    }
}
