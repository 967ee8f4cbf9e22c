// Stand-in for Epic Loot (randyknapp.mods.epicloot): enchantments kept in an item's m_customData,
// EpicLoot.API.GetTotalActiveMagicEffectValue, the projectile effects and an enchanted hook's rope, and the magic loot it rolls
// for a body whose ZDO carries "characterName" (and "el-lky-rolls").
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot
{
    /// <summary>
    /// Patches Ragdoll, Projectile and GrapplingPoint through Harmony. Ragdoll.Setup stores the
    /// creature's prefab name and a floored luck total on the body's ZDO. SpawnLoot then reads both
    /// and makes 1 plus that many rolls at MagicDropChance percent; each hit spawns a random weapon
    /// or armour piece with one random effect worth 5 to 20. Effects live as "Type:value" pairs in
    /// m_customData. API sums one type over the item and the player's other equipped items, times
    /// scale, so ModifyProjectileSpeed 10 at 0.01 makes shots 1.1 times faster.
    /// </summary>
    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.11.4")]
    public class EpicLoot : BaseUnityPlugin
    {
        public static ConfigEntry<float> MagicDropChance;

        void Awake()
        {
            MagicDropChance = Config.Bind("Loot", "Magic item chance (%)", 10f, "Chance per roll that a body drops an enchanted item.");
            new Harmony("randyknapp.mods.epicloot").PatchAll(typeof(EpicLoot));
        }

        // A dying creature's body remembers who it was and the luck around it.
        [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Setup))]
        [HarmonyPostfix]
        static void RememberBody(CharacterDrop characterDrop, ZNetView ___m_nview)
        {
            if (characterDrop == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            var zdo = ___m_nview.GetZDO();
            zdo.Set("characterName", Utils.GetPrefabName(characterDrop.gameObject));
            zdo.Set("el-lky-rolls", Mathf.FloorToInt(API.GetTotalActiveMagicEffectValue(Player.m_localPlayer, null, "Luck", 0.01f)));
        }

        // One roll, plus one per lucky roll, for an enchanted weapon or armour piece.
        [HarmonyPatch(typeof(Ragdoll), "SpawnLoot")]
        [HarmonyPostfix]
        static void MagicLoot(Vector3 center, ZNetView ___m_nview)
        {
            var zdo = ___m_nview != null && ___m_nview.IsValid() ? ___m_nview.GetZDO() : null;
            if (zdo == null || string.IsNullOrEmpty(zdo.GetString("characterName", "")) || ObjectDB.instance == null) return;
            var candidates = ObjectDB.instance.m_items.Where(p => p != null && p.GetComponent<ItemDrop>() is ItemDrop d
                && (d.m_itemData.IsWeapon() || d.m_itemData.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet
                    or ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder)).ToList();
            for (var roll = 1 + zdo.GetInt("el-lky-rolls", 0); roll > 0 && candidates.Count > 0; roll--)
            {
                if (Random.value * 100f >= MagicDropChance.Value) continue;
                var item = Object.Instantiate(candidates[Random.Range(0, candidates.Count)], center + Vector3.up * 0.75f, Quaternion.identity);
                var effect = MagicItem.Effects[Random.Range(0, MagicItem.Effects.Length)];
                MagicItem.AddEffect(item.GetComponent<ItemDrop>().m_itemData, effect, Random.Range(5, 21));
            }
        }

        // Enchanted shots fly faster, and an enchanted hook longer.
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPrefix]
        static void ProjectileEffects(Projectile __instance, Character owner, ref Vector3 velocity, ItemDrop.ItemData item)
        {
            if (!(owner is Player player) || item == null) return;
            velocity *= 1f + API.GetTotalActiveMagicEffectValue(player, item, "ModifyProjectileSpeed", 0.01f);
            if (__instance.m_spawnOnHit != null && __instance.m_spawnOnHit.GetComponent<GrapplingPoint>() != null)
                __instance.m_ttl *= 1f + API.GetTotalActiveMagicEffectValue(player, item, "ModifyGrappleFlightTime", 0.01f);
        }

        // An enchanted hook's rope is as much longer as the hook flies longer and faster.
        [HarmonyPatch(typeof(GrapplingPoint), nameof(GrapplingPoint.Activate))]
        [HarmonyPrefix]
        static void LongerRope(GrapplingPoint __instance, Character character)
        {
            if (!(character is Player player) || player.GetCurrentWeapon() is not ItemDrop.ItemData item) return;
            __instance.m_maxLength *= (1f + API.GetTotalActiveMagicEffectValue(player, item, "ModifyGrappleFlightTime", 0.01f))
                * (1f + API.GetTotalActiveMagicEffectValue(player, item, "ModifyProjectileSpeed", 0.01f));
        }
    }

    // An item's enchantments: "Type:value,Type:value" under m_customData[Key].
    public static class MagicItem
    {
        public const string Key = "randyknapp.mods.epicloot#MagicItem";
        public static readonly string[] Effects = { "ModifyDamage", "ModifyProjectileSpeed", "ModifyGrappleFlightTime", "Luck" };

        public static IEnumerable<KeyValuePair<string, float>> GetEffects(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null || !item.m_customData.TryGetValue(Key, out var text)) yield break;
            foreach (var part in text.Split(','))
            {
                var pair = part.Split(':');
                if (pair.Length == 2 && float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    yield return new KeyValuePair<string, float>(pair[0].Trim(), value);
            }
        }

        public static void AddEffect(ItemDrop.ItemData item, string effectType, float value)
        {
            var entry = effectType + ":" + value.ToString(CultureInfo.InvariantCulture);
            item.m_customData[Key] = item.m_customData.TryGetValue(Key, out var text) && text.Length > 0 ? text + "," + entry : entry;
        }
    }

    public static class API
    {
        // The effect's total over the item and, with a player, the player's other equipped items; times scale.
        public static float GetTotalActiveMagicEffectValue(Player player, ItemDrop.ItemData item, string effectType, float scale = 1f)
        {
            var items = new List<ItemDrop.ItemData>();
            if (item != null) items.Add(item);
            if (player != null) items.AddRange(player.GetInventory().GetAllItems().Where(i => i.m_equipped && i != item));
            return items.SelectMany(MagicItem.GetEffects).Where(e => e.Key == effectType).Sum(e => e.Value) * scale;
        }
    }
}
