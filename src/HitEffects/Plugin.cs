using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace HitEffects;

/// <summary>
/// Dims the effects that cover the creature you are attacking, without
/// removing their lights. The default is fairly visible effects; turn
/// Opacity down for more.
/// </summary>
public class Plugin : FentetorModule
{
    // Each kind of effect in one bit, so that the places where it can
    // happen only do their work while one of its kinds is enabled.
    [Flags]
    private enum Kind
    {
        None = 0,
        Status = 1,
        CreatureHit = 2,
        Weapon = 4,
        Projectile = 8,
        Area = 16
    }

    // The effect lists of the status effects and of every item, used to
    // tell them apart from the effects that belong to other things. Compared
    // with Contains, which finds them without allocating memory.
    private static readonly HashSet<EffectList> StatusLists = new HashSet<EffectList>();
    private static readonly HashSet<EffectList> WeaponLists = new HashSet<EffectList>();

    // The same, for effects coming from the server: matched when the
    // prefab copy of the effect arrives, by its name hash.
    private static readonly Dictionary<int, Kind> NetworkEffects = new Dictionary<int, Kind>();

    // The effect lists of the impacts currently in progress, so that the
    // bursts made by one of them can be told apart from bursts that are not.
    private static readonly List<EffectList> Impacts = new List<EffectList>(4);
    private static readonly List<Kind> ImpactKinds = new List<Kind>(4);

    // The faded appearance of every effect, by name, so that it is worked
    // out once.
    private sealed class Faded
    {
        /// <summary>
        /// Matches _version when these values were worked out; a different value means the settings
        /// changed since.
        /// </summary>
        public int Version;
        /// <summary>
        /// The number of particle systems found; a copy with a different count forces the values to
        /// be worked out again.
        /// </summary>
        public int Count;

        // Start colour per particle system of the effect.
        public ParticleSystem.MinMaxGradient[] Colors;

        // Start size per particle system of the effect.
        public ParticleSystem.MinMaxCurve[] Size;
        public ParticleSystem.MinMaxCurve[] SizeX;
        public ParticleSystem.MinMaxCurve[] SizeY;
        public ParticleSystem.MinMaxCurve[] SizeZ;
    }

    private static readonly Dictionary<string, Faded> Cache = new Dictionary<string, Faded>();

    private static readonly List<ParticleSystem> Systems = new List<ParticleSystem>(16);
    private static ConfigEntry<int> _opacity;
    private static ConfigEntry<int> _brightness;
    private static ConfigEntry<int> _size;
    private static ConfigEntry<bool> _status;
    private static ConfigEntry<bool> _creatureHits;
    private static ConfigEntry<bool> _weapons;
    private static ConfigEntry<bool> _projectiles;
    private static ConfigEntry<bool> _areas;
    private static ConfigEntry<bool> _players;
    private static ConfigEntry<bool> _log;
    private static Plugin _instance;
    private static ObjectDB _listsOf;
    private static ZNetScene _networkOf;
    // Hit Effects and Arrow Effects patch the same methods: one copy holds the patches at a time.
    private static Plugin _patched;

    // Raised when the settings change, so that the effects that are already
    // worked out are redone the next time they appear.
    private static int _version;

    private void Awake()
    {
        Bind();
        if (_patched == null)
        {
            _patched = this;
            PatchModule(typeof(Plugin));
        }
    }

    // Hit Effects and Arrow Effects run this class under their own titles and share its statics:
    // the one started last, or the one left running, binds them to its own settings.
    private void Bind()
    {
        _instance = this;

        _opacity = Config.Bind("1 - Strength",
            "Opacity (%)", 35,
            new ConfigDescription(
                "How visible the faded effects stay: 100 = normal, 35 = faint " +
                "(default), 0 = invisible. This is the main setting: lower it " +
                "until you can see an enemy's attack wind-up through the effects. " +
                "Applies from the next effect on.",
                new AcceptableValueRange<int>(0, 100)));

        _brightness = Config.Bind("1 - Strength",
            "Brightness (%)", 100,
            new ConfigDescription(
                "Also darkens the colours: 100 = normal. Leave it at 100 unless " +
                "an effect still looks bright after lowering Opacity (glowing " +
                "effects add light on top of the picture and partly ignore " +
                "Opacity). Real lights are never changed, so hits still light up " +
                "dark places.",
                new AcceptableValueRange<int>(0, 100)));

        _size = Config.Bind("1 - Strength",
            "Size (%)", 100,
            new ConfigDescription(
                "Shrinks the effects so they cover less of the creature, instead " +
                "of (or as well as) fading them: 100 = normal, 50 = half as big.",
                new AcceptableValueRange<int>(10, 100)));

        _status = Config.Bind("2 - Which effects",
            "Status effects on creatures", true,
            "The flames on a burning creature, the frost shell, the poison cloud " +
            "and other status effect visuals, and the small burst they repeat on " +
            "every damage tick. They last as long as the effect does, so they " +
            "hide a creature the longest: this is most of what this mod does.");

        _creatureHits = Config.Bind("2 - Which effects",
            "Hit bursts on creatures", true,
            "Blood, sparks and the extra burst of a critical hit or sneak attack " +
            "that a creature throws off when it is hit.");

        _weapons = Config.Bind("2 - Which effects",
            "Weapon impacts", true,
            "The burst a weapon makes where it hits, including the fire, frost, " +
            "lightning, poison and spirit bursts of elemental weapons.");

        _projectiles = Config.Bind("2 - Which effects",
            "Projectile impacts", true,
            "Where an arrow, bolt or staff projectile hits. Water splashes are " +
            "not changed.");

        _areas = Config.Bind("2 - Which effects",
            "Area attacks", true,
            "The burst an area attack (atgeir sweep, bomb, ground slam, staff " +
            "blast) makes on everything it hits.");

        _players = Config.Bind("2 - Which effects",
            "Also on players", false,
            "Also fade these effects when they are on a player: when you or a " +
            "friend is hit, burning, poisoned, and so on. Off by default, so you " +
            "still clearly see when you take damage.");

        _log = Config.Bind("3 - Troubleshooting",
            "Log faded effects", false,
            "Write the name of every effect this fades to the BepInEx log " +
            "(LogOutput.log). Use it to check whether an effect that still " +
            "bothers you is covered.");

        // Bumping the version makes cached Faded entries stale, so new settings take effect on the
        // next effect created.
        _opacity.SettingChanged += OnStrengthChanged;
        _brightness.SettingChanged += OnStrengthChanged;
        _size.SettingChanged += OnStrengthChanged;
        // What was worked out under the other copy's settings is stale.
        _version++;
    }

    private static void OnStrengthChanged(object sender, EventArgs e)
    {
        _version++;
    }

    private void OnDestroy()
    {
        // Anything still in progress belongs to the scene that is being left.
        Impacts.Clear();
        ImpactKinds.Clear();

        if (_instance == this)
        {
            _opacity.SettingChanged -= OnStrengthChanged;
            _brightness.SettingChanged -= OnStrengthChanged;
            _size.SettingChanged -= OnStrengthChanged;
            _instance = null;
        }

        // The copy still running takes the patches when this one held them, and the statics when
        // this one held those.
        if (_patched == this)
        {
            _patched = null;
        }

        foreach (Plugin other in GetComponents<Plugin>())
        {
            if (other != this && other.Host != null && other.Host.IsRunning(typeof(Plugin)))
            {
                if (_instance == null)
                {
                    other.Bind();
                }

                if (_patched == null)
                {
                    _patched = other;
                    other.PatchModule(typeof(Plugin));
                }
            }
        }
    }

    /// <summary>Whether anything would change what an effect is given.</summary>
    private static bool Fades =>
        _opacity.Value < 100 || _brightness.Value < 100 || _size.Value < 100;

    /// <summary>Checked on every effect made on this machine.</summary>
    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    [HarmonyPostfix]
    private static void Created(EffectList __instance, GameObject[] __result,
        Vector3 basePos, Transform baseParent, ZDOID gamepadEffectsExclusiveToPlayer)
    {
        if (__result == null || __result.Length == 0 || !Fades)
        {
            return;
        }

        Kind kind = Classify(__instance, basePos, baseParent, gamepadEffectsExclusiveToPlayer);

        if (kind == Kind.None)
        {
            return;
        }

        foreach (GameObject gameObject in __result)
        {
            Fade(gameObject, kind);
        }
    }

    private static Kind Classify(EffectList list, Vector3 pos, Transform parent, ZDOID owner)
    {
        // The burst of the impact that is running, whatever the behaviour
        // is. Checked for every effect made in the game, so kept cheap.
        for (int i = Impacts.Count - 1; i >= 0; i--)
        {
            if (Impacts[i] == list)
            {
                return ImpactKinds[i];
            }
        }

        UpdateLists();

        if (WeaponLists.Contains(list))
        {
            if (!_weapons.Value)
            {
                return Kind.None;
            }

            // Faded when the owner is unknown, a player or tamed; for other
            // creatures only with Also on players.
            Character character = Find(owner);

            // Because of the || chain, Also on players turns on the creature case as well here,
            // not just the player case.
            return character == null || character.IsPlayer() || character.IsTamed() || _players.Value
                ? Kind.Weapon
                : Kind.None;
        }

        if (StatusLists.Contains(list))
        {
            if (!_status.Value)
            {
                return Kind.None;
            }

            // With a parent the owning character is found up the hierarchy; without one, the owner
            // id is tried and then a character within 0.1 units of the spawn point.
            Character character = parent != null
                ? parent.GetComponentInParent<Character>()
                : Find(owner) ?? Nearest(pos);

            // Status effects on a player are only faded with Also on players.
            return character != null && character.IsPlayer() && !_players.Value
                ? Kind.None
                : Kind.Status;
        }

        // The burst a creature throws off when it is hit: it is switched with
        // the hit bursts and, on players, with Also on players.
        if (parent != null && _creatureHits.Value)
        {
            Character character = parent.GetComponent<Character>();

            // Only the creature's own hit lists count, so other effects parented to a creature
            // fall through to None.
            if (character != null &&
                (list == character.m_hitEffects ||
                 list == character.m_critHitEffects ||
                 list == character.m_backstabHitEffects))
            {
                return character.IsPlayer() && !_players.Value
                    ? Kind.None
                    : Kind.CreatureHit;
            }
        }

        return Kind.None;
    }

    /// <summary>The character with a network id, or null when it is unknown here.</summary>
    private static Character Find(ZDOID id)
    {
        if (id.IsNone() || ZNetScene.instance == null)
        {
            return null;
        }

        GameObject gameObject = ZNetScene.instance.FindInstance(id);
        return gameObject != null ? gameObject.GetComponent<Character>() : null;
    }

    /// <summary>The character at a position, for effects made without a parent.</summary>
    private static Character Nearest(Vector3 pos)
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            // 0.01 is the squared distance, so this matches within 0.1 units.
            if (character != null && (character.transform.position - pos).sqrMagnitude < 0.01f)
            {
                return character;
            }
        }

        return null;
    }

    /// <summary>The effect lists to look up, when the game data has changed.</summary>
    private static void UpdateLists()
    {
        ObjectDB objectDB = ObjectDB.instance;

        // The sets are rebuilt only when the ObjectDB instance changes, so this costs one
        // reference check per effect.
        if (objectDB == null || objectDB == _listsOf)
        {
            return;
        }

        _listsOf = objectDB;

        StatusLists.Clear();
        WeaponLists.Clear();

        foreach (StatusEffect statusEffect in objectDB.m_StatusEffects)
        {
            if (statusEffect == null)
            {
                continue;
            }

            Add(StatusLists, statusEffect.m_startEffects);

            // Some status effects also have an effect list for their ticks.
            switch (statusEffect)
            {
                case SE_Stats stats:
                    Add(StatusLists, stats.m_tickEffect);
                    break;
                case SE_Burning burning:
                    Add(StatusLists, burning.m_tickEffect);
                    break;
                case SE_Poison poison:
                    Add(StatusLists, poison.m_tickEffect);
                    break;
            }
        }

        foreach (GameObject gameObject in objectDB.m_items)
        {
            ItemDrop.ItemData.SharedData shared = gameObject != null
                ? gameObject.GetComponent<ItemDrop>()?.m_itemData?.m_shared
                : null;

            if (shared == null)
            {
                continue;
            }

            // The item's own hit effect and those of its primary and
            // secondary attacks.
            Add(WeaponLists, shared.m_hitEffect);
            Add(WeaponLists, shared.m_attack?.m_hitEffect);
            Add(WeaponLists, shared.m_secondaryAttack?.m_hitEffect);
        }
    }

    /// <summary>Remembers a list that has an effect to fade.</summary>
    private static void Add(HashSet<EffectList> set, EffectList list)
    {
        // Lists with no prefabs could never yield an effect to fade, so they are left out of the
        // sets.
        if (list?.m_effectPrefabs != null && list.m_effectPrefabs.Length > 0)
        {
            set.Add(list);
        }
    }

    /// <summary>
    /// Marks the hit effects of a projectile or area attack while it hits,
    /// so that the bursts it makes are recognised.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    [HarmonyPrefix]
    private static void ProjectileHit(Projectile __instance, out int __state)
    {
        // A null list arms nothing but still returns the depth, so the finalizer always has a
        // valid depth.
        __state = Arm(_projectiles.Value ? __instance.m_hitEffects : null, Kind.Projectile);
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    [HarmonyFinalizer]
    private static void ProjectileHitDone(int __state) => Disarm(__state);

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
    [HarmonyPrefix]
    private static void AreaHit(Aoe __instance, out int __state)
    {
        __state = Arm(_areas.Value ? __instance.m_hitEffects : null, Kind.Area);
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
    [HarmonyFinalizer]
    private static void AreaHitDone(int __state) => Disarm(__state);

    /// <summary>Starts watching an impact, returning the depth to go back to.</summary>
    private static int Arm(EffectList list, Kind kind)
    {
        // The count before this hit; Disarm cuts back to it, which also clears anything nested
        // calls left behind.
        int depth = Impacts.Count;

        if (list != null && Fades)
        {
            Impacts.Add(list);
            ImpactKinds.Add(kind);
        }

        return depth;
    }

    /// <summary>Stops watching the impacts that the hit was the start of.</summary>
    private static void Disarm(int depth)
    {
        if (Impacts.Count <= depth)
        {
            return;
        }

        // Both lists are cut at the same depth so an impact and its kind stay at matching indexes.
        Impacts.RemoveRange(depth, Impacts.Count - depth);
        ImpactKinds.RemoveRange(depth, ImpactKinds.Count - depth);
    }

    /// <summary>
    /// Effects that are network objects are faded when they are created
    /// here from their network data.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject), typeof(ZDO))]
    [HarmonyPostfix]
    private static void NetworkObject(ZDO zdo, GameObject __result)
    {
        if (__result == null || zdo == null || !Fades)
        {
            return;
        }

        // Checked for every object made, so the names are found once per
        // scene rather than per object.
        UpdateNetworkEffects();

        // Zdo prefab ids are the stable hash of the prefab name, the same hash Note stores.
        if (!NetworkEffects.TryGetValue(zdo.GetPrefab(), out Kind kind))
        {
            return;
        }

        // Masks out kinds that are switched off; a prefab noted under several kinds still fades if
        // any of them is on.
        kind &= Enabled();

        if (kind != Kind.None)
        {
            Fade(__result, kind);
        }
    }

    private static Kind Enabled()
    {
        return (_status.Value ? Kind.Status : Kind.None)
            | (_creatureHits.Value ? Kind.CreatureHit : Kind.None)
            | (_weapons.Value ? Kind.Weapon : Kind.None)
            | (_projectiles.Value ? Kind.Projectile : Kind.None)
            | (_areas.Value ? Kind.Area : Kind.None);
    }

    /// <summary>The name hashes of the effect objects network instances are made of.</summary>
    private static void UpdateNetworkEffects()
    {
        ZNetScene scene = ZNetScene.instance;

        // Waits for ObjectDB as well, because the weapon and status lists below come from it.
        if (scene == null || scene == _networkOf || ObjectDB.instance == null)
        {
            return;
        }

        _networkOf = scene;
        NetworkEffects.Clear();

        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            if (prefab.TryGetComponent(out Character character))
            {
                Note(character.m_hitEffects, Kind.CreatureHit);
                Note(character.m_critHitEffects, Kind.CreatureHit);
                Note(character.m_backstabHitEffects, Kind.CreatureHit);
            }

            if (prefab.TryGetComponent(out Projectile projectile))
            {
                Note(projectile.m_hitEffects, Kind.Projectile);
            }

            if (prefab.TryGetComponent(out Aoe aoe))
            {
                Note(aoe.m_hitEffects, Kind.Area);
            }
        }

        // The weapons and elemental effects.
        UpdateLists();

        foreach (EffectList list in WeaponLists)
        {
            Note(list, Kind.Weapon);
        }

        // The status effects' own effects.
        foreach (EffectList list in StatusLists)
        {
            Note(list, Kind.Status);
        }
    }

    /// <summary>Remembers the name of every networked effect object in a list.</summary>
    private static void Note(EffectList list, Kind kind)
    {
        if (list?.m_effectPrefabs == null)
        {
            return;
        }

        foreach (EffectList.EffectData data in list.m_effectPrefabs)
        {
            GameObject prefab = data?.m_prefab;

            // Only prefabs with a ZNetView are created through ZNetScene, so others would never be
            // looked up.
            if (prefab == null || prefab.GetComponent<ZNetView>() == null)
            {
                continue;
            }

            int hash = prefab.name.GetStableHashCode();

            NetworkEffects.TryGetValue(hash, out Kind existing);
            // The same prefab can appear in lists of several kinds, so kinds are ORed rather than
            // replaced.
            NetworkEffects[hash] = existing | kind;
        }
    }

    /// <summary>
    /// Changes how an effect looks. The faded values are worked out once per
    /// effect name and settings version, and applied to every copy.
    /// </summary>
    private static void Fade(GameObject effect, Kind kind)
    {
        if (effect == null)
        {
            return;
        }

        // Includes inactive children and fills the shared Systems list, which is cleared at the
        // end so the next call starts empty.
        effect.GetComponentsInChildren(true, Systems);

        if (Systems.Count == 0)
        {
            return;
        }

        string name = effect.name;

        // Keyed by object name, so copies of one effect with the same name share the values worked
        // out for the first.
        if (!Cache.TryGetValue(name, out Faded faded) ||
            faded.Version != _version ||
            faded.Count != Systems.Count)
        {
            Cache[name] = faded = Work(Systems);
        }

        bool dim = _opacity.Value < 100 || _brightness.Value < 100;
        bool small = _size.Value < 100;

        for (int i = 0; i < Systems.Count; i++)
        {
            ParticleSystem.MainModule main = Systems[i].main;

            // Colour and size are set only when their own settings are below 100, so at 100 the
            // prefab's values are left as they are.
            if (dim)
            {
                main.startColor = faded.Colors[i];
            }

            if (small)
            {
                // In 3D size mode the main startSize is ignored, so the three axes are set
                // instead.
                if (main.startSize3D)
                {
                    main.startSizeX = faded.SizeX[i];
                    main.startSizeY = faded.SizeY[i];
                    main.startSizeZ = faded.SizeZ[i];
                }
                else
                {
                    main.startSize = faded.Size[i];
                }
            }
        }

        Systems.Clear();

        if (_log.Value)
        {
            _instance?.Logger.LogInfo($"Faded {name} ({kind})");
        }
    }

    /// <summary>The faded appearance of an effect's particle systems.</summary>
    private static Faded Work(List<ParticleSystem> systems)
    {
        // For example, Opacity 35 gives alpha 0.35, so a colour of alpha 0.8 becomes 0.28.
        float alpha = _opacity.Value / 100f;
        float light = _brightness.Value / 100f;
        // Size is at least 10, so the scale never drops below 0.1 and effects never vanish through
        // size alone.
        float scale = _size.Value / 100f;

        int count = systems.Count;

        Faded faded = new Faded
        {
            Version = _version,
            Count = count,
            Colors = new ParticleSystem.MinMaxGradient[count],
            Size = new ParticleSystem.MinMaxCurve[count],
            SizeX = new ParticleSystem.MinMaxCurve[count],
            SizeY = new ParticleSystem.MinMaxCurve[count],
            SizeZ = new ParticleSystem.MinMaxCurve[count]
        };

        for (int i = 0; i < count; i++)
        {
            ParticleSystem.MainModule main = systems[i].main;

            faded.Colors[i] = Dim(main.startColor, alpha, light);
            faded.Size[i] = Scale(main.startSize, scale);
            faded.SizeX[i] = Scale(main.startSizeX, scale);
            faded.SizeY[i] = Scale(main.startSizeY, scale);
            faded.SizeZ[i] = Scale(main.startSizeZ, scale);
        }

        return faded;
    }

    private static ParticleSystem.MinMaxGradient Dim(ParticleSystem.MinMaxGradient gradient,
        float alpha, float light)
    {
        switch (gradient.mode)
        {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(Dim(gradient.color, alpha, light));

            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(
                    Dim(gradient.colorMin, alpha, light), Dim(gradient.colorMax, alpha, light));

            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(
                    Dim(gradient.gradientMin, alpha, light), Dim(gradient.gradientMax, alpha, light));

            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                // The constructor sets Gradient mode, so the original mode is copied back to keep
                // RandomColor.
                return new ParticleSystem.MinMaxGradient(Dim(gradient.gradient, alpha, light))
                {
                    mode = gradient.mode
                };

            default:
                return gradient;
        }
    }

    private static Color Dim(Color color, float alpha, float light)
    {
        return new Color(color.r * light, color.g * light, color.b * light, color.a * alpha);
    }

    private static Gradient Dim(Gradient source, float alpha, float light)
    {
        if (source == null)
        {
            return null;
        }

        // colorKeys and alphaKeys return copies, so editing them leaves the source gradient
        // unchanged until SetKeys on a new one.
        GradientColorKey[] colorKeys = source.colorKeys;
        GradientAlphaKey[] alphaKeys = source.alphaKeys;

        for (int i = 0; i < colorKeys.Length; i++)
        {
            Color color = colorKeys[i].color;
            // Gradient alpha lives in the alpha keys, so colour key alpha is left alone here.
            colorKeys[i].color = new Color(color.r * light, color.g * light, color.b * light, color.a);
        }

        for (int i = 0; i < alphaKeys.Length; i++)
        {
            alphaKeys[i].alpha *= alpha;
        }

        Gradient result = new Gradient { mode = source.mode };
        result.SetKeys(colorKeys, alphaKeys);
        return result;
    }

    private static ParticleSystem.MinMaxCurve Scale(ParticleSystem.MinMaxCurve curve, float factor)
    {
        // Scales the constants and the curve multiplier together, so the result is right whatever
        // the curve mode.
        curve.constantMin *= factor;
        curve.constantMax *= factor;
        curve.curveMultiplier *= factor;
        return curve;
    }
}
