using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;
using SolveRa;
using DrabeDex;
using Window = DrabeDex.Windows.Window;

namespace PowerPicker;

/// <summary>
/// Pick any boss power without going to a stone. The stone circle hangs the trophies you have: if
/// the one a power needs is there, its status effect is applied, exactly as the stone does it.
/// </summary>
public class Plugin : FentetorModule
{
  public const string Guid = "fentetor.valheim.powerpicker";
  public const string Name = "Fentetor's Power Picker";
  public const string Version = "1.0.0";

  const float Width = 900f;
  const float Height = 780f;
  const float RowHeight = 104f;

  /// <summary>The trophy lives in the stone's zdo, set when it is hung - which also tells whether it is there.</summary>
  static readonly int ItemKey = "item".GetStableHashCode();

  /// <summary>The forsaken powers, in the order their bosses are met.</summary>
  static readonly string[] Order =
  [
    "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Fader",
  ];

  static ConfigEntry<KeyCode> _key;

  /// <summary>Every zdo in the world, by object: a prefab's stones are found here, not by searching the scene.</summary>
  static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>>
    AllZdos = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

  static Window _window;

  sealed class Power
  {
    public StatusEffect Effect;
    public string Trophy;
    public readonly HashSet<int> Stones = [];
  }

  void Awake()
  {
    _key = Config.Bind("General", "Key", KeyCode.P,
                       "Opens and closes the window with every forsaken power: choose one whose boss trophy hangs on its stone, without going there.");
    PatchModule(typeof(Plugin));
    Windows.Patch(ModuleHarmony);
    Windows.Use(gameObject);
  }

  void OnDestroy()
  {
    if (IsOpen)
      Windows.Close();
    Windows.Release(gameObject);
    _window = null;
  }

  static bool IsOpen =>
    Windows.IsOpen && Windows.Current == _window;

  void Update()
  {
    var player = Player.m_localPlayer;
    if (player == null || !UnityInput.Current.GetKeyDown(_key.Value) || Typing())
      return;
    if (IsOpen)
    {
      Windows.Close();
      return;
    }
    // A panel over the game, taken only when nothing else is up: many keys mean many things.
    if (player.IsDead() || Menu.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() ||
        InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible())
      return;
    Open();
  }

  static bool Typing() =>
    (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() ||
    TextInput.IsVisible() || Minimap.InTextInput() || Windows.Searching;

  /// <summary>
  /// Every forsaken power, with the stones it stands on: found among the prefabs, so new powers
  /// added later appear without code of ours.
  /// </summary>
  static List<Power> Powers()
  {
    // Keyed by effect name, so several stone prefabs with the same power merge into one row with
    // many stones.
    var powers = new Dictionary<string, Power>();
    if (ZNetScene.instance != null)
      foreach (var prefab in ZNetScene.instance.m_prefabs)
      {
        var stand = prefab != null ? prefab.GetComponentInChildren<ItemStand>(true) : null;
        if (stand == null || stand.m_guardianPower == null)
          continue;
        // The database copy is preferred over the stand's own reference when it exists, so the
        // effect chosen matches the one the game applies.
        var effect = ObjectDB.instance != null
                       ? ObjectDB.instance.GetStatusEffect(stand.m_guardianPower.NameHash())
                       : null;
        if (effect == null)
          effect = stand.m_guardianPower;
        if (!powers.TryGetValue(effect.name, out var power))
          powers[effect.name] = power = new Power { Effect = effect };
        // Stones are kept as prefab hashes because zdos name their prefab by that same stable
        // hash.
        power.Stones.Add(prefab.name.GetStableHashCode());
        // Only the first supported item of the first stand found names the trophy; later stands
        // never change it.
        if (power.Trophy == null && stand.m_supportedItems is { Count: > 0 } &&
            stand.m_supportedItems[0] != null)
          power.Trophy = stand.m_supportedItems[0].m_itemData.m_shared.m_name;
      }
    return powers.Values.OrderBy(
      p =>
      {
        var at = System.Array.IndexOf(Order, p.Effect.name);
        // Powers missing from Order sort after all known ones, then by name: a new power lands at
        // the end.
        return at < 0 ? Order.Length : at;
      }).ThenBy(p => p.Effect.name).ToList();
  }

  /// <summary>
  /// Which powers' trophies hang on their stones: read from the stones themselves, not from this
  /// character's own trophy list.
  /// </summary>
  static HashSet<string> Hung(List<Power> powers)
  {
    if (ZDOMan.instance == null)
      return null;
    // A later power claiming the same stone hash overwrites an earlier one in this map.
    var owner = new Dictionary<int, Power>();
    foreach (var power in powers)
      foreach (var stone in power.Stones)
        owner[stone] = power;
    var hung = new HashSet<string>();
    var any = false;
    foreach (var zdo in AllZdos(ZDOMan.instance).Values)
    {
      if (zdo == null || !owner.TryGetValue(zdo.GetPrefab(), out var power))
        continue;
      any = true;
      // A stone counts as hung when its item name is not empty; a stone with nothing on it reads
      // empty.
      if (zdo.GetString(ItemKey) != "")
        hung.Add(power.Effect.name);
    }
    // Null means no stone zdo is known here at all, which the caller treats differently from an
    // empty set: it falls back to the stones this character has used.
    return any ? hung : null;
  }

  static void Open()
  {
    var player = Player.m_localPlayer;
    if (player == null)
      return;
    var powers = Powers();
    var hung = Hung(powers);
    var guardian = player.GetGuardianPowerName();

    var window = Windows.Open("Forsaken Powers",
      hung != null
        ? "Choose any power whose trophy hangs on its boss stone. The others are greyed out."
        : "Boss stones not loaded here: the stones you have used before count.",
      Width, Height, $"{_key.Value}: open and close      Esc: close", RowHeight,
      listTop: 26f + 14f + 40f + 28f);

    if (window == null)
      return;
    _window = window;
    var y = 0f;
    var index = 0;
    foreach (var power in powers)
    {
      var name = power.Effect.name;
      // Without stone zdos, readiness falls back to the character's unique key for that power.
      var ready = hung != null ? hung.Contains(name) : player.HaveUniqueKey(name);
      Row(window, power, y, index++, ready, name == guardian);
      y += RowHeight;
    }
    // An empty list still gets a line of text and a content height of 54, so the window is not
    // blank.
    if (powers.Count == 0)
    {
      Windows.Place(Windows.Text(window.Content,
        "No forsaken powers found in this world.", 20f, Windows.Dim, TextAlignmentOptions.Left).rectTransform,
        14f, 10f, window.RowWidth - 28f, 34f);
      y = 54f;
    }
    Windows.Done(window, y);
  }

  static void Row(Window w, Power power, float y, int index, bool ready, bool active)
  {
    var width = w.RowWidth;
    var row = Windows.Rect("Power", w.Content);
    Windows.Place(row, 0f, y, width, RowHeight);
    row.gameObject.AddComponent<Image>().color =
      active ? new Color(1f, 0.72f, 0.36f, 0.14f) : index % 2 == 0 ? Windows.RowEven : Windows.RowOdd;

    var icon = Windows.Picture(row, power.Effect.m_icon, 14f, 14f, 76f, 76f);
    if (!ready)
      icon.color = new Color(1f, 1f, 1f, 0.3f);

    var title = Localization.instance.Localize(power.Effect.m_name);
    var titleColour = active ? Windows.Gold : ready ? Windows.Body : Windows.Dim;
    Windows.Place(Windows.Text(row, title, 24f, titleColour, TextAlignmentOptions.Left).rectTransform,
                  RowHeight, 8f, width - RowHeight - 190f, 32f);

    var trophy = power.Trophy != null ? Localization.instance.Localize(power.Trophy) : "its trophy";
    var state = active
                  ? "Your power now"
                  : ready ? "Its trophy hangs on the stone: click Choose" : "Not yet: hang the " + trophy + " on its stone";
    Windows.Place(Windows.Text(row, state, 17f, active ? Windows.Gold : Windows.Dim, TextAlignmentOptions.Left).rectTransform,
                  RowHeight, 38f, width - RowHeight - 190f, 24f);

    // The effect's tooltip without its description, on one line; the description when nothing else is left.
    var tooltip = power.Effect.GetTooltipString() ?? "";
    var prefix = power.Effect.m_tooltip ?? "";
    // The ordinal prefix check strips the description only when the tooltip really begins with it.
    if (prefix.Length > 0 && tooltip.StartsWith(prefix, System.StringComparison.Ordinal))
      tooltip = tooltip.Substring(prefix.Length);
    var effects = Localization.instance.Localize(tooltip).Replace("\r", "");
    // Every line break becomes a wide gap, so the effects fit the row's one text block.
    effects = string.Join("     ", effects.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0));
    // If nothing is left after stripping, the description itself is shown instead.
    if (effects.Length == 0)
      effects = Localization.instance.Localize(prefix);
    var text = Windows.Text(row, effects, 16f, ready ? Windows.Body : Windows.Dim, TextAlignmentOptions.TopLeft);
    text.textWrappingMode = TextWrappingModes.Normal;
    Windows.Place(text.rectTransform, RowHeight, 62f, width - RowHeight - 190f, 40f);

    if (ready && !active)
      Windows.Button(row, "Choose", width - 14f - 160f, 30f, 160f, 44f,
                     new UnityAction(() => Choose(power)));
  }

  static void Choose(Power power)
  {
    var player = Player.m_localPlayer;
    if (player == null)
      return;
    player.SetGuardianPower(power.Effect.name);
    // The stat is counted as when a power is chosen at a stone.
    Game.instance?.IncrementPlayerStat(PlayerStatType.SetGuardianPower);
    // Passive Powers may be loaded: it reapplies the power on its own settings.
    try
    {
      // Looked up by name so this module works with or without Passive Powers; any failure there
      // is ignored.
      AccessTools.Method(AccessTools.TypeByName("PassivePowers.Plugin"), "Refresh")
        ?.Invoke(null, null);
    }
    catch { }
    player.Message(MessageHud.MessageType.TopLeft, "Forsaken power: " + Localization.instance.Localize(power.Effect.m_name));
    // Re-opening rebuilds the window so the new active row and buttons show.
    Open();
  }
}
