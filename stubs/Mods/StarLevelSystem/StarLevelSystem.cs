// Stand-in for Star Level System (MidnightsFX.StarLevelSystem): the plugin, its settings
// (StarLevelSystem.common.ValConfig), the star roll (StarLevelSystem.modules.LevelSystem), its
// damage factor per star and its loot per level.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using StarLevelSystem.common;
using StarLevelSystem.modules.LevelSystem;
using UnityEngine;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "Star Level System", "0.9.0")]
    public class StarLevelSystem : BaseUnityPlugin
    {
        void Awake()
        {
            ValConfig.Bind(Config);
            var harmony = new Harmony("MidnightsFX.StarLevelSystem");
            harmony.PatchAll(typeof(LevelDamage));
            harmony.PatchAll(typeof(CreatureLevel));
            harmony.PatchAll(typeof(LevelLoot));
        }

        // A creature coming into the world gets its level (kept or rolled where it stands), then it
        // is set on the creature and so stored in its ZDO.
        [HarmonyPatch(typeof(Character), "Awake")]
        static class CreatureLevel
        {
            static void Postfix(Character __instance)
            {
                if (__instance.IsPlayer()) return;
                var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                var biome = Heightmap.FindBiome(__instance.transform.position);
                __instance.SetLevel(LevelSelection.DetermineLevel(__instance, zdo, biome, 0, zdo == null || zdo.IsOwner()));
            }
        }

        // A creature's drops by its level, in place of the game's 2^(level - 1): a level multiplied
        // entry's chance grows by the chance factor, and its amount (every entry's with
        // ScaleAllLootByLevel, none that raises the chance only) by the loot factor. Runs after other
        // mods' prefixes, which may change the entries first.
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        static class LevelLoot
        {
            [HarmonyPriority(Priority.Low)]
            static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                var character = __instance.GetComponent<Character>();
                var level = character != null ? character.GetLevel() : 1;
                __result = new List<KeyValuePair<GameObject, int>>();
                foreach (var drop in __instance.m_drops)
                {
                    if (drop.m_prefab == null) continue;
                    var chance = drop.m_levelMultiplier ? Mathf.Min(1f, drop.m_chance * ChanceFactor(level)) : drop.m_chance;
                    if (UnityEngine.Random.value > chance) continue;
                    var amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
                    if ((drop.m_levelMultiplier || ValConfig.ScaleAllLootByLevel.Value) && !drop.m_levelMultiplierNotAmount)
                        amount *= Mathf.RoundToInt(LootFactor(level));
                    if (amount > 0) __result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
                }
                return false;
            }

            // Linear: level x PerLevelLootScale; Exponential: (1 + PerLevelLootScale)^(level - 1); rounded, at least 1.
            static float LootFactor(int level)
            {
                if (level <= 1) return 1f;
                var scale = ValConfig.PerLevelLootScale.Value;
                var factor = ValConfig.LootDropCalculationType.Value == "Exponential" ? Mathf.Pow(1f + scale, level - 1) : level * scale;
                return Mathf.Max(1f, Mathf.Round(factor));
            }

            // ChancePerLevel: ChanceBaseChancePerLevel + PerLevelLootChanceScale x level; else the loot factor.
            static float ChanceFactor(int level) => ValConfig.LootDropCalculationType.Value == "ChancePerLevel"
                ? Mathf.Max(1f, ValConfig.ChanceBaseChancePerLevel.Value + ValConfig.PerLevelLootChanceScale.Value * level)
                : LootFactor(level);
        }

        // Each star adds EnemyDamageLevelMultiplier to the attack's damage factor.
        [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
        static class LevelDamage
        {
            static bool Prefix(Humanoid ___m_character, ref float __result)
            {
                var stars = ___m_character != null ? Mathf.Max(0, ___m_character.GetLevel() - 1) : 0;
                __result = 1f + ValConfig.EnemyDamageLevelMultiplier.Value * stars;
                return false;
            }
        }
    }
}

namespace StarLevelSystem.common
{
    public static class ValConfig
    {
        public static ConfigEntry<int> MaxLevel;
        public static ConfigEntry<string> LevelupChances, BiomeLevelupChances, CreatureLevelupChances, BossLevelupChances;
        public static ConfigEntry<float> DistanceLevelupBonus;
        public static ConfigEntry<float> EnemyDamageLevelMultiplier;
        public static ConfigEntry<bool> ScaleAllLootByLevel;
        public static ConfigEntry<string> LootDropCalculationType;
        public static ConfigEntry<float> PerLevelLootScale, ChanceBaseChancePerLevel, PerLevelLootChanceScale;

        internal static void Bind(ConfigFile config)
        {
            MaxLevel = config.Bind("LevelSystem", "MaxLevel", 6, "Highest creature level (stars + 1).");
            LevelupChances = config.Bind("LevelSystem", "LevelupChances", "20, 8, 2.5",
                "Chance (%) of a creature having at least 1, 2, 3, ... stars.");
            BiomeLevelupChances = config.Bind("LevelSystem", "BiomeLevelupChances", "Plains: 25, 10, 4; Mistlands: 30, 12, 5",
                "Chances per biome, as 'Biome: chances; ...'; other biomes use LevelupChances.");
            CreatureLevelupChances = config.Bind("LevelSystem", "CreatureLevelupChances", "",
                "Chances per creature prefab, as 'Name: chances; ...'; they win over the biome's.");
            BossLevelupChances = config.Bind("LevelSystem", "BossLevelupChances", "10, 3", "Chances (%) of a boss's stars.");
            DistanceLevelupBonus = config.Bind("LevelSystem", "DistanceLevelupBonus", 0.1f,
                "Chances grow by this share per 1000 m from the world's centre.");
            EnemyDamageLevelMultiplier = config.Bind("LevelSystem", "EnemyDamageLevelMultiplier", 0.1f, "Damage added per star.");
            ScaleAllLootByLevel = config.Bind("Loot", "ScaleAllLootByLevel", true, "Scale every drop's amount by the creature's level.");
            LootDropCalculationType = config.Bind("Loot", "LootDropCalculationType", "Linear", "Linear, Exponential or ChancePerLevel.");
            PerLevelLootScale = config.Bind("Loot", "PerLevelLootScale", 1f, "Loot factor per level.");
            ChanceBaseChancePerLevel = config.Bind("Loot", "ChanceBaseChancePerLevel", 1f, "ChancePerLevel: base drop chance factor.");
            PerLevelLootChanceScale = config.Bind("Loot", "PerLevelLootChanceScale", 0.25f, "ChancePerLevel: drop chance factor added per level.");
        }

        // "20, 8, 2.5" gives {1: 20, 2: 8, 3: 2.5, 4: 0}: the chance (%) of at least that many stars.
        internal static SortedDictionary<int, float> Table(string chances)
        {
            var table = new SortedDictionary<int, float>();
            foreach (var part in chances.Split(','))
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var chance))
                    table[table.Count + 1] = chance;
            table[table.Count + 1] = 0f;
            return table;
        }

        // The table that "Name: chances; ..." gives for one name, or null.
        internal static SortedDictionary<int, float> Table(string perName, string name) =>
            perName.Split(';').Select(e => e.Split(':')).Where(e => e.Length == 2 && e[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(e => Table(e[1])).FirstOrDefault();
    }
}

namespace StarLevelSystem.modules.LevelSystem
{
    public static class ConditionalScaleSystem
    {
        public static SortedDictionary<int, float> GetConditionalLevelupChance(Heightmap.Biome biome, string creatureName) =>
            ValConfig.Table(ValConfig.CreatureLevelupChances.Value, creatureName)
            ?? ValConfig.Table(ValConfig.BiomeLevelupChances.Value, biome.ToString())
            ?? ValConfig.Table(ValConfig.LevelupChances.Value);
    }

    public static class LevelSelection
    {
        public static int GetMaxCreatureLevel(Character character) => Mathf.Max(1, ValConfig.MaxLevel.Value);

        public static SortedDictionary<int, float> DetermineLevelupChance(Heightmap.Biome biome, string creatureName, Vector3 position,
            bool isBoss, float levelupBonus, out float chanceFactor)
        {
            chanceFactor = 1f + levelupBonus + ValConfig.DistanceLevelupBonus.Value * new Vector2(position.x, position.z).magnitude / 1000f;
            return isBoss ? ValConfig.Table(ValConfig.BossLevelupChances.Value)
                : ConditionalScaleSystem.GetConditionalLevelupChance(biome, creatureName);
        }

        // The override, else the level the ZDO keeps, else a roll (one number against each star's
        // chance), capped at the creature's maximum. The caller sets it on the character (and ZDO).
        public static int DetermineLevel(Character character, ZDO cZDO, Heightmap.Biome biome, int leveloverride, bool allowRoll, float levelupBonus = 0f)
        {
            var level = 1;
            var stored = cZDO != null ? cZDO.GetInt(ZDOVars.s_level, 0) : 0;
            if (leveloverride > 0) level = leveloverride;
            else if (stored > 0) level = stored;
            else if (allowRoll)
            {
                var chances = DetermineLevelupChance(biome, Utils.GetPrefabName(character.gameObject), character.transform.position,
                    character.IsBoss(), levelupBonus, out var factor);
                var roll = UnityEngine.Random.value * 100f;
                foreach (var star in chances)
                {
                    if (roll >= star.Value * factor) break;
                    level = star.Key + 1;
                }
                level = Mathf.Min(level, GetMaxCreatureLevel(character));
            }
            return level;
        }
    }
}
