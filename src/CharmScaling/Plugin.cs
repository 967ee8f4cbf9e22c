/*
 * Rescales the duration of the Charm status effect by the summoner's Alteration skill. A prefix on
 * SEMan.AddStatusEffect changes the effect's m_ttl before the game applies it. The duration is
 * linear between the two configured durations.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;
using ValheimLegends;

namespace CharmScaling;

public class Plugin : FentetorModule
{
  public const string Guid = "fentetor.valheim.charmscaling";
  public const string Name = "Fentetor's Charm Scaling";
  public const string Version = "1.0.2";

  void MigrateConfig()
  {
    // Reads a config from the older "welravan.valheim." prefix once, only if this module has no
    // file of its own yet.
    var old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
    if (File.Exists(Config.ConfigFilePath) || !File.Exists(old)) return;
    File.Copy(old, Config.ConfigFilePath);
    Config.Reload();
  }

  static ConfigEntry<float> _baseSeconds = null!;
  static ConfigEntry<float> _maxSeconds = null!;

  void Awake()
  {
    MigrateConfig();
    _baseSeconds = Config.Bind("Charm", "Duration at skill 0 (s)", 30f, "How long Charm lasts, in seconds, at Alteration skill 0.");
    _maxSeconds = Config.Bind("Charm", "Duration at skill 100 (s)", 60f, "How long Charm lasts, in seconds, at Alteration skill 100. In between it grows evenly (45 s at skill 50 with the defaults).");
    PatchModule(typeof(Plugin));
  }

  [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
  [HarmonyPrefix]
  static void AddStatusEffect(StatusEffect statusEffect)
  {
    // Other effects, and charms with no summoner, keep their normal duration.
    if (statusEffect is not SE_Charm charm || charm.summoner == null) return;
    // A summoner without the Alteration skill counts as skill 0, and levels are clamped to 0–100.
    var skill = Mathf.Clamp(charm.summoner.GetSkills().GetSkillList().Find(s => s.m_info == ValheimLegends.ValheimLegends.AlterationSkillDef)?.m_level ?? 0f, 0f, 100f);
    var seconds = Mathf.Lerp(_baseSeconds.Value, _maxSeconds.Value, skill / 100f);
    // The change is a ratio, not an assignment. Example: if m_baseTTL were 30 and m_ttl equal to
    // it, skill 50 with the defaults gives 45 s, so m_ttl is multiplied by 1.5.
    charm.m_ttl *= seconds / SE_Charm.m_baseTTL;
  }
}
