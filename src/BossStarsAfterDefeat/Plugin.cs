/*
 * Adjusts Star Level System's star rolls, damage and trophy drops based on how far the world has
 * progressed through the bosses. Awake binds the config, reads Star Level System's config entries
 * by reflection, and patches its level-selection methods, Attack.GetLevelDamageFactor and
 * CharacterDrop.GenerateDropList. Boss progress is the highest index in BossKeys whose global key
 * is set. Each biome and boss turns that index into a stage from 0 to 4, and the stage picks a
 * replacement chance table. Thread-static fields carry the character being rolled from
 * DeterminePrefix to BossChancePostfix and are cleared in the finalizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace BossStarsAfterDefeat
{
    /// <summary>
    /// Makes Star Level System starred bosses and creatures more interesting: each boss
    /// defeated unlocks more stars on creatures in earlier biomes, each star adds damage
    /// (for creatures) and more trophies (for bosses).
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// Also used by MigrateConfig to build the name of the older config file, so changing it
        /// changes which file is migrated.
        /// </summary>
        public const string Guid = "fentetor.valheim.bossstarsafterdefeat";
        public const string Name = "Fentetor's Boss Stars After Defeat";
        public const string Version = "2.0.5";

        private const string StarLevelSystemGuid = "MidnightsFX.StarLevelSystem";
        private const string EpicLootGuid = "randyknapp.mods.epicloot";

        private static ConfigEntry<bool> _progression;
        private static ConfigEntry<bool> _damage;
        private static ConfigEntry<bool> _bossTrophies, _logTrophyRolls, _logStars, _trophiesAsBefore;
        private static ConfigEntry<float> _bossTrophyMultiplier;
        private static ConfigEntry<string> _trophyChances;
        /// <summary>
        /// Parsed form of _trophyChances, in percent, indexed by star count; ParseChances rebuilds
        /// it whenever the setting changes.
        /// </summary>
        private static float[] _trophyChanceTable;
        private static ManualLogSource _log;

        /// <summary>
        /// These Star Level System config entries are read by reflection in Awake and stay null
        /// when a field is not found; every reader checks for null first.
        /// </summary>
        private static ConfigEntry<float> _slsDamagePerStar;
        private static ConfigEntry<bool> _scaleAllLoot;
        private static ConfigEntry<string> _slsLootType;
        private static ConfigEntry<float> _slsLootScale;
        private static ConfigEntry<float> _slsChanceBase, _slsChancePerLevel;

        /// <summary>
        /// The position in this array is the boss's progression index, so the order sets which boss
        /// unlocks which stage; HighestDefeated returns an index into it.
        /// </summary>
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking",
            "defeated_queen",
            "defeated_fader",
            "defeated_frozenking_p3"
        };

        /// <summary>
        /// Maps each biome to the same progression index as its boss in BossKeys; Ocean shares
        /// index 2 with Swamp, and biomes missing here always get stage 0.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, int> BiomeIndex = new Dictionary<Heightmap.Biome, int>
        {
            { Heightmap.Biome.Meadows, 0 },
            { Heightmap.Biome.BlackForest, 1 },
            { Heightmap.Biome.Swamp, 2 }, { Heightmap.Biome.Ocean, 2 },
            { Heightmap.Biome.Mountain, 3 },
            { Heightmap.Biome.Plains, 4 },
            { Heightmap.Biome.Mistlands, 5 },
            { Heightmap.Biome.AshLands, 6 },
            { Heightmap.Biome.DeepNorth, 7 }
        };

        /// <summary>
        /// Indexed by biome stage. Entry 0 is null because stage 0 keeps Star Level System's own
        /// table; Table gives each array keys 1, 2, ... in order, and each ends with a 0 chance.
        /// </summary>
        private static readonly SortedDictionary<int, float>[] CreatureTables =
        {
            null,
            Table(37.5f, 17.5f, 7.5f, 2.5f, 0f),
            Table(45f, 25f, 12.5f, 5f, 1.25f, 0f),
            Table(55f, 32.5f, 17.5f, 7.5f, 2.5f, 0f),
            Table(66.25f, 41.25f, 23.75f, 11.25f, 3.75f, 0f)
        };

        /// <summary>
        /// Indexed by boss stage. MaxLevelPostfix uses the last key as the boss's maximum level, so
        /// stages 0 to 4 allow levels 4, 5, 6, 6, 6, that is 3, 4, 5, 5, 5 stars.
        /// </summary>
        private static readonly SortedDictionary<int, float>[] BossTables =
        {
            Table(35f, 15f, 5f, 0f),
            Table(43.75f, 23.75f, 11.25f, 3.75f, 0f),
            Table(52.5f, 32.5f, 17.5f, 7.5f, 2.5f, 0f),
            Table(67.5f, 47.5f, 32.5f, 20f, 10f, 0f),
            Table(80f, 65f, 50f, 35f, 20f, 0f)
        };

        /// <summary>
        /// Log labels shared by both table arrays and indexed by stage, so its length must match
        /// the number of stages (5).
        /// </summary>
        private static readonly string[] StageNames =
        {
            "base (3*)", "4*", "5*", "5* boost 1", "5* boost 2"
        };

        /// <summary>
        /// Damage multiplier indexed by star count. Past the end, DamageFactorPostfix adds 0.25 per
        /// extra star to the last value.
        /// </summary>
        private static readonly float[] DamageFactors = { 1f, 1.5f, 2f, 2.5f, 2.75f, 3f };

        /// <summary>Character whose star level is being determined right now on this thread.</summary>
        [ThreadStatic]
        private static Character _rolling;
        /// <summary>
        /// Label of the boss table chosen by BossChancePostfix for the current roll, or null when
        /// no boss table was applied; DeterminePostfix logs it.
        /// </summary>
        [ThreadStatic]
        private static string _bossTableUsed;
        /// <summary>
        /// Label of the creature table seen by BossChancePostfix; RecordCreatureRoll counts a roll
        /// only when it is set and then clears it.
        /// </summary>
        [ThreadStatic]
        private static string _creatureTableUsed;

        /// <summary>
        /// Time.time at which the next creature roll summary is due; starting at 0 makes the first
        /// call log at once.
        /// </summary>
        private static float _nextSummary;
        /// <summary>
        /// Starts at int.MinValue so the first LogStages call always logs, since HighestDefeated
        /// never returns less than -1.
        /// </summary>
        private static int _loggedHighest = int.MinValue;

        private void MigrateConfig()
        {
            // Path of a config file named with a different GUID prefix, whose settings are copied
            // across once.
            string old = System.IO.Path.Combine(Paths.ConfigPath,
                Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");

            // Copies only when no current config exists and the old one does, so existing settings
            // are never overwritten.
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(old))
            {
                return;
            }

            System.IO.File.Copy(old, Config.ConfigFilePath);
            // Reload makes the copied values visible to the Bind calls in Awake, which is why
            // MigrateConfig runs before any Bind.
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();

            _log = Logger;
            _progression = Config.Bind("Stars", "Boss progression", true,
                "Each boss you defeat allows more stars on creatures in earlier biomes (up to 5), " +
                "and lets earlier bosses spawn with stars. Off = only the Star Level System settings decide.");
            _damage = Config.Bind("Stars", "Per-star damage", true,
                "Starred creatures hit harder: +50% per star up to 3 stars, +175% at 4 and +200% at 5 stars " +
                "(not at sea). Off = Star Level System's own damage setting.");
            _logStars = Config.Bind("Stars", "Log star progression", false,
                "Write star levels and boss star rolls to the log file (for troubleshooting).");
            _trophyChances = Config.Bind("Trophies", "Trophy chance per star (%)", "10, 15, 20, 25, 37.5, 50",
                "Trophy drop chance of normal creatures at 0, 1, 2, ... stars, comma-separated. Creatures " +
                "that normally drop their trophy more often keep their own chance. Stars past the end of " +
                "the list use the last value.");
            _bossTrophies = Config.Bind("Trophies", "Multiply boss trophies per star", true,
                "Starred bosses drop more trophies.");
            _bossTrophyMultiplier = Config.Bind("Trophies", "Boss trophy multiplier per star", 1.5f,
                new ConfigDescription(
                    "Each boss star multiplies the trophies by this: 1.5 gives x1, x1.5, x2.25, x3.4, ... " +
                    "at 0, 1, 2, 3 stars (fractions are rounded up or down at random).",
                    new AcceptableValueRange<float>(1f, 2f)));
            _logTrophyRolls = Config.Bind("Trophies", "Log trophy rolls", false,
                "Write every trophy drop roll to the log file (for troubleshooting).");
            _trophiesAsBefore = Config.Bind("Trophies", "Trophies as before Valheim 1.0.20", true,
                "On: stars no longer raise the trophy chance, as before Valheim 1.0.20 (the chance per star " +
                "above still applies). With Star Level System's ScaleAllLootByLevel, starred creatures then " +
                "drop more trophies at once instead. Off: the 1.0.20 way: the chance grows with stars, always 1 trophy.");
            // Parsed once here, and again by the handler on the next line whenever the setting is
            // edited at runtime.
            _trophyChanceTable = ParseChances(_trophyChances.Value);
            _trophyChances.SettingChanged += (s, e) => _trophyChanceTable = ParseChances(_trophyChances.Value);

            // Star Level System's config class; when the type or a field is missing, the ?. chain
            // leaves that entry null instead of throwing.
            Type values = AccessTools.TypeByName("StarLevelSystem.common.ValConfig");
            _slsDamagePerStar = AccessTools.Field(values, "EnemyDamageLevelMultiplier")?.GetValue(null) as ConfigEntry<float>;
            _scaleAllLoot = AccessTools.Field(values, "ScaleAllLootByLevel")?.GetValue(null) as ConfigEntry<bool>;
            _slsLootType = AccessTools.Field(values, "LootDropCalculationType")?.GetValue(null) as ConfigEntry<string>;
            _slsLootScale = AccessTools.Field(values, "PerLevelLootScale")?.GetValue(null) as ConfigEntry<float>;
            _slsChanceBase = AccessTools.Field(values, "ChanceBaseChancePerLevel")?.GetValue(null) as ConfigEntry<float>;
            _slsChancePerLevel = AccessTools.Field(values, "PerLevelLootChanceScale")?.GetValue(null) as ConfigEntry<float>;

            Harmony harmony = ModuleHarmony;

            // --- Star roll (StarLevelSystem.modules.LevelSystem.LevelSelection) ---
            Type selection = AccessTools.TypeByName("StarLevelSystem.modules.LevelSystem.LevelSelection");
            Type conditionalScale = AccessTools.TypeByName("StarLevelSystem.modules.LevelSystem.ConditionalScaleSystem");

            MethodInfo getMax = AccessTools.Method(selection, "GetMaxCreatureLevel");
            // Chosen by parameter shape because the name alone may match more than one overload:
            // the first parameter must be Character, which DeterminePrefix and DeterminePostfix
            // bind to.
            MethodInfo determine = selection?.GetMethods(AccessTools.all)
                .FirstOrDefault(m => m.Name == "DetermineLevel" && m.GetParameters().Length > 0
                    && m.GetParameters()[0].ParameterType == typeof(Character));
            // Picks the overload with six parameters; BossChancePostfix binds its isBoss parameter
            // and the returned table.
            MethodInfo levelupChance = selection?.GetMethods(AccessTools.all)
                .FirstOrDefault(m => m.Name == "DetermineLevelupChance" && m.GetParameters().Length == 6);
            MethodInfo conditional = AccessTools.Method(conditionalScale, "GetConditionalLevelupChance");

            // Progression and damage patches are applied together or not at all.
            // DamageFactorPostfix needs _slsDamagePerStar to divide out Star Level System's
            // factor, so its absence also disables them.
            if (getMax == null || determine == null || levelupChance == null || conditional == null || _slsDamagePerStar == null)
            {
                Logger.LogError($"Star progression disabled, StarLevelSystem internals not found " +
                    $"(max {getMax != null}, roll {determine != null}, chance {levelupChance != null}, " +
                    $"conditional {conditional != null}, damage {_slsDamagePerStar != null}).");
            }
            else
            {
                harmony.Patch(getMax, postfix: Hook(nameof(MaxLevelPostfix)));
                // The finalizer clears _rolling even when DetermineLevel throws, so a stale
                // character cannot leak into a later BossChancePostfix call on this thread.
                harmony.Patch(determine, prefix: Hook(nameof(DeterminePrefix)),
                    postfix: Hook(nameof(DeterminePostfix)), finalizer: Hook(nameof(DetermineFinalizer)));
                harmony.Patch(levelupChance, postfix: Hook(nameof(BossChancePostfix)));
                harmony.Patch(conditional, postfix: Hook(nameof(ConditionalChancePostfix)));

                // Damage per star, replacing StarLevelSystem's own factor.
                harmony.Patch(AccessTools.Method(typeof(Attack), "GetLevelDamageFactor"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(DamageFactorPostfix)) { priority = Priority.Last });
            }

            // --- Trophies ---
            harmony.Patch(
                AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)),
                prefix: new HarmonyMethod(typeof(Plugin), nameof(DropListPrefix)),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(DropListPostfix)) { priority = Priority.Last });

            // The trophy patch above is applied even when the star patches were skipped.
            Logger.LogInfo("Boss star progression, per-star damage and per-star trophies active.");
        }

        /// <summary>
        /// Looks up a private static method of this class by name; the patch methods above are all
        /// private static.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(
                typeof(Plugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        /// <summary>
        /// Builds a table keyed from 1: Table(35f, 15f, 5f, 0f) yields {1: 35, 2: 15, 3: 5, 4: 0}.
        /// </summary>
        private static SortedDictionary<int, float> Table(params float[] chances)
        {
            SortedDictionary<int, float> table = new SortedDictionary<int, float>();
            for (int i = 0; i < chances.Length; i++)
            {
                table[i + 1] = chances[i];
            }

            return table;
        }

        /// <summary>Comma-separated chances (percent) per stars 0, 1, ...</summary>
        private static float[] ParseChances(string text)
        {
            // Parts that do not parse with the invariant culture are skipped, so "10, x, 150"
            // gives [10, 100] after clamping.
            List<float> result = new List<float>();
            foreach (string part in (text ?? "").Split(','))
            {
                if (float.TryParse(part.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float value))
                {
                    result.Add(Mathf.Clamp(value, 0f, 100f));
                }
            }

            // Falls back to a single 0 so callers can always index the array; an empty or fully
            // invalid setting disables extra trophy rolls.
            return result.Count > 0 ? result.ToArray() : new[] { 0f };
        }

        /// <summary>Index of the last boss on BossKeys whose defeat key is set, -1 if none.</summary>
        private static int HighestDefeated()
        {
            if (ZoneSystem.instance == null)
            {
                return -1;
            }

            // Searches from the last boss down, so the result is the highest defeated index even
            // when earlier keys are unset.
            for (int i = BossKeys.Length - 1; i >= 0; i--)
            {
                if (ZoneSystem.instance.GetGlobalKey(BossKeys[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Stage for a biome given the boss index: 0 base (3*), up to 4 (boosts).
        /// </summary>
        private static int BiomeStage(Heightmap.Biome biome, int highest)
        {
            if (!BiomeIndex.TryGetValue(biome, out int index))
            {
                return 0;
            }

            // Stage grows by one for each boss beyond the biome's own index. Example: Meadows (0)
            // after Bonemass (2) gives stage 2; Swamp (2) after Bonemass gives stage 0, which
            // keeps Star Level System's table.
            return Mathf.Clamp(highest - index, 0, CreatureTables.Length - 1);
        }

        /// <summary>Stage for a boss: 0 base (3*), up to 4 (boosts).</summary>
        private static int BossStage(Character boss, int highest)
        {
            // The boss's own defeat key gives its index; stage counts the bosses defeated after
            // it. Example: Eikthyr (0) with Moder (3) defeated gives stage 2. Bosses not in
            // BossKeys get stage 0.
            int index = Array.IndexOf(BossKeys, boss.m_defeatSetGlobalKey);
            return index >= 0 ? Mathf.Clamp(highest - index - 1, 0, BossTables.Length - 1) : 0;
        }

        private static void ConditionalChancePostfix(Heightmap.Biome biome,
            ref SortedDictionary<int, float> __result)
        {
            if (!_progression.Value)
            {
                return;
            }

            // HighestDefeated is recomputed on every call, so stages follow global keys as soon as
            // they change.
            int highest = HighestDefeated();
            LogStages(highest);
            int stage = BiomeStage(biome, highest);
            // Stage 0 leaves Star Level System's result unchanged; higher stages replace it with
            // the shared table instance, which BossChancePostfix later recognises by reference.
            if (stage > 0)
            {
                __result = CreatureTables[stage];
            }
        }

        /// <summary>GetMaxCreatureLevel: a boss gets no stars until it has been defeated once;
        /// after that its maximum follows the boss table of its stage.</summary>
        private static void MaxLevelPostfix(Character character, ref int __result)
        {
            // Results of 1 or less already mean no stars, and only bosses are adjusted.
            if (__result <= 1 || character == null || !character.IsBoss())
            {
                return;
            }

            string key = character.m_defeatSetGlobalKey;
            if (string.IsNullOrEmpty(key) || ZoneSystem.instance == null)
            {
                return;
            }

            // An undefeated boss is capped at level 1 (no stars) even when progression is off.
            if (!ZoneSystem.instance.GetGlobalKey(key))
            {
                __result = 1;
            }
            else if (_progression.Value)
            {
                // Maximum level is the last key of the stage's table, which SortedDictionary keeps
                // as the largest.
                __result = BossTables[BossStage(character, HighestDefeated())].Keys.Last();
            }
        }

        private static void DeterminePrefix(Character character)
        {
            // Reset at the start of each roll so labels from an earlier roll on this thread are
            // never logged for this one.
            _rolling = character;
            _bossTableUsed = null;
            _creatureTableUsed = null;
        }

        /// <summary>Logs boss star levels and records creature star rolls.</summary>
        private static void DeterminePostfix(Character character, ZDO cZDO, Heightmap.Biome biome, int leveloverride, bool allowRoll, int __result)
        {
            // Everything after this is logging only, so it is skipped unless star logging and
            // progression are both on.
            if (!_logStars.Value || character == null || !_progression.Value)
            {
                return;
            }

            if (!character.IsBoss())
            {
                RecordCreatureRoll(biome, cZDO, leveloverride, allowRoll, __result);
                return;
            }

            // Recomputes the stage only for the log line; the roll itself was made with
            // BossChancePostfix's table.
            int stage = BossStage(character, HighestDefeated());
            _log.LogInfo($"Star roll: boss {Utils.GetPrefabName(character.gameObject)} level {__result} " +
                $"({Math.Max(0, __result - 1)}*), table {StageNames[stage]}, defeated before: " +
                $"{ZoneSystem.instance?.GetGlobalKey(character.m_defeatSetGlobalKey)}, " +
                $"saved level {cZDO?.GetInt(ZDOVars.s_level, 0)}, override {leveloverride}, " +
                $"roll allowed {allowRoll}, " +
                $"boss table used: {_bossTableUsed ?? "no (no new roll)"}");
        }

        private static Exception DetermineFinalizer(Exception __exception)
        {
            // Returning the exception unchanged keeps Harmony's normal behaviour: it is rethrown,
            // or null when there was none.
            _rolling = null;
            return __exception;
        }

        /// <summary>Bosses get the boss table of their stage; for creatures only the table
        /// used is noted for the log.</summary>
        private static void BossChancePostfix(bool isBoss, ref SortedDictionary<int, float> __result)
        {
            if (!isBoss)
            {
                // Finds the stage by reference identity, which matches only tables set by
                // ConditionalChancePostfix. A null result matches the null entry 0, so the check
                // below labels it "none".
                int creatureStage = Array.IndexOf(CreatureTables, __result);
                _creatureTableUsed = creatureStage > 0 ? StageNames[creatureStage]
                    : __result != null && __result.TryGetValue(1, out float defaultChance)
                        ? $"default (1+ stars {defaultChance}%)" : "none";
                return;
            }

            // _rolling is null when DeterminePrefix has not run on this thread for the current
            // roll, so the boss table is replaced only during a patched DetermineLevel.
            if (!_progression.Value || _rolling == null || !_rolling.IsBoss())
            {
                return;
            }

            int stage = BossStage(_rolling, HighestDefeated());
            __result = BossTables[stage];
            // Every boss table has key 1, so this lookup cannot miss.
            _bossTableUsed = $"{StageNames[stage]} (1+ stars {__result[1]}%)";
        }

        /// <summary>Logs biome stages whenever the number of defeated bosses changes.</summary>
        private static void LogStages(int highest)
        {
            // Logs once per change of boss progress, not on every chance lookup.
            if (!_logStars.Value || highest == _loggedHighest)
            {
                return;
            }

            _loggedHighest = highest;
            string stages = string.Join(", ",
                BiomeIndex.Keys.Select(b => $"{b} {StageNames[BiomeStage(b, highest)]}"));
            _log.LogInfo($"Bosses defeated: {highest + 1}/{BossKeys.Length}, " +
                $"star progression: {stages}");
        }

        // --- Logging ---

        private static readonly Dictionary<string, int[]> CreatureRolls = new Dictionary<string, int[]>();

        /// <summary>Records new creature star rolls (index = stars), logs a per-biome
        /// summary every minute.</summary>
        private static void RecordCreatureRoll(Heightmap.Biome biome, ZDO zdo, int leveloverride, bool allowRoll, int level)
        {
            // Counts only fresh rolls: rolling must be allowed, with no override and no saved
            // level on the ZDO, and a creature table must have been noted for this roll.
            if (allowRoll && leveloverride <= 0 && zdo != null && zdo.GetInt(ZDOVars.s_level, 0) <= 0
                && _creatureTableUsed != null)
            {
                string biomeKey = $"{biome} [{_creatureTableUsed}]";
                if (!CreatureRolls.TryGetValue(biomeKey, out int[] counts))
                {
                    CreatureRolls[biomeKey] = counts = new int[7];
                }

                // Index is the star count (level minus 1), clamped so levels above 7 all count in
                // the last slot.
                counts[Mathf.Clamp(level - 1, 0, 6)]++;
            }

            // Cleared in every case so the next creature cannot reuse this label.
            _creatureTableUsed = null;

            if (Time.time < _nextSummary || CreatureRolls.Count == 0)
            {
                return;
            }

            // Logs and resets at most once every 60 seconds of game time. Example: counts {30, 10}
            // log as "0* 30 (75%), 1* 10 (25%)".
            _nextSummary = Time.time + 60;
            foreach (KeyValuePair<string, int[]> rolls in CreatureRolls)
            {
                int total = rolls.Value.Sum();
                string counts = string.Join(", ", Enumerable.Range(0, 7)
                    .Where(i => rolls.Value[i] > 0)
                    .Select(i => $"{i}* {rolls.Value[i]} ({100f * rolls.Value[i] / total:0}%)"));
                _log.LogInfo($"Star rolls: {rolls.Key}: {total} new creatures: {counts}");
            }

            CreatureRolls.Clear();
        }

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        /// <summary>
        /// Undoes StarLevelSystem's damage factor (1 + multiplier * stars) and applies the
        /// per-star factors instead (none at sea). Players and bosses keep theirs.
        /// </summary>
        private static void DamageFactorPostfix(Attack __instance, ref float __result)
        {
            if (!_damage.Value || _slsDamagePerStar == null)
            {
                return;
            }

            // Reads the private m_character field of the Attack through the reflected field
            // reference.
            Humanoid attacker = AttackCharacter(__instance);
            if (attacker == null || attacker.IsPlayer() || attacker.IsBoss())
            {
                return;
            }

            // Level 1 means no stars; such attackers keep the result unchanged.
            int stars = attacker.GetLevel() - 1;
            if (stars <= 0)
            {
                return;
            }

            // Rebuilds Star Level System's factor so it can be divided out. Example: multiplier
            // 0.25 and 2 stars give 1.5, and a result of 1.5 becomes 1.5 / 1.5 * 2.0 = 2.0.
            float total = 1f + stars * _slsDamagePerStar.Value;
            if (total <= 0f)
            {
                return;
            }

            // At sea the intended factor is 1, which removes the star bonus entirely. Beyond the
            // table, 6 stars give 3.25 and 7 give 3.5.
            bool ocean = Heightmap.FindBiome(attacker.transform.position) == Heightmap.Biome.Ocean;
            float intended = ocean ? 1f : (stars < DamageFactors.Length
                ? DamageFactors[stars]
                : DamageFactors[DamageFactors.Length - 1] + 0.25f * (stars - DamageFactors.Length + 1));

            // Registered with Priority.Last so it rescales the result after other postfixes on
            // this method have run.
            __result = __result / total * intended;
        }

        /// <summary>
        /// With trophies as before Valheim 1.0.20: trophy entries whose stars only raise the
        /// chance get neither their chance nor their amount raised by stars any more.
        /// </summary>
        private static void DropListPrefix(CharacterDrop __instance)
        {
            // Does nothing when the chance-only field does not exist on this game version or the
            // option is off.
            if (ChanceOnlyField == null || !_trophiesAsBefore.Value || __instance.m_drops == null)
            {
                return;
            }

            foreach (CharacterDrop.Drop entry in __instance.m_drops)
            {
                if (entry == null || !entry.m_prefab || !ChanceOnly(entry)
                    || entry.m_prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemType
                        != ItemDrop.ItemData.ItemType.Trophy)
                {
                    continue;
                }

                // Clears both flags on the entry itself, so the change stays in place for every
                // later drop generation of this component.
                entry.m_levelMultiplier = false;
                ChanceOnlyField.SetValue(entry, false);
            }
        }

        private static void DropListPostfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null)
            {
                return;
            }

            // Drops generated for objects without a Character are left alone.
            Character character = __instance.GetComponent<Character>();
            if (character == null)
            {
                return;
            }

            // Star count is clamped to 0..10, which also bounds the power below.
            int stars = Mathf.Clamp(character.GetLevel() - 1, 0, 10);

            if (!character.IsBoss())
            {
                ExtraTrophyRoll(__instance, __result, stars);
                return;
            }

            if (stars == 0 || !_bossTrophies.Value)
            {
                return;
            }

            // Example: multiplier 1.5 and 3 stars give 3.375.
            float factor = Mathf.Pow(_bossTrophyMultiplier.Value, stars);

            for (int i = 0; i < __result.Count; i++)
            {
                if ((__result[i].Key
                        ? __result[i].Key.GetComponent<ItemDrop>()
                        : null)?.m_itemData?.m_shared?.m_itemType
                    != ItemDrop.ItemData.ItemType.Trophy)
                {
                    continue;
                }

                // The fraction becomes a random extra unit: 1 trophy x 3.375 drops 3, or 4 with
                // 37.5% chance, so the average matches the exact product.
                float exact = __result[i].Value * factor;
                int amount = Mathf.FloorToInt(exact);
                if (UnityEngine.Random.value < exact - amount)
                {
                    amount++;
                }

                // Never drops fewer trophies than the list already held.
                amount = Mathf.Max(__result[i].Value, amount);
                LogRoll($"boss {Utils.GetPrefabName(__instance.gameObject)} {stars}*: " +
                    $"{__result[i].Key.name} {__result[i].Value} x {factor:0.##} = {exact:0.##} -> {amount}");

                __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, amount);
            }
        }

        /// <summary>
        /// Raises a normal creature's trophy chance to the per-star table (config).
        /// Creatures whose trophy normally has a higher chance keep their own. When the
        /// vanilla roll missed, an extra roll is made with the chance
        /// extra = (target − vanilla) / (1 − vanilla), so the total chance is the target.
        /// </summary>
        private static void ExtraTrophyRoll(CharacterDrop drop, List<KeyValuePair<GameObject, int>> result, int stars)
        {
            string creature = $"{Utils.GetPrefabName(drop.gameObject)} {stars}*";
            float[] table = _trophyChanceTable;
            // Stars past the end of the table use its last value. Example: "10, 15, 20" with 5
            // stars gives 0.20.
            float target = table[Mathf.Min(stars, table.Length - 1)] / 100f;

            if (drop.m_drops == null)
            {
                LogRoll($"{creature}: no drop table");
                return;
            }

            bool foundTrophy = false;
            foreach (CharacterDrop.Drop entry in drop.m_drops)
            {
                if ((entry?.m_prefab
                        ? entry.m_prefab.GetComponent<ItemDrop>()
                        : null)?.m_itemData?.m_shared?.m_itemType
                    != ItemDrop.ItemData.ItemType.Trophy)
                {
                    continue;
                }

                foundTrophy = true;
                string trophy = entry.m_prefab.name;
                string summary = $"{creature}: {trophy} vanilla {entry.m_chance:P1}";
                // A trophy already in the result means the vanilla roll hit, so no extra roll is
                // made for it.
                int index = result.FindIndex(r => r.Key == entry.m_prefab);

                if (index >= 0)
                {
                    LogRoll($"{summary} -> vanilla roll HIT, dropping {result[index].Value}");
                    continue;
                }

                // Estimates the chance the vanilla roll had: scaled by Star Level System's
                // per-level factor when the entry uses the level multiplier, capped at 1.
                float vanilla = entry.m_levelMultiplier
                    ? Mathf.Min(1f, entry.m_chance * ChanceFactor(stars + 1))
                    : entry.m_chance;
                // At 0 or 1 the extra-roll formula below would not apply (it would divide by zero
                // at 1), and a zero target asks for no trophy.
                if (vanilla <= 0f || vanilla >= 1f || target <= 0f)
                {
                    LogRoll($"{summary} -> vanilla roll missed, no extra roll (chance {vanilla:P1}, target {target:P1})");
                    continue;
                }

                float total = Mathf.Min(1f, target);
                if (total <= vanilla)
                {
                    LogRoll($"{summary} -> vanilla roll missed, vanilla chance {vanilla:P1} already >= target {total:P1}");
                    continue;
                }

                // Example: vanilla 0.10 and target 0.20 give extra 0.10 / 0.90 = 0.111, so the
                // total is 0.10 + 0.90 x 0.111 = 0.20.
                float extra = (total - vanilla) / (1f - vanilla);
                float roll = UnityEngine.Random.value;
                if (roll >= extra)
                {
                    LogRoll($"{summary} -> vanilla missed, extra roll {roll:0.000} vs {extra:0.000} (total {total:P1}) MISSED");
                    continue;
                }

                // The +1 makes the maximum reachable, since the integer Range excludes its upper
                // bound.
                int amount = UnityEngine.Random.Range(entry.m_amountMin, entry.m_amountMax + 1);
                // The amount is scaled like Star Level System would scale it, except for entries
                // whose level multiplier affects only the chance.
                if ((entry.m_levelMultiplier || (_scaleAllLoot != null && _scaleAllLoot.Value))
                    && !ChanceOnly(entry))
                {
                    amount *= Mathf.RoundToInt(LevelFactor(stars + 1));
                }
                // A hit always drops at least one trophy, even when the configured range or factor
                // gives 0.
                amount = Mathf.Max(1, amount);

                result.Add(new KeyValuePair<GameObject, int>(entry.m_prefab, amount));
                LogRoll($"{summary} -> vanilla missed, extra roll {roll:0.000} vs {extra:0.000} (total {total:P1}) HIT, dropping {amount}");
            }

            if (!foundTrophy)
            {
                LogRoll($"{creature}: has no trophy in its drop table");
            }
        }

        /// <summary>Star Level System's own per-level factor of a loot or trophy chance roll.</summary>
        private static float LevelFactor(int level)
        {
            // Level 1 (no stars) never scales.
            if (level <= 1)
            {
                return 1f;
            }

            // Without Star Level System's settings it doubles per level: level 3 gives 4.
            if (_slsLootType == null || _slsLootScale == null)
            {
                return Mathf.Pow(2f, level - 1);
            }

            // Any type other than "Exponential" is treated as linear. Example: exponential with
            // scale 0.5 at level 3 gives 1.5^2 = 2.25, rounded to 2; linear with scale 0.5 at
            // level 4 gives 2.
            float factor = _slsLootType.Value == "Exponential"
                ? Mathf.Pow(1f + _slsLootScale.Value, level - 1)
                : level * _slsLootScale.Value;
            return Mathf.Max(1f, Mathf.Round(factor));
        }

        private static float ChanceFactor(int level)
        {
            if (_slsLootType != null && _slsLootType.Value == "ChancePerLevel"
                && _slsChanceBase != null && _slsChancePerLevel != null)
            {
                // In chance-per-level mode the factor is base plus a per-level step, neither
                // rounded nor clamped; callers cap the product at 1.
                return _slsChanceBase.Value + _slsChancePerLevel.Value * level;
            }

            return LevelFactor(level);
        }

        /// <summary>
        /// Resolved once by reflection; null when the field does not exist, which turns ChanceOnly
        /// into false and makes DropListPrefix do nothing.
        /// </summary>
        private static readonly FieldInfo ChanceOnlyField =
            AccessTools.Field(typeof(CharacterDrop.Drop), "m_levelMultiplierNotAmount");

        private static bool ChanceOnly(CharacterDrop.Drop entry)
        {
            return ChanceOnlyField != null && (bool)ChanceOnlyField.GetValue(entry);
        }

        private static void LogRoll(string message)
        {
            // Trophy logging is checked on each call, so toggling it takes effect immediately.
            if (_logTrophyRolls.Value)
            {
                _log.LogInfo("Trophy roll: " + message);
            }
        }
    }
}
