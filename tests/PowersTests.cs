/*
 * Tests for Hit Effects, Arrow Effects, Passive Forsaken Powers and Power Picker, run through a
 * shared host. Made records every copy of an effect prefab, so Look can read the particle settings
 * of the newest copy the game spawned. HitWorld wires effect prefabs of one known colour and size
 * into status effects, a sword, a boar, the player, a fire arrow and a bomb; the tests fire these
 * and compare the scaled colour, alpha and size. Powers registers the status effects, trophies and
 * boss stones that the forsaken power and picker tests rely on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.ParticleSystem;

namespace Tests;
// Marks the copies of an effect prefab as they are made, so a run can look at them.
public class Made : MonoBehaviour
{
    /// <summary>
    /// The list is static and outlives each test, so the PowersTests constructor clears it.
    /// AddComponent on an active object already runs Awake, so the prefab itself is recorded too;
    /// Last keeps only names ending in "(Clone)".
    /// </summary>
    internal static readonly List<GameObject> All = new();
    void Awake() => All.Add(gameObject);
}

public class PowersTests : Run
{
    const string Strength = "Hit Effects - 1 - Strength", Which = "Hit Effects - 2 - Which effects";
    /// <summary>
    /// The reference look of every effect prefab; every expected value is this colour scaled by the
    /// factors given to Look.
    /// </summary>
    static readonly Color Red = new Color(0.8f, 0.4f, 0.2f, 0.8f);
    SE_Burning _burning;
    GameObject _sword, _arrow, _bomb, _net;
    Humanoid _boar;
    InventoryGui _inv;

    public PowersTests() => Made.All.Clear();

    /// <summary>
    /// Unlike the Loot tests' Set, this reads the entry through the config indexer and a cast, so
    /// an absent key or a wrong T throws here.
    /// </summary>
    void Set<T>(string section, string key, T value) => ((ConfigEntry<T>)Host.Config[new ConfigDefinition(section, key)]).Value = value;

    GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Prefabs.transform);
        return go;
    }

    // An effect prefab: one particle system of Red at size 2.
    GameObject Effect(string name)
    {
        var go = Prefab(name);
        go.AddComponent<Made>();
        // ParticleSystem.main is a struct that writes through to its system, so assigning
        // startColor and startSize on the local copy changes the prefab.
        var main = go.AddComponent<ParticleSystem>().main;
        (main.startColor, main.startSize) = (Red, 2f);
        return go;
    }

    static EffectList List(GameObject prefab, bool attach = false) =>
        new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_attach = attach } } };

    /// <summary>
    /// The "g &amp;&amp;" check skips copies that have been destroyed; Last throws if no live copy
    /// exists.
    /// </summary>
    static GameObject Last(string name) => Made.All.Last(g => g && g.name == name + "(Clone)");

    /// <summary>
    /// The sum of the absolute differences of the four channels must stay below 1e-4, and the
    /// failure message prints both colours.
    /// </summary>
    static void Is(Color want, Color got) =>
        Assert.True(Mathf.Abs(want.r - got.r) + Mathf.Abs(want.g - got.g) + Mathf.Abs(want.b - got.b) + Mathf.Abs(want.a - got.a) < 1e-4f, want + " != " + got);

    // The newest copy of the effect: Red with alpha x a, rgb x l, size x s.
    static void Look(string effect, float a, float l = 1f, float s = 1f)
    {
        // Worked example: Look("Blood", 0.35f, 0.5f, 0.5f) expects rgb (0.4, 0.2, 0.1), alpha 0.8
        // × 0.35 = 0.28 and size 2 × 0.5 = 1.
        var main = Last(effect).GetComponent<ParticleSystem>().main;
        Is(new Color(Red.r * l, Red.g * l, Red.b * l, Red.a * a), main.startColor.color);
        Assert.Equal(2f * s, main.startSize.constant, 4);
    }

    // The world with burning, frost ticking a networked effect, a sword, a boar, a player who
    // bleeds, a fire arrow and a bomb.
    Player HitWorld()
    {
        var player = World();
        _burning = ScriptableObject.CreateInstance<SE_Burning>();
        (_burning.name, _burning.m_ttl, _burning.m_startEffects) = ("Burning", 5f, List(Effect("Flames"), true));
        var frost = ScriptableObject.CreateInstance<SE_Stats>();
        // The frost tick effect gets a ZNetView and is added to ZNetScene's prefabs, so Networked
        // can create a copy from a ZDO carrying its name hash.
        frost.m_tickEffect = List(_net = Effect("FrostNet"));
        _net.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(_net);
        ObjectDB.instance.m_StatusEffects.AddRange(new StatusEffect[] { _burning, frost });
        _sword = Prefab("SwordIron");
        var shared = _sword.AddComponent<ItemDrop>().m_itemData.m_shared;
        (shared.m_itemType, shared.m_hitEffect) = (ItemDrop.ItemData.ItemType.OneHandedWeapon, List(Effect("Sparks")));
        (shared.m_attack.m_attackType, shared.m_attack.m_attackRange) = (Attack.AttackType.Horizontal, 6f);
        ObjectDB.instance.m_items.Add(_sword);
        var go = new GameObject("Boar");
        go.transform.position = new Vector3(0f, 0f, 5f);
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().center = Vector3.up;
        _boar = go.AddComponent<Humanoid>();
        (_boar.m_health, _boar.m_hitEffects) = (1000f, List(Effect("Blood"), true));
        player.m_hitEffects = List(Effect("PlayerBlood"), true);
        (_arrow = Prefab("ArrowFire")).AddComponent<Projectile>().m_hitEffects = List(Effect("ArrowHit"));
        (_bomb = Prefab("Bomb")).AddComponent<Aoe>().m_hitEffects = List(Effect("Blast"));
        return player;
    }

    static void Hit(Character target, float damage = 1f) =>
        target.Damage(new HitData { m_point = target.GetCenterPoint(), m_damage = new HitData.DamageTypes { m_blunt = damage } });

    static void Burn(Character target)
    {
        // Removing the effect before adding it makes every call a fresh start, so a new Flames
        // copy is made for Look to read, even while Burning is still running.
        target.GetSEMan().RemoveStatusEffect("Burning".GetStableHashCode());
        target.GetSEMan().AddStatusEffect("Burning".GetStableHashCode());
    }

    void Swing(Humanoid attacker, Vector3 look, ItemDrop.ItemData sword = null)
    {
        attacker.EquipItem(sword ?? _sword.GetComponent<ItemDrop>().m_itemData);
        attacker.SetLookDir(look);
        // The assertion makes a blocked attack fail here rather than showing up later as a missing
        // Sparks copy.
        Assert.True(attacker.StartAttack(null, false));
    }

    // A fire arrow from the player into the boar, then a bomb going off on it.
    void ShootAndBlast(Player player)
    {
        var arrow = Object.Instantiate(_arrow, player.transform.position + Vector3.up, Quaternion.identity);
        // The arrow starts 1 m above the player and flies along +z toward the boar at z = 5; the
        // bomb goes off at the boar's centre. Ten frames then pass so that both can hit.
        arrow.GetComponent<Projectile>().Setup(player, new Vector3(0f, 0f, 50f), 0f, null, null, null);
        Object.Instantiate(_bomb, _boar.GetCenterPoint(), Quaternion.identity).GetComponent<Aoe>().Setup(player, Vector3.zero, 0f, null, null, null);
        Frames(10);
    }

    // The frost tick effect's networked copy, made from its ZDO as it arrives.
    void Networked() => ZNetScene.instance.CreateObject(ZDOMan.instance.CreateNewZDO(Vector3.zero, "FrostNet".GetStableHashCode()));

    [Fact]
    public void HitEffectsFadeEveryKindOfCombatEffect()
    {
        // The config file is written before Start, so Arrow Effects begins off and only Hit
        // Effects applies. With brightness and size at 50 and opacity left alone, every kind is
        // expected at alpha × 0.35, rgb × 0.5 and size × 0.5, including the copy built from a ZDO,
        // which the log tags "(Status)".
        File.WriteAllText(CfgPath, "[0 - Sub-mods]\nArrow Effects = false\n");
        Start();
        var player = HitWorld();
        Set(Strength, "Brightness (%)", 50);
        Set(Strength, "Size (%)", 50);
        Set("Hit Effects - 3 - Troubleshooting", "Log faded effects", true);
        Burn(_boar);
        Hit(_boar);
        var sword = Object.Instantiate(_sword).GetComponent<ItemDrop>(); // dropped, then picked up
        player.Pickup(sword.gameObject);
        Swing(player, Vector3.forward, sword.m_itemData);
        ShootAndBlast(player);
        Networked();
        foreach (var name in new[] { "Flames", "Blood", "Sparks", "ArrowHit", "Blast", "FrostNet" }) Look(name, 0.35f, 0.5f, 0.5f);
        Assert.Contains("Faded FrostNet(Clone) (Status)", Log);

        // With the sub-mod off, new copies keep the prefab's look. Sparks and FrostNet are not
        // checked again because they are not spawned again.
        Switch("Hit Effects").Value = false;
        Burn(_boar);
        Hit(_boar);
        ShootAndBlast(player);
        foreach (var name in new[] { "Flames", "Blood", "ArrowHit", "Blast" }) Look(name, 1f);
    }

    [Fact]
    public void ArrowEffectsFadeUnderTheirOwnSettings()
    {
        File.WriteAllText(CfgPath, "[0 - Sub-mods]\nHit Effects = false\n");
        Start();
        var player = HitWorld();
        // With Hit Effects off, an arrow opacity of 60 gives ArrowHit an alpha of 0.8 × 0.6 =
        // 0.48, and switching Arrow Effects off restores 0.8.
        Set("Arrow Effects - 1 - Strength", "Opacity (%)", 60);
        ShootAndBlast(player);
        Look("ArrowHit", 0.6f);
        Switch("Arrow Effects").Value = false;
        ShootAndBlast(player);
        Look("ArrowHit", 1f);
    }

    [Fact]
    public void KindsSwitchedOffAndPlayersKeepTheGamesEffects()
    {
        Start();
        var player = HitWorld();
        Set(Which, "Status effects on creatures", false);
        Set(Which, "Projectile impacts", false);
        Set("Hit Effects - 3 - Troubleshooting", "Log faded effects", true);
        Burn(_boar);
        Hit(_boar);
        ShootAndBlast(player);
        Networked();
        // Creature status effects are off, so Flames and the networked FrostNet keep their look.
        // Projectile impacts are off, so ArrowHit does too, while the Aoe's Blast and the boar's
        // Blood still fade.
        foreach (var (name, alpha) in new[] { ("Flames", 1f), ("FrostNet", 1f), ("Blood", 0.35f), ("ArrowHit", 1f), ("Blast", 0.35f) }) Look(name, alpha);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Log, @"Faded Blast\(Clone\)")); // both copies on, faded once

        // On the player: the burning, the bursts and a wild creature's blows, only with Also on players.
        Set(Which, "Status effects on creatures", true);
        // The boar swings backward at the player. Effects on the player keep their look unless
        // Also on players is on, in which case they fade to 0.35.
        foreach (bool onPlayers in new[] { false, true })
        {
            Set(Which, "Also on players", onPlayers);
            Burn(player);
            Hit(player);
            Swing(_boar, Vector3.back);
            Frames(1);
            foreach (var name in new[] { "Flames", "PlayerBlood", "Sparks" }) Look(name, onPlayers ? 0.35f : 1f);
        }
    }

    [Fact]
    public void SettingsChangedAfterAnEffectWasWorkedOutApplyToTheNextOne()
    {
        // The file starts with Hit Effects off and its opacity at 80. Trace: 0.35 at first, then
        // 0.6 once the arrow opacity is set, so while only Arrow Effects runs its settings reach
        // Flames. Hit on gives 0.8; Hit off gives 0.6 again; Hit on with Arrow off follows Hit's
        // own 50 and 100.
        File.WriteAllText(CfgPath, "[0 - Sub-mods]\nHit Effects = false\n\n[Hit Effects - 1 - Strength]\nOpacity (%) = 80\n");
        Start();
        HitWorld();
        void Expect(float alpha)
        {
            Frames(1);
            Burn(_boar);
            Look("Flames", alpha);
        }
        Expect(0.35f);
        Set("Arrow Effects - 1 - Strength", "Opacity (%)", 60);
        Expect(0.6f);
        // The copy started last, or left running, fades under its own settings.
        Switch("Hit Effects").Value = true;
        Expect(0.8f);
        Switch("Hit Effects").Value = false;
        Expect(0.6f);
        Switch("Hit Effects").Value = true;
        Switch("Arrow Effects").Value = false;
        Set(Strength, "Opacity (%)", 50);
        Expect(0.5f);
        Set(Strength, "Opacity (%)", 100);
        Expect(1f);
    }

    [Fact]
    public void ThreeDSizesAndEveryGradientModeAreFaded()
    {
        Start();
        HitWorld();
        Set(Strength, "Brightness (%)", 50);
        Set(Strength, "Size (%)", 50);
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Red, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0.4f, 1f) });
        var effect = Prefab("Frost");
        effect.AddComponent<Made>();
        // The four systems cover two colours, one gradient, two gradients and random colour. Each
        // uses 3D size with X = 1, Y = 2..4 and a uniform size of 5.
        foreach (var mode in new[] { new MinMaxGradient(Red, Color.white), gradient, new MinMaxGradient(gradient, gradient),
            new MinMaxGradient(gradient) { mode = ParticleSystemGradientMode.RandomColor } })
        {
            var system = new GameObject("System");
            system.transform.SetParent(effect.transform);
            var main = system.AddComponent<ParticleSystem>().main;
            (main.startColor, main.startSize3D, main.startSizeX, main.startSizeY, main.startSize) = (mode, true, 1f, new MinMaxCurve(2f, 4f), 5f);
        }
        _burning.m_startEffects = List(effect, true);
        Burn(_boar);
        var systems = Last("Frost").GetComponentsInChildren<ParticleSystem>().Select(s => s.main).ToArray();
        // Worked values: Red × 0.5 with alpha 0.8 × 0.35 gives (0.4, 0.2, 0.1, 0.28); white
        // becomes (0.5, 0.5, 0.5, 0.35); the gradient's end alpha of 0.4 gives 0.14. Random colour
        // keeps its mode.
        Is(new Color(0.4f, 0.2f, 0.1f, 0.28f), systems[0].startColor.colorMin);
        Is(new Color(0.5f, 0.5f, 0.5f, 0.35f), systems[0].startColor.colorMax);
        Assert.Equal(ParticleSystemGradientMode.RandomColor, systems[3].startColor.mode);
        foreach (var g in new[] { systems[1].startColor.gradient, systems[2].startColor.gradientMin, systems[2].startColor.gradientMax, systems[3].startColor.gradient })
        {
            Is(new Color(0.4f, 0.2f, 0.1f, 0.28f), g.Evaluate(0f));
            Is(new Color(0.5f, 0.5f, 0.5f, 0.14f), g.Evaluate(1f));
        }
        // The source gradient still starts at Red, so fading works on a copy and leaves the shared
        // Gradient object alone.
        Is(Red, gradient.Evaluate(0f));
        // In 3D mode each axis is halved (X 1 → 0.5, Y 2..4 → 1..2, Z from its default to 0.5),
        // while the uniform startSize stays at 5.
        foreach (var main in systems)
            Assert.Equal(new[] { 0.5f, 1f, 2f, 0.5f, 5f }, new[] { main.startSizeX.constant, main.startSizeY.constantMin, main.startSizeY.constantMax, main.startSizeZ.constant, main.startSize.constant });
    }

    // ---- Forsaken powers ----

    const string General = "Passive Forsaken Powers - General";
    static int Hash(string name) => name.GetStableHashCode();
    static List<string> Messages => MessageHud.instance.m_topLeftMessages;
    /// <summary>
    /// Names are sorted, so assertions compare sets of powers regardless of the order they were
    /// added.
    /// </summary>
    static string[] Names(SEMan seman) => seman.GetStatusEffects().Select(s => s.name).OrderBy(n => n).ToArray();

    // Each power in the object database, with its trophy, and its boss stone (a stand on a
    // networked stone) in the scene's prefabs, listed last first.
    void Powers(params string[] names)
    {
        foreach (var name in names)
        {
            // Substring(3) drops the "GP_" prefix, for example "GP_Eikthyr" → "Eikthyr", and that
            // name becomes the localized power name, the tooltip and the trophy names.
            string boss = name.Substring(3);
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name;
            (se.m_name, se.m_ttl, se.m_cooldown, se.m_tooltip) = ("$" + name, 300f, 1200f, "About " + boss);
            (se.m_startMessage, se.m_stopMessage, se.m_staminaRegenMultiplier) = ("start " + name, "stop " + name, 1.5f);
            se.m_icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), Vector2.zero);
            ObjectDB.instance.m_StatusEffects.Add(se);
            Localization.instance.AddWord(name, boss);
            var trophy = Prefab("Trophy" + boss).AddComponent<ItemDrop>();
            (trophy.m_itemData.m_shared.m_name, trophy.m_itemData.m_shared.m_itemType) = (boss + " trophy", ItemDrop.ItemData.ItemType.Trophy);
            ObjectDB.instance.m_items.Add(trophy.gameObject);
            var stone = Prefab("Stone" + name);
            stone.AddComponent<ZNetView>();
            var stand = new GameObject("Stand").AddComponent<ItemStand>();
            stand.transform.SetParent(stone.transform);
            stand.m_guardianPower = se;
            stand.m_supportedItems.Add(trophy);
            // Insert(0) places each stone ahead of the earlier ones, so the last name given ends
            // up first; Picker passes its names reversed, so the prefabs read from Eikthyr to
            // Custom.
            ZNetScene.instance.m_prefabs.Insert(0, stone);
        }
    }

    static ItemStand Stone(string power, bool hung)
    {
        var stand = Object.Instantiate(ZNetScene.instance.GetPrefab("Stone" + power)).GetComponentInChildren<ItemStand>();
        // The trophy attachment is set by name, or cleared with null, so a stone's hung state is
        // known before any interaction.
        stand.SetAttachment(hung ? "Trophy" : null);
        return stand;
    }

    [Fact]
    public void PassivePowersKeepTheChosenPowerOn()
    {
        Start();
        var player = World();
        Powers("GP_Eikthyr", "GP_TheElder");
        var seman = player.GetSEMan();
        player.SetGuardianPower("GP_Eikthyr");
        player.OnSpawned();
        // The chosen power runs with a ttl of 0, and activating it is refused with a message. The
        // HUD shows no power until Show power icon is on, and then shows no cooldown.
        Assert.Equal(0f, seman.GetStatusEffect(Hash("GP_Eikthyr")).m_ttl);
        Assert.False(player.StartGuardianPower());
        Assert.Equal("Your forsaken power is always on.", Messages.Last());
        player.GetGuardianPowerHUD(out var se, out float cooldown);
        Assert.Null(se);
        Set(General, "Show power icon", true);
        player.GetGuardianPowerHUD(out se, out cooldown);
        Assert.Equal(("GP_Eikthyr", 0f), (se.name, cooldown));

        // Chosen at a stone, another takes its place, in silence; lost some other way, it is back within 5 s.
        Stone("GP_TheElder", true).Interact(player, false, false);
        Frames(110);
        Assert.Equal(new[] { "GP_TheElder" }, Names(seman));
        seman.RemoveStatusEffect(Hash("GP_TheElder"), true);
        Frames(260);
        Assert.Equal(new[] { "GP_TheElder" }, Names(seman));
        Assert.DoesNotContain(Messages, m => m.StartsWith("start") || m.StartsWith("stop"));

        // Within one frame of switching the sub-mod off, all passive powers are removed, and the
        // game's activation works again with a ttl of 300 and a cooldown of 1200.
        Switch("Passive Forsaken Powers").Value = false;
        Frames(1);
        Assert.Empty(seman.GetStatusEffects());
        Assert.True(player.StartGuardianPower());
        Assert.Equal(300f, seman.GetStatusEffect(Hash("GP_TheElder")).m_ttl);
        player.GetGuardianPowerHUD(out se, out cooldown);
        Assert.Equal(1200f, cooldown);
    }

    [Fact]
    public void AllUnlockedCountsEachSourceAndKeepsTheChosenAndTimedPowers()
    {
        Start();
        var player = World();
        Powers("GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Queen");
        var seman = player.GetSEMan();
        // Queen is added directly as a timed effect and Moder is the chosen power. Eikthyr comes
        // from a unique key, TheElder from the defeated_gdking global key and Bonemass from a
        // picked-up trophy.
        seman.AddStatusEffect(Hash("GP_Queen"));
        player.SetGuardianPower("GP_Moder");
        player.AddUniqueKey("GP_Eikthyr");
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        player.Pickup(Object.Instantiate(ObjectDB.instance.GetItemPrefab("TrophyBonemass")));
        Set(General, "Show power messages", true);
        Set(General, "Powers", PassivePowers.Plugin.PowerChoice.AllUnlocked);
        // The default source yields Eikthyr, from the unique key. DefeatedBosses swaps it for
        // TheElder and PickedUpTrophies for Bonemass, with start and stop messages because they
        // are on. The chosen and timed powers stay throughout, and Queen keeps its ttl of 300.
        Assert.Equal(new[] { "GP_Eikthyr", "GP_Moder", "GP_Queen" }, Names(seman));
        Assert.Contains("start GP_Eikthyr", Messages);
        Set(General, "Unlocked by", PassivePowers.Plugin.UnlockSource.DefeatedBosses);
        Assert.Equal(new[] { "GP_Moder", "GP_Queen", "GP_TheElder" }, Names(seman));
        Assert.Contains("stop GP_Eikthyr", Messages);
        Set(General, "Unlocked by", PassivePowers.Plugin.UnlockSource.PickedUpTrophies);
        Assert.Equal(new[] { "GP_Bonemass", "GP_Moder", "GP_Queen" }, Names(seman));
        Assert.Equal(300f, seman.GetStatusEffect(Hash("GP_Queen")).m_ttl);
    }

    // ---- Power Picker ----

    // The game's inventory panel, menu, camera and session over the world, and the powers.
    Player Picker(Player player)
    {
        // The inventory panel is put under a "GUI" parent because Window looks for the picker by
        // name among that parent's children.
        _inv = new GameObject("Inventory", typeof(RectTransform)).AddComponent<InventoryGui>();
        _inv.transform.SetParent(new GameObject("GUI", typeof(RectTransform)).transform, false);
        var game = new GameObject("Game");
        game.AddComponent<Game>();
        game.AddComponent<Menu>();
        game.AddComponent<GameCamera>();
        Powers("GP_Custom", "GP_Fader", "GP_Queen", "GP_Yagluth", "GP_Moder", "GP_Bonemass", "GP_TheElder", "GP_Eikthyr");
        return player;
    }

    static void Press(KeyCode key)
    {
        // PressKey is followed by one frame, so the press is handled before the caller checks
        // anything.
        Input.PressKey(key);
        Frames(1);
    }

    static bool TakesInput() =>
        (bool)AccessTools.Method(typeof(PlayerController), "TakeInput").Invoke(new GameObject("Controller").AddComponent<PlayerController>(), null);

    Transform Window() => _inv.transform.parent.Find("FentetorCreative_Window");
    /// <summary>
    /// Rows are the children of the ScrollRect's content, and the result is null while the window
    /// is closed.
    /// </summary>
    Transform[] Rows() => Window()?.GetComponentInChildren<ScrollRect>().content.Cast<Transform>().ToArray();
    static string[] Texts(Transform t) => t.GetComponentsInChildren<TextMeshProUGUI>().Select(x => x.text).ToArray();
    static Button Choose(Transform row) => row.GetComponentInChildren<Button>();

    [Fact]
    public void PowerPickerChoosesAPowerWhoseTrophyHangs()
    {
        Start();
        var player = Picker(World());
        // Eikthyr's trophy hangs and TheElder's does not. TheElder's unique key does not make it
        // choosable while its stone is loaded.
        Stone("GP_Eikthyr", true);
        Stone("GP_TheElder", false);
        player.AddUniqueKey("GP_TheElder");
        Press(KeyCode.P);
        var rows = Rows();
        Assert.Equal("Forsaken Powers", Texts(Window())[0]);
        Assert.Equal(new[] { "Eikthyr", "TheElder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader", "Custom" }, rows.Select(r => Texts(r)[0]));
        // The row holds the name, its state, the stamina line (+50% from the 1.5 multiplier) and a
        // Choose button; a row that cannot be chosen has no button.
        Assert.Equal(new[] { "Eikthyr", "Its trophy hangs on the stone: click Choose", "$se_staminaregen <color=orange>+50%</color>", "Choose" }, Texts(rows[0]));
        Assert.Equal("Not yet: hang the TheElder trophy on its stone", Texts(rows[1])[1]);
        Assert.Null(Choose(rows[1]));
        Assert.Equal(ObjectDB.instance.GetStatusEffect(Hash("GP_Eikthyr")).m_icon, rows[0].Find("Picture").GetComponent<Image>().sprite);

        // While open: no input, a free cursor, the wheel for the list alone, eased; Escape closes
        // it without opening the menu. Closed, all is the game's own again.
        Assert.False(TakesInput());
        Assert.Equal((CursorLockMode.None, true), (ZCursor.LockState, ZCursor.Visible));
        // The wheel reaches only the list, never the game, and the list eases to 104 over 60
        // frames. The first Escape closes the window and the second opens the menu as usual.
        Input.Scroll(-1f);
        Frames(1);
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        var content = (RectTransform)rows[0].parent;
        Assert.InRange(content.anchoredPosition.y, 1f, 100f);
        Frames(60);
        Assert.Equal(104f, content.anchoredPosition.y, 3);
        Press(KeyCode.Escape);
        Assert.Null(Window());
        Assert.False(Menu.IsVisible());
        Assert.True(TakesInput());
        Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);
        Press(KeyCode.Escape);
        Assert.True(Menu.IsVisible());
        Menu.instance.Hide();

        Press(KeyCode.P);
        // Choosing sets the power, counts the game's SetGuardianPower stat, shows a message, and
        // starts the power as passive with a ttl of 0. P then closes the window, and with the
        // sub-mod off, P opens nothing.
        Choose(Rows()[0]).onClick.Invoke();
        Frames(1);
        Assert.Equal("GP_Eikthyr", player.GetGuardianPowerName());
        Assert.Equal(1f, Game.instance.GetPlayerProfile().GetStat(PlayerStatType.SetGuardianPower));
        Assert.Equal("Forsaken power: Eikthyr", Messages.Last());
        Assert.Equal(0f, player.GetSEMan().GetStatusEffect(Hash("GP_Eikthyr")).m_ttl);
        Assert.Equal("Your power now", Texts(Rows()[0])[1]);
        Press(KeyCode.P);
        Assert.Null(Window());
        Switch("Power Picker").Value = false;
        Press(KeyCode.P);
        Assert.Null(Window());
    }

    [Fact]
    public void PickerNeedsAnInventoryFallsBackToUsedStonesAndClosesForAPanelOrDeath()
    {
        Start();
        var player = World();
        // Without an InventoryGui, P opens nothing and the game keeps its input.
        Press(KeyCode.P);
        Assert.True(TakesInput());
        Picker(player).AddUniqueKey("GP_TheElder");
        // No stone is instantiated here, so the picker falls back to used stones: the TheElder
        // unique key makes row 1 choosable and row 0 is not.
        Press(KeyCode.P);
        Assert.Contains("Boss stones not loaded here: the stones you have used before count.", Texts(Window()));
        Assert.Null(Choose(Rows()[0]));
        Assert.NotNull(Choose(Rows()[1]));
        // An open inventory panel closes the picker and stops P from opening it; once the panel is
        // hidden, P works again. 100 damage closes it within 2 frames.
        _inv.Show(null);
        Frames(1);
        Assert.Null(Window());
        Press(KeyCode.P);
        Assert.Null(Window());
        _inv.Hide();
        Press(KeyCode.P);
        Assert.NotNull(Window());
        Hit(player, 100f);
        Frames(2);
        Assert.Null(Window());
    }
}
