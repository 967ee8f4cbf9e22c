using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace LegendsToggle
{
    /// <summary>
    /// The host's values for this module's settings apply to every player, so one switch turns
    /// Legends on or off for the whole server.
    /// </summary>
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.legendstoggle";
        public const string Name = "Fentetor's Legends Toggle";
        public const string Version = "2.0.3";

        private const string LegendsGuid = "ValheimLegends";
        private const string LegendsHarmonyId = "valheim.torann.valheimlegends";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _deepNorthZone;
        private static Assembly _legends;
        private static ManualLogSource _log;
        private float _sweepTimer;

        // One-time copy of the config from its old file name, if there is no config yet.
        private void MigrateConfig()
        {
            // The old file name swaps only the prefix, e.g. "fentetor.valheim.legendstoggle"
            // becomes "welravan.valheim.legendstoggle.cfg".
            var oldPath = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            // An existing config is never overwritten, and nothing happens when there is no old
            // file.
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldPath)) return;
            File.Copy(oldPath, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            MigrateConfig();
            _log = Logger;
            _enabled = Config.Bind("Valheim Legends", "Enabled", true,
                new ConfigDescription(
                    "Valheim Legends on or off for everyone, right away (no restart). Only the host can change it. " +
                    "Your class and Legends skills are kept while it is off.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // This fires on every change of the value, so the switch takes effect at once without
            // a restart.
            _enabled.SettingChanged += (_, _) => OnSwitched();
            _deepNorthZone = Config.Bind("Valheim Legends", "Zone Charge in the Deep North", true,
                "The Enchanter's Zone Charge has a buff for every biome but the Deep North: there it only cost " +
                "stamina and started its cooldown. On: in the Deep North it gives the Mountain buff (less " +
                "frost damage, stamina back every 5 seconds), so its shock works there too.");

            var harmony = ModuleHarmony;
            // Skills are kept even when Legends is not installed, so its skills survive a save
            // made without it.
            harmony.PatchAll(typeof(KeepSkills));
            // The Legends hooks below are only touched when the Legends plugin is loaded and has
            // an instance.
            if (Chainloader.PluginInfos.TryGetValue(LegendsGuid, out var info) && info.Instance != null)
            {
                _legends = info.Instance.GetType().Assembly;
                // Gating reads Legends' patches as they are at this point, so Legends must already
                // have patched the game.
                GateLegends(harmony);
                GuardDamageHook(harmony);
                DeepNorthZoneCharge(harmony);
                var resist = AccessTools.Method(_legends.GetType("ValheimLegends.SE_BiomeMountain"), "OnDamaged");
                if (resist != null)
                    harmony.Patch(resist, postfix: new HarmonyMethod(typeof(Plugin), nameof(MountainResist)));
            }
            else Logger.LogWarning("Valheim Legends is not installed; the switch does nothing.");
        }

        // Legends' Enchanter casts by biome. Rewrites the GetCurrentBiome checks in its input handling.
        private void DeepNorthZoneCharge(Harmony harmony)
        {
            var enchanter = _legends.GetType("ValheimLegends.Class_Enchanter");
            var method = AccessTools.Method(enchanter, "Process_Input");
            if (method == null)
            {
                Logger.LogWarning("Legends' Enchanter not found: Zone Charge stays without a buff in the Deep North.");
                return;
            }
            // The transpiler raises this counter once for each call it rewrites, so it is reset
            // first to give an exact count in the log.
            _biomeChecks = 0;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(Plugin), nameof(ZoneChargeBiome)));
            Logger.LogInfo($"Zone Charge in the Deep North gives the Mountain buff ({_biomeChecks} biome checks).");
        }

        private static int _biomeChecks;

        private static IEnumerable<CodeInstruction> ZoneChargeBiome(IEnumerable<CodeInstruction> instructions)
        {
            var getBiome = AccessTools.Method(typeof(Player), nameof(Player.GetCurrentBiome));
            var zoneBiome = AccessTools.Method(typeof(Plugin), nameof(ZoneBiome));
            foreach (var i in instructions)
            {
                if (i.Calls(getBiome))
                {
                    // The instance call becomes a static call that takes the player as its
                    // argument. The stack keeps the same shape: a Player goes in and a Biome comes
                    // out.
                    i.opcode = OpCodes.Call;
                    i.operand = zoneBiome;
                    _biomeChecks++;
                }
                yield return i;
            }
        }

        // Runs after the Mountain buff's OnDamaged: a resistance modifier above 1 is capped at 0.8;
        // modifiers at or below 1 pass untouched.
        private static void MountainResist(ref float ___resistModifier)
        {
            // For example 1.3 becomes 0.8, while 0.9 and 1.0 stay as they are.
            if (___resistModifier > 1f)
                ___resistModifier = 0.8f;
        }

        private static Heightmap.Biome ZoneBiome(Player player)
        {
            var biome = player.GetCurrentBiome();
            // The setting is read on every call, so changing it takes effect without a restart.
            // Biomes other than the Deep North are returned unchanged.
            return biome == Heightmap.Biome.DeepNorth && _deepNorthZone.Value ? Heightmap.Biome.Mountain : biome;
        }

        // Legends' damage hook can throw a NullReferenceException on hits without an attacker.
        // For those the error is swallowed and the game's own damage handling runs.
        private void GuardDamageHook(Harmony harmony)
        {
            var hook = _legends.GetType("ValheimLegends.ValheimLegends+VL_Damage_Patch");
            var prefix = hook != null ? AccessTools.Method(hook, "Prefix") : null;
            // The finalizer sets a bool result, so it is only added when the hook's prefix returns
            // bool.
            if (prefix == null || prefix.ReturnType != typeof(bool)) return;
            harmony.Patch(prefix, finalizer: new HarmonyMethod(typeof(Plugin), nameof(DamageHookFailed)));
        }

        private static Exception DamageHookFailed(Exception __exception, ref bool __result, ref HitData hit)
        {
            // Any other exception, and any hit that has an attacker, is passed on unchanged.
            if (__exception is not NullReferenceException || hit == null || hit.GetAttacker() != null)
                return __exception;
            // True tells Harmony to go on and run the game's original method. Returning null
            // swallows the exception.
            __result = true;
            return null;
        }

        // Gates every Legends hook except the ones listed in AlwaysOn.
        private void GateLegends(Harmony harmony)
        {
            var boolPrefix = new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(GateBool)));
            var voidPrefix = new HarmonyMethod(AccessTools.Method(typeof(Plugin), nameof(GateVoid)));
            var gated = 0;
            var exempt = 0;
            // The list is copied first because the loop adds new patches, which changes the set of
            // patched methods.
            foreach (var original in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(original);
                if (info == null) continue;
                var name = $"{original.DeclaringType?.Name}.{original.Name}";
                // Only Legends' own prefixes and postfixes are gated. Its transpilers and
                // finalizers always run.
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Where(p => p.owner == LegendsHarmonyId))
                {
                    // Methods are matched by declaring type name plus method name, so an overload
                    // with the same name is exempt as well.
                    if (AlwaysOn.Contains(name)) { exempt++; continue; }
                    try
                    {
                        harmony.Patch(patch.PatchMethod,
                            prefix: patch.PatchMethod.ReturnType == typeof(bool) ? boolPrefix : voidPrefix);
                        // A hook that fails to patch is logged and left ungated, and the loop goes
                        // on with the next one.
                        gated++;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"Could not gate Legends hook on {name}: {ex.Message}");
                    }
                }
            }
            Logger.LogInfo($"Legends switch ready: {gated} gameplay hooks gated, {exempt} data hooks always on. " +
                           $"Legends is {(_enabled.Value ? "ON" : "OFF")}.");
        }

        // While off, Legends' hooks are skipped: a skipped bool prefix reports true, so the game's
        // own method still runs.
        private static bool GateBool(ref bool __result)
        {
            if (_enabled.Value) return true;
            // Reporting true lets the game's original method run as if Legends had let it through.
            __result = true;
            return false;
        }

        /// <summary>
        /// While off, a void hook is simply skipped.
        /// </summary>
        private static bool GateVoid() => _enabled.Value;

        private void OnSwitched()
        {
            _log.LogInfo($"Valheim Legends switched {(_enabled.Value ? "ON" : "OFF")}");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                $"Valheim Legends {(_enabled.Value ? "ON" : "OFF")}");
            // Resetting the timer makes the status sweep in Update run on the next frame.
            if (!_enabled.Value) RemoveAbilityBar();
            _sweepTimer = 0f;
        }

        private static void RemoveAbilityBar()
        {
            var field = _legends?.GetType("ValheimLegends.ValheimLegends")?.GetField("abilitiesStatus", BindingFlags.Static | BindingFlags.Public);
            // When the field is missing, null or of another type, there is nothing to remove.
            if (field?.GetValue(null) is not List<RectTransform> bar) return;
            foreach (var element in bar)
                if (element != null) Destroy(element.gameObject);
            // After its elements are destroyed, the list is cleared from the field.
            field.SetValue(null, null);
        }

        // While off, every half second removes the Legends status effects still on the local player.
        private void Update()
        {
            // The sweep only runs while Legends is off and a local player exists.
            if (_legends == null || _enabled.Value || Player.m_localPlayer == null) return;
            _sweepTimer -= Time.deltaTime;
            if (_sweepTimer > 0f) return;
            _sweepTimer = 0.5f;

            var seMan = Player.m_localPlayer.GetSEMan();
            // The status effects are copied first because effects are removed while looping.
            foreach (var status in seMan.GetStatusEffects().ToList())
                if (status != null && status.GetType().Assembly == _legends)
                    seMan.RemoveStatusEffect(status.NameHash(), true);
        }

        // Legends hooks that keep running while it is off: networking, object database, profile,
        // skill data, spawning and menus.
        private static readonly HashSet<string> AlwaysOn = new HashSet<string>
        {
            "ZNet.Awake", "ZNet.RPC_PeerInfo", "ZNet.OnDestroy",
            "ZNetScene.Awake", "ObjectDB.Awake", "ObjectDB.CopyOtherDB", "ObjectDB.GetStatusEffect",
            "Hud.Awake",
            "PlayerProfile.SavePlayerToDisk", "PlayerProfile.LoadPlayerFromDisk", "PlayerProfile.LoadPlayerData",
            "Skills.IsSkillValid", "Skills.GetSkillDef", "Skills.CheatRaiseSkill", "Player.RaiseSkill",
            "Player.OnSpawned", "Player.OnRespawn",
            "Menu.OnQuit", "Menu.OnLogout",
            "Terminal.TryRunCommand",
        };

        // Keeps skills the game does not know (such as Legends' own) through a load and save:
        // Load remembers them, Save writes them back next to the known ones.
        private static class KeepSkills
        {
            /// <summary>
            /// The table is weak, so a kept entry never keeps a Skills instance alive.
            /// </summary>
            private static readonly ConditionalWeakTable<Skills, Kept> KeptSkills = new();
            private static readonly Func<Skills.SkillType, bool> IsSkillValid =
                AccessTools.MethodDelegate<Func<Skills.SkillType, bool>>(AccessTools.Method(typeof(Skills), "IsSkillValid"));

            private sealed class Kept { public readonly List<KeptSkill> Skills = new(); }

            private sealed class KeptSkill { public int Type; public float Level; public float Acc; }

            [HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
            [HarmonyPrefix]
            private static void Load(Skills __instance, ZPackage pkg)
            {
                var kept = KeptSkills.GetOrCreateValue(__instance);
                // The list is cleared on every load, so skills from an earlier load never carry
                // over.
                kept.Skills.Clear();
                // The read position is restored even if reading throws, so the game's Load reads
                // the same package from its start.
                var start = pkg.GetPos();
                try
                {
                    var version = pkg.ReadInt();
                    var count = pkg.ReadInt();
                    for (var i = 0; i < count; i++)
                    {
                        var type = pkg.ReadInt();
                        var level = pkg.ReadSingle();
                        // Only format version 2 and later stores an accumulator, so older data
                        // gets 0.
                        var acc = version >= 2 ? pkg.ReadSingle() : 0f;
                        // Every entry is read to keep the stream aligned, but only skills the game
                        // does not know are remembered.
                        if (!IsSkillValid((Skills.SkillType)type)) // defined skills load normally
                            kept.Skills.Add(new KeptSkill { Type = type, Level = level, Acc = acc });
                    }
                }
                finally { pkg.SetPos(start); }
            }

            [HarmonyPatch(typeof(Skills), nameof(Skills.Save))]
            [HarmonyPrefix]
            private static bool Save(Skills __instance, ZPackage pkg, Dictionary<Skills.SkillType, Skills.Skill> ___m_skillData)
            {
                // When nothing was kept, the game's own Save runs unchanged.
                if (!KeptSkills.TryGetValue(__instance, out var kept) || kept.Skills.Count == 0)
                    return true;

                // Kept skills that now exist in the skill data are left out, so no skill type is
                // written twice.
                var extra = kept.Skills.FindAll(s => !___m_skillData.ContainsKey((Skills.SkillType)s.Type));
                pkg.Write(2);
                // The count includes both groups, e.g. 12 known skills plus 3 kept ones gives 15.
                pkg.Write(___m_skillData.Count + extra.Count);
                foreach (var skill in ___m_skillData.Values)
                {
                    pkg.Write((int)skill.m_info.m_skill);
                    pkg.Write(skill.m_level);
                    pkg.Write(skill.m_accumulator);
                }
                foreach (var skill in extra)
                {
                    pkg.Write(skill.Type);
                    pkg.Write(skill.Level);
                    pkg.Write(skill.Acc);
                }
                // False skips the game's Save, since the package has already been written in the
                // same layout.
                return false;
            }
        }
    }
}
