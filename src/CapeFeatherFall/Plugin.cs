/*
 * Gives the SlowFall status effect to a player wearing any cape switched on in the config. A
 * postfix on Humanoid.UpdateEquipmentStatusEffects adds the effect to the private equipment-effect
 * set and to the status-effect manager. Refresh invokes that same method on the local player, so
 * load, unload and every switch change take effect at once. Switches, keyed by prefab name, is the
 * only state the postfix reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace CapeFeatherFall;

public class Plugin : FentetorModule
{
  public const string Guid = "fentetor.valheim.capefeatherfall";
  public const string Name = "Fentetor's Cape Feather Fall";
  public const string Version = "1.0.0";

  // the same effect the Feather Cape uses: reduced gravity and no fall damage
  static readonly int SlowFall = StringExtensionMethods.GetStableHashCode("SlowFall");

  // (prefab name, label)
  static readonly string[][] Capes = new[]
  {
    new[] { "CapeDeerHide", "Deer Hide Cape" },
    new[] { "CapeTrollHide", "Troll Hide Cape" },
    new[] { "CapeLinen", "Linen Cape" },
    new[] { "CapeWolf", "Wolf Fur Cape" },
    new[] { "CapeLox", "Lox Cape" },
    new[] { "CapeAsksvin", "Asksvin Cloak" },
    new[] { "CapeAsh", "Ashen Cape" },
    new[] { "CapeDeepNorth", "Moose Hide Cape" },
    new[] { "CapeDeepNorthMage", "Cape of the Caller" },
    new[] { "CapeOdin", "Cape of Oden" },
  };

  /// <summary>
  /// The one cape whose switch defaults to true.
  /// </summary>
  const string OnByDefault = "CapeDeepNorthMage";

  /// <summary>
  /// Keyed by prefab name so the postfix can match the shoulder item's m_dropPrefab.name directly.
  /// </summary>
  static readonly Dictionary<string, ConfigEntry<bool>> Switches = new();

  static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
  static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> WornEffects = AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");
  static readonly MethodInfo UpdateWornEffects = AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects")!;

  void Awake()
  {
    // The dictionary is static, so this clears entries left by an earlier instance.
    Switches.Clear();
    foreach (var cape in Capes)
    {
      var on = cape[0] == OnByDefault;
      var entry = Config.Bind("Capes", cape[1], on, $"Wearing the {cape[1]} gives feather fall: you fall slowly and take no fall damage, as with the Feather Cape.");
      // When FirstTime returns true for this key, a saved false for the default-on cape is
      // overwritten with true.
      if (on && FirstTime($"{cape[0]} on")) entry.Value = true;
      // Each change reruns the equipment update, so toggling a cape applies without re-equipping
      // it.
      entry.SettingChanged += (s, e) => Refresh();
      Switches[cape[0]] = entry;
    }
    PatchModule(typeof(Plugin));
    Refresh();
  }

  void OnDestroy()
  {
    // Emptying Switches first means the postfix finds no enabled cape during this last Refresh.
    Switches.Clear();
    Refresh();
  }

  static void Refresh()
  {
    if (Player.m_localPlayer != null)
      UpdateWornEffects?.Invoke(Player.m_localPlayer, null);
  }

  [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
  [HarmonyPostfix]
  static void AddFeatherFall(Humanoid __instance)
  {
    // Only players get the effect, not other humanoids.
    if (__instance is not Player) return;
    var prefab = Shoulder(__instance)?.m_dropPrefab;
    // Capes with no entry, or with their switch off, leave the effects as the game built them.
    if (prefab == null || !Switches.TryGetValue(prefab.name, out var enabled) || !enabled.Value) return;

    var effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(SlowFall) : null;
    var worn = WornEffects(__instance);
    // The Contains check stops the effect being added twice, for example when a worn item already
    // supplies SlowFall.
    if (effect == null || worn == null || worn.Contains(effect)) return;

    worn.Add(effect);
    __instance.GetSEMan().AddStatusEffect(effect);
  }
}
