/*
 * Adds a breeding checklist to the hover text of tamed animals. A Harmony postfix on
 * Tameable.GetHoverText, set to run last, appends whatever Status returns and swallows any
 * exception so the game's own text is kept. Status reads the animal's networked ZDO values
 * (pregnancy start, love points, last feeding) through the private m_nview field. It then counts
 * nearby creatures to report crowding and partners. Awake binds the config entry before patching,
 * because the postfix reads _enabled.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace BreedingStatus;

public class Plugin : FentetorModule
{
  public const string Guid = "fentetor.valheim.breedingstatus";
  public const string Name = "Fentetor's Breeding Status";
  public const string Version = "1.0.2";

  void MigrateConfig()
  {
    // Reads a config from the older "welravan.valheim." prefix once, only if this module has no
    // file of its own yet.
    var old = Path.Combine(Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
    // Leaves an existing config untouched, and does nothing when there is no old file to bring
    // over.
    if (File.Exists(Config.ConfigFilePath) || !File.Exists(old)) return;
    File.Copy(old, Config.ConfigFilePath);
    // Reloading makes the entries bound later in Awake read the copied values.
    Config.Reload();
  }

  static ConfigEntry<bool> _enabled = null!;

  /// <summary>
  /// A field reference to the private m_nview, built once and reused on every hover.
  /// </summary>
  static readonly AccessTools.FieldRef<Tameable, ZNetView> TameView = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");

  void Awake()
  {
    // Runs before Bind so the bound entry sees the migrated value.
    MigrateConfig();
    _enabled = Config.Bind("General", "Show breeding status", true, "Show why a tamed animal is or is not breeding when you hover over it.");
    PatchModule(typeof(Plugin));
  }

  [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  static void HoverPostfix(Tameable __instance, ref string __result)
  {
    // An empty result means the game showed no text, so nothing is appended to it.
    if (!_enabled.Value || __instance == null || string.IsNullOrEmpty(__result)) return;
    try
    {
      var status = Status(__instance);
      if (status != null) __result += status;
    }
    catch (Exception) { } // a hover text failing is nothing to get excited about
  }

  static string Status(Tameable tameable)
  {
    if (!tameable.IsTamed()) return null;

    var procreation = tameable.GetComponent<Procreation>();
    var nview = TameView(tameable);
    var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
    // A null return tells the postfix to add nothing, so animals without Procreation, or with no
    // valid network object, keep their plain hover text.
    if (procreation == null || zdo == null || ZNet.instance == null || ZNetScene.instance == null) return null;

    var now = ZNet.instance.GetTime();
    var pos = tameable.transform.position;
    var status = new StringBuilder();

    // The pregnancy start is stored as DateTime ticks, and 0 means not pregnant.
    var pregnantSince = zdo.GetLong(ZDOVars.s_pregnant, 0L);
    if (pregnantSince != 0L)
    {
      // Example: a duration of 60 with pregnancy starting 45 s ago leaves 15, shown as "offspring
      // in 15s". Zero or less shows the next-check text instead. Returning early hides the love,
      // food and space lines while pregnant.
      var remaining = procreation.m_pregnancyDuration - (now - new DateTime(pregnantSince)).TotalSeconds;
      status.Append(remaining > 0
          ? $"\n<color=#ff9ed8>Pregnant: offspring in {Math.Ceiling(remaining)}s</color>"
          : "\n<color=#ff9ed8>Pregnant: offspring at the next check</color>");
      return status.ToString();
    }

    var love = zdo.GetInt(ZDOVars.s_lovePoints, 0);
    status.Append($"\n<color=#ff9ed8>Breeding: love {love}/{procreation.m_requiredLovePoints}</color>");

    // With no feeding timestamp the value reads as 0 ticks, so the elapsed time is huge, fedLeft
    // is negative and the animal shows as hungry.
    var fedLeft = tameable.m_fedDuration - (now - new DateTime(zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds;
    status.Append(fedLeft > 0 ? Ok($"Fed ({Duration(fedLeft)} left)") : Bad("Hungry: feed it to breed"));

    var ai = tameable.GetComponent<BaseAI>();
    if (ai != null && ai.IsAlerted()) status.Append(Bad("Alerted: no breeding during danger"));

    var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
    var offspring = procreation.m_offspring != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(procreation.m_offspring)) : null;
    // If the animal's own prefab is not found, the crowding and partner lines are left out. The
    // offspring count is skipped when the offspring is the same prefab, so the adults are not
    // counted twice.
    if (prefab != null)
    {
      // young count against the cap too
      var total = SpawnSystem.GetNrOfInstances(prefab, pos, procreation.m_totalCheckRange, false, false)
          + (offspring != null && offspring != prefab ? SpawnSystem.GetNrOfInstances(offspring, pos, procreation.m_totalCheckRange, false, false) : 0);
      var space = $"{total}/{procreation.m_maxCreatures} within {procreation.m_totalCheckRange:0} m (incl. young)";
      // The limit is inclusive. Example: with a maximum of 4, a count of 3 shows Space 3/4 and a
      // count of 4 shows Too crowded.
      status.Append(total >= procreation.m_maxCreatures
          ? Bad("Too crowded: " + space)
          : Ok("Space: " + space));

      // Species with m_noPartnerOffspring set get no partner line at all.
      if (procreation.m_noPartnerOffspring == null)
      {
        var partner = SpawnSystem.GetNrOfInstances(procreation.m_seperatePartner != null ? procreation.m_seperatePartner : prefab, pos, procreation.m_partnerCheckRange, false, true);
        // Example: a count of 2 for the animal's own prefab, while this animal is ready, gives 1
        // found and a partner line. A separate partner prefab's count is used as it is.
        var found = procreation.m_seperatePartner != null ? partner : partner - (procreation.ReadyForProcreation() ? 1 : 0); // the animal itself doesn't count
        status.Append(found > 0 ? Ok($"Partner within {procreation.m_partnerCheckRange:0} m") : Bad($"No ready partner within {procreation.m_partnerCheckRange:0} m"));
      }
    }

    return status.ToString();
  }

  /// <summary>
  /// The leading newline puts each entry on its own line, and the sign and colour mark it as met.
  /// </summary>
  static string Ok(string text) => $"\n<color=#8fe08f>+ {text}</color>";
  static string Bad(string text) => $"\n<color=#ff7070>- {text}</color>";

  /// <summary>
  /// Above a minute the value is rounded down to whole minutes, otherwise up to whole seconds.
  /// Example: 125 gives "2 min" and 59.2 gives "60s".
  /// </summary>
  static string Duration(double seconds) =>
      seconds >= 60 ? $"{Math.Floor(seconds / 60)} min" : $"{Math.Ceiling(seconds)}s";
}
