/*
 * Turns Valheim Legends on and off at run time and adjusts two of its abilities. Awake binds the
 * config entries and patches Skills load and save through KeepSkills. Only when Legends is loaded
 * does it put a gate on most prefixes and postfixes Legends registered, plus patches on Legends'
 * own methods for Zone Charge, Chi Blast, a Mountain resist value and its damage hook. The gates
 * read the Enabled switch on every call. While the switch is off, Update strips Legends' status
 * effects from the local player and OnSwitched removes its ability bar; the Legends assembly is
 * shared through a static field.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LegendsToggle
{
    /// <summary>
    /// With Jotunn's synchronization, entries marked IsAdminOnly take the server's values, so
    /// Enabled and the Chi Blast switch are set by the host.
    /// </summary>
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.legendstoggle";
        public const string Name = "Fentetor's Legends Toggle";
        public const string Version = "2.0.4";

        private const string LegendsGuid = "ValheimLegends";
        /// <summary>
        /// Legends' patches are recognised by this owner id in GateLegends.
        /// </summary>
        private const string LegendsHarmonyId = "valheim.torann.valheimlegends";

        private static ConfigEntry<bool> _enabled, _deepNorthZone, _chiBlast;
        /// <summary>
        /// Stays null when Legends is not loaded; Update and RemoveAbilityBar check it before use.
        /// </summary>
        private static Assembly _legends;
        private static ManualLogSource _log;

        void MigrateConfig()
        {
            var oldPath = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldPath))
                return;
            File.Copy(oldPath, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            _log = Logger;
            _enabled = Config.Bind("Valheim Legends", "Enabled", true,
                new ConfigDescription(
                    "Valheim Legends on or off for everyone, right away (no restart). Only the host can change it. Your class and Legends skills are kept while it is off.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // The gates read the value on each call, so a change only needs OnSwitched and no
            // repatching.
            _enabled.SettingChanged += (_, __) => OnSwitched();

            _deepNorthZone = Config.Bind("Valheim Legends", "Zone Charge in the Deep North", true,
                "The Enchanter's Zone Charge has a buff for every biome but the Deep North: there it only cost stamina and started its cooldown. On: in the Deep North it gives the Mountain buff (less frost damage, stamina back every 5 seconds), so its shock works there too.");

            _chiBlast = Config.Bind("Valheim Legends", "Chi Blast needs 5 chi", true,
                new ConfigDescription(
                    "The Monk's Chi Blast says it costs 5 chi, but Legends only checked for 1, and the bolt's hit gives 1 chi back: with any chi it could be fired every second without end. On: it needs 5 chi. It still uses all your chi, and its damage still grows with it. Surge (blocking + the same key) still needs 1. Only the host can change it.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            var harmony = ModuleHarmony;
            // The skill keeping is patched whether or not Legends is present.
            harmony.PatchAll(typeof(KeepSkills));
            if (Chainloader.PluginInfos.TryGetValue(LegendsGuid, out var legendsInfo) && legendsInfo.Instance != null)
            {
                // Legends' types are looked up by name in the assembly of its live plugin
                // instance.
                _legends = legendsInfo.Instance.GetType().Assembly;
                GateLegends(harmony);
                GuardDamageHook(harmony);
                DeepNorthZoneCharge(harmony);
                ChiBlastCost(harmony);
                var onDamaged = AccessTools.Method(_legends.GetType("ValheimLegends.SE_BiomeMountain"), "OnDamaged");
                if (onDamaged != null)
                    harmony.Patch(onDamaged, prefix: new HarmonyMethod(typeof(Plugin), nameof(MountainResist)));
            }
            else
                Logger.LogWarning("Valheim Legends is not installed; the switch does nothing.");
        }

        // ---- Zone Charge through the Mountain buff in the Deep North ----

        void DeepNorthZoneCharge(Harmony harmony)
        {
            var input = AccessTools.Method(_legends.GetType("ValheimLegends.Class_Enchanter"), "Process_Input");
            if (input == null)
            {
                Logger.LogWarning("Legends' Enchanter not found: Zone Charge stays without a buff in the Deep North.");
                return;
            }
            // Harmony runs the transpiler inside Patch, so the count logged on the next line
            // covers this patch only.
            _biomeChecks = 0;
            harmony.Patch(input, transpiler: new HarmonyMethod(typeof(Plugin), nameof(ZoneChargeBiome)));
            Logger.LogInfo($"Zone Charge in the Deep North gives the Mountain buff ({_biomeChecks} biome checks).");
        }

        static int _biomeChecks;

        /// <summary>Legends' calls of Player.GetCurrentBiome go through ZoneBiome, where the Deep North can count as Mountain.</summary>
        static IEnumerable<CodeInstruction> ZoneChargeBiome(IEnumerable<CodeInstruction> instructions)
        {
            var getBiome = AccessTools.Method(typeof(Player), nameof(Player.GetCurrentBiome));
            var zoneBiome = AccessTools.Method(typeof(Plugin), nameof(ZoneBiome));
            foreach (var i in instructions)
            {
                // A call or callvirt of the instance method GetCurrentBiome leaves the player on
                // the stack, which the static ZoneBiome(Player) takes as its argument; only the
                // opcode and target change, and it must be Call because ZoneBiome is static.
                if (i.Calls(getBiome))
                {
                    i.opcode = OpCodes.Call;
                    i.operand = zoneBiome;
                    _biomeChecks++;
                }
                yield return i;
            }
        }

        /// <summary>
        /// Needed chi; replaced by Legends' own cost when that can be read.
        /// </summary>
        static int _chiCost = 5;
        static int _chiChecks;

        void ChiBlastCost(Harmony harmony)
        {
            var input = AccessTools.Method(_legends.GetType("ValheimLegends.Class_Monk"), "Process_Input");
            var costProp = AccessTools.Property(_legends.GetType("ValheimLegends.VL_Utility"), "GetPsiBoltCost");
            // Example: a cost of 5.4 becomes 5; a missing property, a non-float value or one below
            // 1 keeps 5.
            if (costProp != null && costProp.GetValue(null) is float cost && cost >= 1)
                _chiCost = Mathf.RoundToInt(cost);
            if (input == null)
            {
                Logger.LogWarning("Legends' Monk not found: Chi Blast keeps its check for 1 chi.");
                return;
            }
            _chiChecks = 0;
            harmony.Patch(input, transpiler: new HarmonyMethod(typeof(Plugin), nameof(ChiBlastCheck)));
            // Exactly one rewritten check counts as success; any other count gets a warning and
            // the Monk keeps its check for 1.
            if (_chiChecks == 1)
                Logger.LogInfo($"Chi Blast needs {_chiCost} chi.");
            else
                Logger.LogWarning($"Chi Blast: Legends' chi check not found ({_chiChecks}); it keeps needing 1 chi.");
        }

        /// <summary>The first check of SE_Monk.hitCount against 1 asks ChiBlastNeeds instead.</summary>
        static IEnumerable<CodeInstruction> ChiBlastCheck(IEnumerable<CodeInstruction> instructions)
        {
            var hitCount = AccessTools.Field(_legends.GetType("ValheimLegends.SE_Monk"), "hitCount");
            var chiNeeded = AccessTools.Method(typeof(Plugin), nameof(ChiBlastNeeds));
            var list = instructions.ToList();
            // Only the first hitCount-then-1 pair is replaced, because the loop stops once it is
            // found, also when Harmony runs this again for a later patch. Later comparisons with 1
            // keep their constant.
            var found = false;
            for (var i = 0; i + 1 < list.Count && !found; i++)
                if (hitCount != null && list[i].LoadsField(hitCount) && list[i + 1].opcode == OpCodes.Ldc_I4_1)
                {
                    // Ldc_I4_1 pushes the int 1; a call of the argument-free static ChiBlastNeeds
                    // pushes an int in the same place, so the comparison after it only gets a new
                    // right-hand value.
                    list[i + 1].opcode = OpCodes.Call;
                    list[i + 1].operand = chiNeeded;
                    found = true;
                    _chiChecks++;
                }
            return list;
        }

        /// <summary>Surge keeps the cost of 1 chi: while blocking the same check belongs to it.</summary>
        static int ChiBlastNeeds()
        {
            var player = Player.m_localPlayer;
            // Example: switch on, a local player not blocking and a cost of 5 give 5; blocking, no
            // local player or the switch off give 1.
            return _chiBlast.Value && player != null && !player.IsBlocking() ? _chiCost : 1;
        }

        /// <summary>
        /// ___resistModifier is Harmony's by-reference access to the instance's private field, set
        /// before OnDamaged runs; values above 1 become 0.8, values up to 1 stay.
        /// </summary>
        static void MountainResist(ref float ___resistModifier)
        {
            if (___resistModifier > 1f)
                ___resistModifier = 0.8f;
        }

        /// <summary>
        /// Example: Deep North with the switch on gives Mountain; with the switch off, or in any
        /// other biome, the real biome is returned.
        /// </summary>
        static Heightmap.Biome ZoneBiome(Player player) =>
            player.GetCurrentBiome() is var biome && biome == Heightmap.Biome.DeepNorth && _deepNorthZone.Value
                ? Heightmap.Biome.Mountain : biome;

        // ---- Legends' damage hook failing with a null reference on a hit without an attacker lets the damage through ----

        void GuardDamageHook(Harmony harmony)
        {
            // The '+' is the reflection form for a class nested in ValheimLegends.
            var hook = _legends.GetType("ValheimLegends.ValheimLegends+VL_Damage_Patch");
            var prefix = hook == null ? null : AccessTools.Method(hook, "Prefix");
            // Only a bool prefix has a result that can be set to let the game's method run, so
            // anything else stays unpatched.
            if (prefix == null || prefix.ReturnType != typeof(bool))
                return;
            harmony.Patch(prefix, finalizer: new HarmonyMethod(typeof(Plugin), nameof(DamageHookFailed)));
        }

        /// <summary>
        /// As a Harmony finalizer this runs after the Legends prefix, thrown or not. Returning null
        /// swallows the exception, and setting __result true makes the prefix report true so the
        /// game's damage handling still runs. Any other exception, or a hit with an attacker, is
        /// handed back and thrown as before.
        /// </summary>
        static Exception DamageHookFailed(Exception __exception, ref bool __result, ref HitData hit)
        {
            if (!(__exception is NullReferenceException) || hit == null || hit.GetAttacker() != null)
                return __exception;
            __result = true; // let the damage through
            return null;
        }

        /// <summary>Every hook Legends registered under its harmony id is gated by the switch, but those in AlwaysOn.</summary>
        void GateLegends(Harmony harmony)
        {
            var gateBool = new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(GateBool)));
            var gateVoid = new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(GateVoid)));
            var gated = 0;
            var always = 0;
            // ToList takes a snapshot, because patching in the loop adds Legends' patch methods
            // themselves to Harmony's patched set.
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                // The key names the game method Legends patched, not the Legends patch method;
                // that is what AlwaysOn lists.
                var key = $"{method.DeclaringType?.Name}.{method.Name}";
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Where(p => p.owner == LegendsHarmonyId))
                {
                    if (AlwaysOn.Contains(key)) { always++; continue; }
                    try
                    {
                        // The gate goes onto the Legends patch method itself, picked by its return
                        // type; a failing patch is logged and the loop goes on.
                        harmony.Patch(patch.PatchMethod, patch.PatchMethod.ReturnType == typeof(bool) ? gateBool : gateVoid);
                        gated++;
                    }
                    catch (Exception e) { Logger.LogWarning($"Could not gate Legends hook on {key}: {e.Message}"); }
                }
            }
            Logger.LogInfo($"Legends switch ready: {gated} gameplay hooks gated, {always} data hooks always on. Legends is {(_enabled.Value ? "ON" : "OFF")}.");
        }

        /// <summary>Hooks that must survive the switch being off:</summary>
        static readonly HashSet<string> AlwaysOn = new HashSet<string>
        {
            "ZNet.Awake", "ZNet.RPC_PeerInfo", "ZNet.OnDestroy",
            "ZNetScene.Awake", "ObjectDB.Awake", "ObjectDB.CopyOtherDB",
            "ObjectDB.GetStatusEffect", "Hud.Awake",
            "PlayerProfile.SavePlayerToDisk", "PlayerProfile.LoadPlayerFromDisk", "PlayerProfile.LoadPlayerData",
            "Skills.IsSkillValid", "Skills.GetSkillDef", "Skills.CheatRaiseSkill", "Player.RaiseSkill",
            "Player.OnSpawned", "Player.OnRespawn",
            "Menu.OnQuit", "Menu.OnLogout",
            "Terminal.TryRunCommand"
        };

        /// <summary>
        /// Off: the Legends patch body is skipped and reports true, which for a Legends prefix lets
        /// the game's method run. On: the Legends patch runs as usual.
        /// </summary>
        static bool GateBool(ref bool __result)
        {
            if (_enabled.Value) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Returning false skips a void Legends patch method entirely.
        /// </summary>
        static bool GateVoid() => _enabled.Value;

        void OnSwitched()
        {
            _log.LogInfo($"Valheim Legends switched {(_enabled.Value ? "ON" : "OFF")}");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"Valheim Legends {(_enabled.Value ? "ON" : "OFF")}");
            // Turning the switch on does nothing more here.
            if (!_enabled.Value)
                RemoveAbilityBar();
            // A zero timer makes Update sweep on its next frame once the switch is off.
            _sweepTimer = 0f;
        }

        static void RemoveAbilityBar()
        {
            // The public static abilitiesStatus list holds the bar's icons; each non-null icon's
            // GameObject is destroyed and the field cleared. If Legends, the type or such a list
            // is absent, nothing happens.
            var field = _legends?.GetType("ValheimLegends.ValheimLegends")?.GetField("abilitiesStatus", BindingFlags.Static | BindingFlags.Public);
            if (!(field?.GetValue(null) is List<RectTransform> icons)) return;
            foreach (var icon in icons)
                if (icon != null) UnityEngine.Object.Destroy(icon.gameObject);
            field.SetValue(null, null);
        }

        float _sweepTimer;

        void Update()
        {
            // With the switch off, Legends' status effects are taken off the local player every half second.
            if (_legends == null || _enabled.Value || Player.m_localPlayer == null) return;
            _sweepTimer -= Time.deltaTime;
            if (_sweepTimer > 0f) return;
            _sweepTimer = 0.5f;
            var seman = Player.m_localPlayer.GetSEMan();
            // The list is copied because removing effects changes it; an effect belongs to Legends
            // when its type is defined in the Legends assembly.
            foreach (var se in seman.GetStatusEffects().ToList())
                if (se != null && se.GetType().Assembly == _legends)
                    seman.RemoveStatusEffect(se.NameHash(), true);
        }

        /// <summary>Skills the game does not know (such as Legends' while it is off) are read on load and written back on save, so they are not lost.</summary>
        static class KeepSkills
        {
            sealed class KeptSkill
            {
                public int Type;
                public float Level, Acc;
            }

            sealed class Kept
            {
                public readonly List<KeptSkill> Skills = new List<KeptSkill>();
            }

            /// <summary>
            /// The kept list lives as long as its Skills instance without keeping that instance in
            /// memory.
            /// </summary>
            static readonly ConditionalWeakTable<Skills, Kept> KeptSkills = new ConditionalWeakTable<Skills, Kept>();
            /// <summary>
            /// The game's private IsSkillValid decides which loaded entries are kept here: those it
            /// rejects.
            /// </summary>
            static readonly Func<Skills.SkillType, bool> IsSkillValid = AccessTools.MethodDelegate<Func<Skills.SkillType, bool>>(AccessTools.Method(typeof(Skills), "IsSkillValid"));

            [HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
            [HarmonyPrefix]
            static void Load(Skills __instance, ZPackage pkg)
            {
                var kept = KeptSkills.GetOrCreateValue(__instance);
                // Cleared on each load so entries from an earlier load of the same Skills are not
                // written again.
                kept.Skills.Clear();
                // The position is restored in finally, so the game's Load reads the package from
                // the same start, also when reading here throws.
                var pos = pkg.GetPos();
                try
                {
                    var version = pkg.ReadInt();
                    var count = pkg.ReadInt();
                    for (var i = 0; i < count; i++)
                    {
                        var type = pkg.ReadInt();
                        var level = pkg.ReadSingle();
                        // Layout: version, count, then per skill a type int, a level float and,
                        // from version 2, an accumulator float.
                        var acc = version >= 2 ? pkg.ReadSingle() : 0f;
                        if (!IsSkillValid((Skills.SkillType)type))
                            kept.Skills.Add(new KeptSkill { Type = type, Level = level, Acc = acc });
                    }
                }
                finally
                {
                    pkg.SetPos(pos);
                }
            }

            [HarmonyPatch(typeof(Skills), nameof(Skills.Save))]
            [HarmonyPrefix]
            static bool Save(Skills __instance, ZPackage pkg, Dictionary<Skills.SkillType, Skills.Skill> ___m_skillData)
            {
                // With nothing kept the game's own Save runs.
                if (!KeptSkills.TryGetValue(__instance, out var kept) || kept.Skills.Count == 0)
                    return true;
                var saved = kept.Skills.FindAll(s => !___m_skillData.ContainsKey((Skills.SkillType)s.Type)); // the game took a skill type over since: its own value wins
                // Writes the layout Load reads, as version 2. Example: 10 game skills and 3 kept
                // ones, one of which the game now has, write a count of 12, then the 10 game
                // entries and the 2 others.
                pkg.Write(2);
                pkg.Write(___m_skillData.Count + saved.Count);
                foreach (var s in ___m_skillData.Values)
                {
                    pkg.Write((int)s.m_info.m_skill);
                    pkg.Write(s.m_level);
                    pkg.Write(s.m_accumulator);
                }
                foreach (var s in saved)
                {
                    pkg.Write(s.Type);
                    pkg.Write(s.Level);
                    pkg.Write(s.Acc);
                }
                // False skips the game's Save, since the package is already complete.
                return false;
            }
        }
    }
}
