using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using SolveRa;

namespace QuiverToggle;

/// <summary>
/// Better Archery parks a quiver model on your back. Choose whose quivers to show: your own and/or
/// the other players'. A change of either choice applies at once to every quiver there is.
/// </summary>
public class Plugin : FentetorModule
{
  static ConfigEntry<bool> _own;
  static ConfigEntry<bool> _others;

  /// <summary>Better Archery's own map of every player's quiver, for switching it off in place.</summary>
  static AccessTools.FieldRef<Dictionary<Humanoid, GameObject>> _instances;

  void Awake()
  {
    _own = Config.Bind("General", "Show your quiver", true, "The quiver on your own character's back. Off = hidden.");
    _others = Config.Bind("General", "Show quivers on other players", true,
                          "The quivers on other players' backs. Off = hidden.");
    // Both settings re-apply to every quiver at once, so a change shows without waiting for Better
    // Archery to rebuild one.
    _own.SettingChanged += OnSettingChanged;
    _others.SettingChanged += OnSettingChanged;

    var patches = AccessTools.TypeByName("BetterArchery.Patches");
    var created = patches != null ? AccessTools.Method(patches, "CreateOrUpdateQuiverVisual") : null;
    var instances = patches != null ? AccessTools.Field(patches, "QuiverInstances") : null;
    // The dictionary's exact type is checked because the field ref below is typed to it; any other
    // shape leaves quivers untouched.
    if (created == null || instances == null ||
        instances.FieldType != typeof(Dictionary<Humanoid, GameObject>))
    {
      Logger.LogWarning("Better Archery's quiver model was not found (other version?); quivers stay as they are.");
      return;
    }

    _instances = AccessTools.StaticFieldRefAccess<Dictionary<Humanoid, GameObject>>(instances);
    // The postfix runs after every build or update, which would otherwise show a quiver again
    // after it was hidden.
    ModuleHarmony.Patch(created, postfix: new HarmonyMethod(typeof(Plugin), nameof(Created)));
    ApplyAll();
  }

  void OnDestroy()
  {
    _own.SettingChanged -= OnSettingChanged;
    _others.SettingChanged -= OnSettingChanged;
    if (_instances == null)
      return;
    // On unload every quiver is shown again, so nothing stays hidden once this module is gone.
    foreach (var quiver in _instances().Values)
      if (quiver != null)
        quiver.SetActive(true);
    _instances = null;
  }

  static void OnSettingChanged(object sender, System.EventArgs e) => ApplyAll();

  /// <summary>Better Archery has built or updated a quiver: keep it only where wanted.</summary>
  static void Created(Humanoid __0) => Apply(__0);

  static void ApplyAll()
  {
    if (_instances == null)
      return;
    // The keys are copied first so the loop does not walk the live dictionary while Better Archery
    // may change it.
    foreach (var humanoid in new List<Humanoid>(_instances().Keys))
      Apply(humanoid);
  }

  static void Apply(Humanoid humanoid)
  {
    if (humanoid == null || _instances == null || !_instances().TryGetValue(humanoid, out var quiver) ||
        quiver == null)
      return;
    // Only the local player's quiver follows the own-quiver setting; every other humanoid in the
    // map follows the other-players setting.
    quiver.SetActive(humanoid == Player.m_localPlayer ? _own.Value : _others.Value);
  }
}
