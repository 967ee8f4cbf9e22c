using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using SolveRa;

namespace PassivePowers;

/// <summary>
/// Boss stone powers always on: the chosen one, or every unlocked one, with no cooldown.
/// </summary>
public class Plugin : FentetorModule
{
  const string PowerPrefix = "GP_";
  const float CheckInterval = 5f;

  public enum PowerChoice
  {
    Selected,
    AllUnlocked
  }

  public enum UnlockSource
  {
    ActivatedStones,
    DefeatedBosses,
    PickedUpTrophies
  }

  /// <summary>The bosses behind the powers: their trophies and their defeated global keys.</summary>
  static readonly Dictionary<string, string[]> Bosses = new Dictionary<string, string[]>
  {
    { "GP_Eikthyr", new[] { "TrophyEikthyr", "defeated_eikthyr" } },
    { "GP_TheElder", new[] { "TrophyTheElder", "defeated_gdking" } },
    { "GP_Bonemass", new[] { "TrophyBonemass", "defeated_bonemass" } },
    { "GP_Moder", new[] { "TrophyDragonQueen", "defeated_dragon" } },
    { "GP_Yagluth", new[] { "TrophyGoblinKing", "defeated_goblinking" } },
    { "GP_Queen", new[] { "TrophySeekerQueen", "defeated_queen" } },
    { "GP_Fader", new[] { "TrophyFader", "defeated_fader" } }
  };

  /// <summary>The boss stones' powers, found in the object database and read again when it changes.</summary>
  static readonly List<StatusEffect> AllPowers = new List<StatusEffect>();

  /// <summary>The powers wanted on now: the chosen one and, with AllUnlocked, the unlocked ones.</summary>
  static readonly HashSet<int> Wanted = new HashSet<int>();

  /// <summary>
  /// Shared buffer: removals are collected first because the status effect list cannot change while
  /// it is walked.
  /// </summary>
  static readonly List<int> ToRemove = new List<int>();
  static ConfigEntry<PowerChoice> _powers;
  static ConfigEntry<UnlockSource> _unlockedBy;
  static ConfigEntry<bool> _showOnHud;
  static ConfigEntry<bool> _messages;

  /// <summary>Set while a power is being added, so its start message can be silenced.</summary>
  static bool _adding;

  static bool _running;
  static ObjectDB _powersOf;
  float _timer;

  void Awake()
  {
    // Both rule settings are marked admin-only, so the host's values apply to everyone.
    var setting = new ConfigurationManagerAttributes { IsAdminOnly = true };
    _powers = Config.Bind("General", "Powers", PowerChoice.Selected,
                          new ConfigDescription(
                            "Selected: the power you chose at a boss stone is always on. " +
                            "AllUnlocked: every power you have unlocked is always on (see Unlocked by). " +
                            "Set by the host, the same for everyone.", null, setting));
    _unlockedBy =
      Config.Bind("General", "Unlocked by", UnlockSource.ActivatedStones,
                  new ConfigDescription(
                    "With AllUnlocked, which powers count. " +
                    "ActivatedStones: the boss stones this character has used. " +
                    "DefeatedBosses: the bosses defeated in this world. " +
                    "PickedUpTrophies: the boss trophies this character has picked up. " +
                    "Set by the host, the same for everyone.", null, setting));
    _showOnHud = Config.Bind("General", "Show power icon", false,
                             "With Selected: keep showing the chosen power in its slot at the bottom left, always ready. " +
                             "Off = the slot stays empty, as with AllUnlocked.");
    _messages =
      Config.Bind("General", "Show power messages", false,
                  "The game's messages when a power is taken away (at death) and given back (when you respawn or log in). " +
                  "Off = no messages; the powers work the same.");
    _powers.SettingChanged += OnSettingChanged;
    _unlockedBy.SettingChanged += OnSettingChanged;

    _running = true;
    PatchModule(typeof(Plugin));
    Refresh();
  }

  void Update()
  {
    if (Player.m_localPlayer == null)
      return;
    _timer -= Time.deltaTime;
    if (_timer > 0f)
      return;
    // Every five seconds the powers are brought up to date, for changes no patch here sees.
    _timer = CheckInterval;
    Refresh(); // A boss stone destroyed elsewhere, a trophy picked up elsewhere.
  }

  static void OnSettingChanged(object sender, System.EventArgs e) => Refresh();

  void OnDestroy()
  {
    // The patches stay, so the power key still starts nothing; without the flag, no endless power
    // is re-added.
    _running = false;
    _powers.SettingChanged -= OnSettingChanged;
    _unlockedBy.SettingChanged -= OnSettingChanged;

    // Our endless powers are removed from the player: the vanilla behaviour returns.
    var player = Player.m_localPlayer;
    if (player == null)
      return;
    ToRemove.Clear();
    foreach (var se in player.GetSEMan().GetStatusEffects())
      if (IsEndlessPower(se))
        ToRemove.Add(se.NameHash());
    foreach (var hash in ToRemove)
      player.GetSEMan().RemoveStatusEffect(hash, true);
  }

  /// <summary>
  /// The endless boss powers the player should have: the chosen one (the vanilla behaviour) and,
  /// with AllUnlocked, the unlocked ones. Everything else endless is removed.
  /// </summary>
  internal static void Refresh()
  {
    var player = Player.m_localPlayer;
    if (!_running || player == null || ObjectDB.instance == null)
      return;

    CollectWanted(player);
    var seMan = player.GetSEMan();

    ToRemove.Clear();
    // Only nameless-prefix GP_ effects with no time left are touched; timed powers from a stone
    // use are left alone.
    foreach (var se in seMan.GetStatusEffects())
      if (IsEndlessPower(se) && !Wanted.Contains(se.NameHash()))
        ToRemove.Add(se.NameHash());
    foreach (var hash in ToRemove)
      seMan.RemoveStatusEffect(hash, true);

    foreach (var hash in Wanted)
    {
      var se = seMan.GetStatusEffect(hash);
      if (se == null)
      {
        // The flag lets QuietStart silence only the start messages of effects added here, and
        // finally clears it even if adding throws.
        _adding = true;
        try
        {
          se = seMan.AddStatusEffect(hash);
        }
        finally
        {
          _adding = false;
        }
      }

      // A ttl of zero keeps the effect running with no end, and makes it count as endless for the
      // next refresh.
      if (se != null)
        se.m_ttl = 0f;
    }
  }

  /// <summary>A boss power with no time to run out: the kind this module keeps on.</summary>
  static bool IsEndlessPower(StatusEffect se)
  {
    return se != null && se.m_ttl <= 0f && se.name.StartsWith(PowerPrefix, System.StringComparison.Ordinal);
  }

  static void CollectWanted(Player player)
  {
    Wanted.Clear();
    // The chosen power is always wanted, under either rule.
    var chosen = player.GetGuardianPowerName();
    if (!string.IsNullOrEmpty(chosen))
      Wanted.Add(chosen.GetStableHashCode());

    if (_powers.Value != PowerChoice.AllUnlocked)
      return;
    // The list is rebuilt only when the object database instance changes, e.g. a new world or
    // reload.
    UpdatePowerList();
    // Trophies are read lazily, once per refresh, only if the trophy rule needs them.
    List<string> trophies = null;

    foreach (var power in AllPowers)
      if (IsUnlocked(player, power.name, ref trophies))
        Wanted.Add(power.NameHash());
  }

  /// <summary>The boss powers: every status effect in the object database named like one.</summary>
  static void UpdatePowerList()
  {
    if (_powersOf == ObjectDB.instance)
      return;
    _powersOf = ObjectDB.instance;
    AllPowers.Clear();
    foreach (var se in ObjectDB.instance.m_StatusEffects)
      if (se != null && se.name.StartsWith(PowerPrefix, System.StringComparison.Ordinal))
        AllPowers.Add(se);
  }

  /// <summary>Whether the power is unlocked by this character, under the chosen rule.</summary>
  static bool IsUnlocked(Player player, string power, ref List<string> trophies)
  {
    switch (_unlockedBy.Value)
    {
      case UnlockSource.DefeatedBosses:
        // Index 1 of a boss entry is its global key; powers not in Bosses never count by this
        // rule.
        return Bosses.TryGetValue(power, out var byKey) &&
                 ZoneSystem.instance != null &&
                 ZoneSystem.instance.GetGlobalKey(byKey[1]);
      case UnlockSource.PickedUpTrophies:
      {
        if (!Bosses.TryGetValue(power, out var byTrophy))
          return false;
        trophies ??= player.GetTrophies();
        // Index 0 is the trophy prefab name.
        return trophies.Contains(byTrophy[0]);
      }
      default:
        // ActivatedStones: the unique key a stone sets when used.
        return player.HaveUniqueKey(power);
    }
  }

  [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Setup))]
  [HarmonyPrefix]
  static void QuietStart(StatusEffect __instance)
  {
    // Setup is a prefix, so clearing the start message before it runs hides it for this add only.
    if (_adding && !_messages.Value)
      __instance.m_startMessage = "";
  }

  [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Stop))]
  [HarmonyPrefix]
  static void QuietStop(StatusEffect __instance)
  {
    // Stop messages are hidden for every endless power, including those removed at death.
    if (!_messages.Value && IsEndlessPower(__instance))
      __instance.m_stopMessage = "";
  }

  /// <summary>A power was chosen at a stone: the endless powers are brought up to date.</summary>
  [HarmonyPatch(typeof(ItemStand), "DelayedPowerActivation")]
  [HarmonyPostfix]
  static void PowerChosen() => Refresh();

  /// <summary>Powers are lost at death: they are given back when the local player spawns.</summary>
  [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
  [HarmonyPostfix]
  static void Spawned(Player __instance)
  {
    if (__instance == Player.m_localPlayer)
      Refresh();
  }

  /// <summary>
  /// The power key starts nothing: the power is already on, and the local player is told so.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
  [HarmonyPrefix]
  static bool StartPower(Player __instance, ref bool __result)
  {
    if (__instance == Player.m_localPlayer)
      __instance.Message(MessageHud.MessageType.TopLeft, "Your forsaken power is always on.");
    // Returning false skips the game's method; the result says no power was started.
    __result = false;
    return false;
  }

  /// <summary>Nothing is activated: the powers are always on.</summary>
  [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
  [HarmonyPrefix]
  static bool ActivatePower(ref bool __result)
  {
    __result = false;
    return false;
  }

  /// <summary>
  /// With Selected and "Show power icon" on, the chosen power is shown in its slot, always ready;
  /// otherwise the slot stays empty.
  /// </summary>
  [HarmonyPatch(typeof(Player), nameof(Player.GetGuardianPowerHUD))]
  [HarmonyPostfix]
  static void PowerHud(ref StatusEffect se, ref float cooldown)
  {
    if (_powers.Value == PowerChoice.Selected && _showOnHud.Value)
    {
      // The chosen power stays visible but never shows a cooldown.
      cooldown = 0f;
      return;
    }

    // A null effect leaves the slot empty.
    se = null;
  }
}
