/*
 * Makes dropped items float by adding a Floating component in a prefix to ItemDrop.Awake. Buoyancy
 * settings are copied from an item prefab that already floats. Three settings filter which items
 * get the component: the on/off switch, a case-insensitive set of excluded names and a height cap
 * above sea level. The template is found lazily and kept in _template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace FloatingLoot;

public class Plugin : FentetorModule
{
  public const string Guid = "fentetor.valheim.floatingloot";
  public const string Name = "Fentetor's Floating Loot";
  public const string Version = "1.0.1";

  void MigrateConfig()
  {
    // Looks for a config file of the same name under the older "welravan.valheim." prefix, in the
    // BepInEx config folder.
    var old = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
    // Skips the copy when this module already has its own file or there is nothing to migrate.
    if (File.Exists(Config.ConfigFilePath) || !File.Exists(old)) return;
    File.Copy(old, Config.ConfigFilePath);
    Config.Reload();
  }

  static ConfigEntry<bool> _enabled = null!;
  static ConfigEntry<string> _excluded = null!;
  static ConfigEntry<float> _maxHeight = null!;

  /// <summary>
  /// ParseExcluded replaces the whole set rather than changing it in place.
  /// </summary>
  static HashSet<string> _excludedSet = new(StringComparer.OrdinalIgnoreCase);

  static Floating _template;

  void Awake()
  {
    MigrateConfig();
    _enabled = Config.Bind("General", "Enabled", true, "Dropped items float on water instead of sinking (items dropped after you turn it on).");
    _excluded = Config.Bind("General", "Excluded items", "", "Items that should still sink, comma-separated, by their internal name (the one the spawn console command uses), e.g. \"Coins, IronScrap\".");
    _maxHeight = Config.Bind("General", "Max height above water (m)", 50f, new ConfigDescription("Items that drop higher than this above sea level do not float (they will not reach water anyway; saves performance). 0 = all items float.", new AcceptableValueRange<float>(0f, 500f)));

    // The list is parsed again on every change, so edits apply to the next dropped item without a
    // restart.
    _excluded.SettingChanged += (_, _) => ParseExcluded();
    ParseExcluded();

    PatchModule(typeof(Plugin));
  }

  /// <summary>
  /// Example: "Coins, IronScrap," gives {Coins, IronScrap}; blank entries are dropped and a null
  /// value counts as empty.
  /// </summary>
  static void ParseExcluded() =>
      _excludedSet = new HashSet<string>((_excluded.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);

  [HarmonyPatch(typeof(ItemDrop), "Awake")]
  [HarmonyPrefix]
  static void ItemAwake(ItemDrop __instance)
  {
    if (!_enabled.Value) return;
    var go = __instance.gameObject;
    // Items that already float, or that handle water themselves, are left alone.
    if (go.GetComponent<Floating>() != null || go.GetComponent<IWaterInteractable>() != null) return;

    // An item needs physics, a network object and a collider before buoyancy can act on it.
    if (go.GetComponent<Rigidbody>() == null || go.GetComponent<ZNetView>() == null || go.GetComponentInChildren<Collider>() == null) return;
    // Utils.GetPrefabName is used so that a spawned object's name can be compared with the
    // configured internal names.
    if (_excludedSet.Count > 0 && _excludedSet.Contains(Utils.GetPrefabName(go))) return;

    // anything spawning above this has no chance to reach water
    if (_maxHeight.Value > 0 && ZoneSystem.instance != null && go.transform.position.y - ZoneSystem.instance.m_waterLevel > _maxHeight.Value) return;

    // The component is added before the template check, so without a template it keeps its own
    // default values.
    var fl = go.AddComponent<Floating>();
    var template = Template();
    if (template == null) return;

    fl.m_waterLevelOffset = template.m_waterLevelOffset;
    fl.m_forceDistance = template.m_forceDistance;
    fl.m_force = template.m_force;
    fl.m_balanceForceFraction = template.m_balanceForceFraction;
    fl.m_damping = template.m_damping;
    fl.m_impactEffects = template.m_impactEffects;
  }

  static Floating Template()
  {
    // A null result while ObjectDB is not ready is not cached, so the next dropped item tries the
    // lookup again.
    if (_template != null || ObjectDB.instance == null) return _template;
    var wood = ObjectDB.instance.GetItemPrefab("Wood");
    // Wood is checked first; otherwise the first item prefab that has a Floating component is
    // used.
    if (wood != null && wood.TryGetComponent(out _template)) return _template;

    foreach (var item in ObjectDB.instance.m_items)
      if (item != null && item.TryGetComponent(out _template)) return _template;
    // With no floating prefab at all, the new component keeps its defaults.
    return null;
  }
}
