/*
 * Makes creature bodies drop their loot shortly after death instead of when they fade. It also
 * holds that fresh loot back from auto-pickup for a while, sets the local player's auto-pickup
 * range, and sends pickup messages to a stacked on-screen list. Awake binds the config, adds the
 * list component and applies the Harmony patches. DropLoot and ItemAwake share the _spawningLoot
 * flag, which is true only while loot spawns, so only items created by that spawn are held back.
 * Held items sit in two parallel lists that Update releases on time. The game's own pickup range
 * is recorded once, so it can be restored when the mod is switched off or destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace InstantLoot
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.instantloot";
        public const string Name = "Fentetor's Instant Loot";
        public const string Version = "1.0.2";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> FeedEnabled;
        internal static ConfigEntry<bool> FeedOutline;
        private static ConfigEntry<float> _dropDelay;
        private static ConfigEntry<float> _corpseTime;
        private static ConfigEntry<float> _pickupDelay;
        private static ConfigEntry<float> _pickupRange;
        internal static ConfigEntry<PickupFeed.Corner> FeedCorner;
        internal static ConfigEntry<int> FeedX;
        internal static ConfigEntry<int> FeedY;
        internal static ConfigEntry<int> FeedWidth;
        internal static ConfigEntry<int> FeedLines;
        internal static ConfigEntry<int> FeedFontSize;
        internal static ConfigEntry<float> FeedOpacity;
        internal static ConfigEntry<float> FeedLinger;
        internal static ConfigEntry<Color> FeedTextColor;
        internal static ConfigEntry<Color> FeedAmountColor;
        internal static ConfigEntry<Color> FeedOutlineColor;

        /// <summary>
        /// Bound once at class load to the Ragdoll's private SpawnLoot method, so each body can
        /// spawn its loot at a chosen position without reflection on every call.
        /// </summary>
        private static readonly System.Action<Ragdoll, Vector3> SpawnLoot =
            AccessTools.MethodDelegate<System.Action<Ragdoll, Vector3>>(AccessTools.Method(typeof(Ragdoll), "SpawnLoot"));
        /// <summary>
        /// Reads the Ragdoll's private m_nview field directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ragdoll, ZNetView> RagdollView =
            AccessTools.FieldRefAccess<Ragdoll, ZNetView>("m_nview");
        /// <summary>
        /// Paired by index with WaitUntil: entry i of one belongs to entry i of the other. Items
        /// and times must therefore always be added and removed together.
        /// </summary>
        private static readonly List<ItemDrop> Waiting = new();
        private static readonly List<float> WaitUntil = new();
        /// <summary>
        /// A negative value means the game's range has not been recorded yet. ApplyRange records it
        /// on its first call.
        /// </summary>
        private static float _vanillaRange = -1f;
        /// <summary>
        /// True only for the duration of the SpawnLoot call, so ItemAwake can tell loot from this
        /// mod apart from any other item.
        /// </summary>
        private static bool _spawningLoot;

        // Values EpicLoot stores on a body; a stored name means EpicLoot rolls its loot.
        private const string EpicLootName = "characterName";
        private const string EpicLootLuckyRolls = "el-lky-rolls";

        /// <summary>
        /// Copies the config file saved under the other prefix, for example
        /// "welravan.valheim.instantloot.cfg", to the current path. It only does so when no current
        /// file exists, so an existing file is never overwritten. Reload makes the bound entries
        /// read the copied values.
        /// </summary>
        private void MigrateConfig()
        {
            var oldPath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, Guid.Replace("fentetor.valheim.", "welravan.valheim.") + ".cfg");
            if (System.IO.File.Exists(Config.ConfigFilePath) || !System.IO.File.Exists(oldPath)) return;
            System.IO.File.Copy(oldPath, Config.ConfigFilePath);
            Config.Reload();
        }

        private void Awake()
        {
            // Must run before the Bind calls so that they pick up migrated values instead of
            // writing defaults.
            MigrateConfig();
            Enabled = Config.Bind("1 - Loot", "Enabled", true,
                "Monsters drop their loot the moment they die, instead of when the body fades.");
            _dropDelay = Config.Bind("1 - Loot", "Drop delay (s)", 0.05f,
                new ConfigDescription("Seconds between a creature's death and its loot dropping.",
                    new AcceptableValueRange<float>(0f, 5f)));
            _corpseTime = Config.Bind("1 - Loot", "Corpse time (s)", 60f,
                new ConfigDescription("How long dead creatures stay before they fade, in seconds.",
                    new AcceptableValueRange<float>(1f, 600f)));
            _pickupDelay = Config.Bind("2 - Pickup", "Auto-pickup delay (s)", 1f,
                new ConfigDescription("Seconds before monster loot can be picked up automatically (lets it land first). 0 = right away.",
                    new AcceptableValueRange<float>(0f, 10f)));
            _pickupRange = Config.Bind("2 - Pickup", "Auto-pickup range (m)", 2.5f,
                new ConfigDescription("How close items must be to be picked up automatically, in meters. Normal is 2.",
                    new AcceptableValueRange<float>(1f, 10f)));
            FeedEnabled = Config.Bind("3 - Pickup list", "Enabled", true,
                "Show pickups stacked in a small list (e.g. \"Leather scraps x7\") instead of one message per item.");
            FeedCorner = Config.Bind("3 - Pickup list", "Corner", PickupFeed.Corner.BottomRight,
                "Which corner of the screen the list is in.");
            FeedX = Config.Bind("3 - Pickup list", "Offset X", 20,
                "Distance from the left or right edge of the screen, in pixels.");
            FeedY = Config.Bind("3 - Pickup list", "Offset Y", 20,
                "Distance from the top or bottom edge of the screen, in pixels.");
            FeedWidth = Config.Bind("3 - Pickup list", "Width", 250,
                new ConfigDescription("Width of the list, in pixels.",
                    new AcceptableValueRange<int>(100, 800)));
            FeedLines = Config.Bind("3 - Pickup list", "Max lines", 5,
                new ConfigDescription("How many pickups are shown at once.",
                    new AcceptableValueRange<int>(1, 20)));
            FeedFontSize = Config.Bind("3 - Pickup list", "Font size", 15,
                new ConfigDescription("Text size.",
                    new AcceptableValueRange<int>(8, 40)));
            FeedOpacity = Config.Bind("3 - Pickup list", "Background opacity", 0f,
                new ConfigDescription("Background behind the list: 0 = none, 1 = solid black.",
                    new AcceptableValueRange<float>(0f, 1f)));
            FeedLinger = Config.Bind("3 - Pickup list", "Seconds shown", 8f,
                new ConfigDescription("How long each pickup stays in the list, in seconds.",
                    new AcceptableValueRange<float>(1f, 30f)));
            FeedOutline = Config.Bind("3 - Pickup list", "Text outline", true,
                "Dark edge around the text so it stays readable on bright backgrounds.");
            FeedTextColor = Config.Bind("3 - Pickup list", "Text color", Color.white,
                "Color of the item names.");
            FeedAmountColor = Config.Bind("3 - Pickup list", "Amount color", new Color(0.95f, 0.9f, 0.75f),
                "Color of the amounts (x7).");
            FeedOutlineColor = Config.Bind("3 - Pickup list", "Outline color", Color.black,
                "Color of the text edge (fully transparent = no edge).");

            // Both settings change the range: a new range applies at once, and switching Enabled
            // off puts the recorded game range back.
            _pickupRange.SettingChanged += RangeChanged;
            Enabled.SettingChanged += RangeChanged;

            // Guards against adding a second list component to the same object.
            if (gameObject.GetComponent<PickupFeed>() == null)
                gameObject.AddComponent<PickupFeed>();
            PatchModule(typeof(Plugin));
        }

        // ---------------------------------------------------------------------
        // Drop timing
        // ---------------------------------------------------------------------

        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        [HarmonyPostfix]
        private static void RagdollAwake(Ragdoll __instance)
        {
            // When disabled, the body keeps the game's normal fade and drop timing.
            if (!Enabled.Value) return;

            // The body fades after the configured corpse time; the loot drops right away.
            __instance.CancelInvoke("DestroyNow");
            // Cancelling first removes any DestroyNow already scheduled on this body. The first
            // new call comes after the corpse time, for example 60 s, and then repeats every
            // second.
            __instance.InvokeRepeating("DestroyNow", _corpseTime.Value, 1f);

            // Runs on the ragdoll itself, so the coroutine ends if the body is destroyed first.
            __instance.StartCoroutine(DropLoot(__instance));
        }

        private static IEnumerator DropLoot(Ragdoll ragdoll)
        {
            // With the default of 0.05 the loot drops 50 ms after death. A delay of 0 still waits
            // one frame.
            if (_dropDelay.Value > 0f) yield return new WaitForSeconds(_dropDelay.Value);
            else yield return null;

            var view = RagdollView(ragdoll);
            // Only the owner of the body's network object spawns loot, so other clients don't
            // spawn the same drops again.
            if (view == null || !view.IsValid() || !view.IsOwner()) yield break;

            var zdo = view.GetZDO();
            // A missing or empty stored name counts as no name.
            var epicLoot = !string.IsNullOrEmpty(zdo.GetString(EpicLootName, ""));
            // A body without drops is skipped, unless EpicLoot has a name stored for it.
            if (zdo.GetInt(ZDOVars.s_drops, 0) <= 0 && !epicLoot) yield break;

            // Uses the body's loot joint when one is set, otherwise the average position of its
            // parts.
            var pos = ragdoll.m_lootSpawnJoint != null
                ? ragdoll.m_lootSpawnJoint.transform.position
                : ragdoll.GetAverageBodyPosition();

            // The finally block resets the flag even if SpawnLoot throws. Without it, every item
            // created afterwards would be held back.
            _spawningLoot = true;
            try { SpawnLoot(ragdoll, pos); }
            finally { _spawningLoot = false; }

            // Zeroing the drop count marks this body's loot as already spawned.
            zdo.Set(ZDOVars.s_drops, 0, false);
            if (epicLoot)
            {
                // Cleared once the loot has dropped.
                zdo.Set(EpicLootName, "");
                zdo.Set(EpicLootLuckyRolls, 0);
            }
        }

        // ---------------------------------------------------------------------
        // Pickup timing
        // ---------------------------------------------------------------------

        // Loot dropped here is kept from auto-pickup for the configured delay.
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        private static void ItemAwake(ItemDrop __instance)
        {
            // Only items created during SpawnLoot are held. Nothing is held when the delay is 0.
            // Items that were not auto-pickable to begin with are left alone, so they are never
            // switched to auto-pickup later.
            if (!_spawningLoot || _pickupDelay.Value <= 0f || !__instance.m_autoPickup) return;
            __instance.m_autoPickup = false;
            Waiting.Add(__instance);
            WaitUntil.Add(Time.time + _pickupDelay.Value);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries still to be visited. For
        /// example, an item held at time 10 with a 1 s delay is released on the first frame at or
        /// after 11. Items destroyed in the meantime compare equal to null and are simply dropped
        /// from both lists.
        /// </summary>
        private void Update()
        {
            for (var i = Waiting.Count - 1; i >= 0; i--)
            {
                if (Waiting[i] == null || Time.time >= WaitUntil[i])
                {
                    if (Waiting[i] != null) Waiting[i].m_autoPickup = true;
                    Waiting.RemoveAt(i);
                    WaitUntil.RemoveAt(i);
                }
            }
        }

        // ---------------------------------------------------------------------
        // Auto-pickup range
        // ---------------------------------------------------------------------

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            // Only the local player's range is changed.
            if (__instance == Player.m_localPlayer) ApplyRange(__instance);
        }

        /// <summary>
        /// Event handler signature for SettingChanged. It reapplies the range to whichever local
        /// player exists, if any.
        /// </summary>
        private static void RangeChanged(object sender, System.EventArgs e) => ApplyRange(Player.m_localPlayer);

        // Switched off: the game's range comes back and held loot is released.
        private void OnDestroy()
        {
            _pickupRange.SettingChanged -= RangeChanged;
            Enabled.SettingChanged -= RangeChanged;
            // Restores the game's range only if it was recorded.
            if (Player.m_localPlayer != null && _vanillaRange >= 0f) Player.m_localPlayer.m_autoPickupRange = _vanillaRange;
            // Releases items still held back, so they don't stay unpickable after the mod is gone.
            foreach (var item in Waiting) if (item != null) item.m_autoPickup = true;
            Waiting.Clear();
            WaitUntil.Clear();
        }

        private static void ApplyRange(Player player)
        {
            if (player == null) return;
            // Records the game's range only on the first call. For example, 2 is recorded, the
            // player is set to 2.5, and switching Enabled off sets 2 again.
            if (_vanillaRange < 0f) _vanillaRange = player.m_autoPickupRange;
            player.m_autoPickupRange = Enabled.Value ? _pickupRange.Value : _vanillaRange;
        }

        // ---------------------------------------------------------------------
        // Pickup list instead of per-item messages
        // ---------------------------------------------------------------------

        [HarmonyPatch(typeof(Character), "ShowPickupMessage")]
        [HarmonyPrefix]
        private static bool PickupMessage(Character __instance, ItemDrop.ItemData item, int amount)
        {
            // Returning true lets the game show its usual message. This happens when the list is
            // off, the character is not the local player, or no list exists. Otherwise the pickup
            // goes to the list and the game's message is skipped.
            if (!FeedEnabled.Value || __instance != Player.m_localPlayer || PickupFeed.Instance == null) return true;
            PickupFeed.Instance.Add(item, amount);
            return false;
        }
    }
}
