/*
 * Each frame the HUD crosshair is tinted by replaying a flight of the equipped grappling hook, and
 * the hook's tooltip gains a range line; Harmony patches also change how the hook fires, leaves
 * and pulls. LateUpdate refreshes the enchantment factors, builds a launch with Launch and steps
 * it through WouldCatch, which raycasts every step and tests the nearest hit with Hittable and
 * Catches. When a real hook shot is set up, Fired compares the true muzzle and speed with Launch's
 * model and keeps a hand offset and a speed ratio that later predictions reuse. The patches
 * communicate through static fields: _hookCaught brackets SpawnOnHit so Activate can tell a catch,
 * and the Shots list is filled at fire time and closed by Caught or Update for the optional log.
 * Settings of other plugins are looked up lazily by plugin id, and the code that uses them is
 * skipped when they are absent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GrappleAim
{
    /// <summary>
    /// All state is static, so the static patch methods and this component's Unity callbacks read
    /// and write the same values.
    /// </summary>
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.grappleaim";
        public const string Name = "Fentetor's Grapple Aim";
        public const string Version = "1.3.0";

        /// <summary>
        /// Each setting is read through .Value at the moment of use, so a changed setting takes
        /// effect on the next frame or shot.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _onlyWhenLoaded;
        private static ConfigEntry<Color> _outOfRangeColor;
        private static ConfigEntry<bool> _colorInRange;
        private static ConfigEntry<Color> _inRangeColor;
        private static ConfigEntry<bool> _tooltipRange;
        private static ConfigEntry<bool> _logShots;
        private static ConfigEntry<bool> _noFreeAmmo;
        private static ConfigEntry<bool> _alwaysFast;
        private static ConfigEntry<bool> _onePerClick;
        private static ConfigEntry<bool> _pullAtOnce;
        private static ConfigEntry<bool> _keepPulling;

        /// <summary>
        /// Accessors for private game fields looked up by name; Invoke returns a reference, so
        /// assigning to it writes the field, as done for the hold flag and the not-closer time.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> SecondaryHold =
            AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
        private static readonly AccessTools.FieldRef<GrapplingPoint, float> LastDistance =
            AccessTools.FieldRefAccess<GrapplingPoint, float>("m_lastDist");
        private static readonly AccessTools.FieldRef<GrapplingPoint, float> NotCloserTime =
            AccessTools.FieldRefAccess<GrapplingPoint, float>("m_breakingTime");      // seconds of not coming closer
        /// <summary>
        /// The character a grappling point is pulling; KeepPulling only acts when this is the local
        /// player.
        /// </summary>
        private static readonly AccessTools.FieldRef<GrapplingPoint, Character> Hooked =
            AccessTools.FieldRefAccess<GrapplingPoint, Character>("m_character");

        // Set while a projectile spawns what it leaves on a hit, so GrapplingPoint.Activate knows the hook caught
        private static bool _hookCaught;

        /// <summary>
        /// Static copy of the plugin logger so that the static patch methods can write to it.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        /// <summary>
        /// Every setting is bound before the patches are installed, because the patch methods read
        /// these entries and would find them unset if they ran earlier.
        /// </summary>
        private void Awake()
        {
            _enabled = Config.Bind("Crosshair", "Enabled", true,
                "Turn the crosshair red when the grappling hook would not catch where you aim.");
            _outOfRangeColor = Config.Bind("Crosshair", "Out of range color", new Color(1f, 0.15f, 0.15f, 0.8f),
                "Crosshair color when the hook would miss: too far away, or a surface it can't hold on to.");
            _colorInRange = Config.Bind("Crosshair", "Color when in range", false,
                "Also give the crosshair its own color when the hook would catch. Off = the normal crosshair.");
            _inRangeColor = Config.Bind("Crosshair", "In range color", new Color(0.4f, 1f, 0.4f, 0.8f),
                "Crosshair color when the hook would catch (if turned on above).");
            _onlyWhenLoaded = Config.Bind("Crosshair", "Only when loaded", false,
                "Only color the crosshair while the hook is loaded and ready to fire.");
            _tooltipRange = Config.Bind("Tooltip", "Show range", true,
                "Show the hook's range (how far it reaches when aimed straight ahead) in its tooltip.");
            _noFreeAmmo = Config.Bind("Better Archery", "No free ammo from the hook", true,
                "Better Archery counts the grappling hook as a bow, so its retrievable arrows drop your " +
                "equipped arrow or bolt where the hook lands, although the hook used none (free ammo). " +
                "On: Better Archery leaves hook shots alone; arrows and bolts work as before.");
            _alwaysFast = Config.Bind("Better Archery", "Hook always fast", true,
                "Better Archery makes bows (the grappling hook counts as one) shoot at its arrow velocity, " +
                "but only while arrows or bolts are equipped: with an empty quiver the hook flew much slower " +
                "and less far. On: the hook always flies at that speed. Off: as Better Archery does it.");
            _onePerClick = Config.Bind("Middle click", "One shot per click", true,
                "The game fires the hook's middle-click shot again and again while the button is held (it needs " +
                "no reload), so one click often shot twice and cost twice the stamina. On: one shot per press, " +
                "however long you hold it.");
            _pullAtOnce = Config.Bind("Middle click", "Pull at once", true,
                "A middle-click hook hangs you on the rope, and only pulls you in when you jump while in the air " +
                "(from the ground: jump twice). On: it pulls you in as soon as it catches, like the left-click " +
                "shot.");
            _keepPulling = Config.Bind("Pull", "Keep pulling", true,
                "The game stops the pull (you hang on the rope and must jump to go on) once it has gone half a " +
                "second without bringing you closer, but it counts every frame in which the physics did not move " +
                "you, even in full flight, and never starts that count again: on longer flights it stopped you " +
                "halfway. On: the count starts again whenever you get closer, so it only stops when you are " +
                "really stuck.");
            _logShots = Config.Bind("Testing", "Log shots", false,
                "Write every hook shot to the log: what the crosshair said, and where the hook really caught " +
                "(or that it missed).");
            Log = Logger;
            // The returned Harmony instance is kept so that the hand-made patch below and
            // UnpatchSelf in OnDestroy use the same id.
            _harmony = PatchModule(typeof(Plugin));

            // Better Archery's retrieve prefix drops the equipped arrow where a bow's projectile lands; a prefix
            // in front of it skips that for the hook.
            var archery = Chainloader.PluginInfos.ContainsKey("ishid4.mods.betterarchery")
                ? AccessTools.TypeByName("BetterArchery.RetrieveArrows") : null;
            // Each lookup step yields null when the archery plugin or its class or method is
            // missing, so in that case nothing is patched.
            var retrieve = archery != null ? AccessTools.Method(archery, "Prefix") : null;
            if (retrieve != null)
                _harmony.Patch(retrieve, prefix: new HarmonyMethod(typeof(Plugin), nameof(NoArrowForHooks)));
        }

        // Stopping gives a crosshair this mod coloured its own colour back.
        private void OnDestroy()
        {
            // The null check covers a component destroyed before Awake assigned the instance.
            _harmony?.UnpatchSelf();
            // Only a color this mod set is undone, and it is replaced with the fixed
            // VanillaCrosshair value rather than whatever color was there before.
            if (_colored && Hud.instance != null && Hud.instance.m_crosshair != null) Hud.instance.m_crosshair.color = VanillaCrosshair;
            _colored = false;
        }

        /// <summary>
        /// Runs every frame: the tint is cleared when no hook is equipped, or when "Only when
        /// loaded" is on and the hook still needs a reload; otherwise WouldCatch chooses between
        /// the miss color, the catch color and the vanilla color.
        /// </summary>
        private void LateUpdate()
        {
            var hud = Hud.instance;
            var player = Player.m_localPlayer;
            if (hud == null || hud.m_crosshair == null) return;

            // The null-conditional chain yields a null attack when there is no player or weapon,
            // and HookProjectile(null) returns null.
            var attack = player?.GetCurrentWeapon()?.m_shared?.m_attack;
            var hook = _enabled.Value && player != null ? HookProjectile(attack) : null;

            // A non-null hook implies that both attack and player are non-null here, so the
            // dereferences are valid; weapons without m_requiresReload count as always loaded.
            if (hook == null || (_onlyWhenLoaded.Value && attack.m_requiresReload && !player.IsWeaponLoaded()))
            {
                if (_colored) hud.m_crosshair.color = VanillaCrosshair;
                _colored = false;
                return;
            }

            // Passing false lets RefreshFactors reuse factors read less than half a second ago for
            // the same weapon, so the reflection call is not made every frame.
            RefreshFactors(player, false);
            // The result and its distance are kept in static fields so that Clicked and Fired can
            // copy them into the shot log.
            _predicted = WouldCatch(player, attack, hook, out _predictedDistance);
            if (!_predicted)
                hud.m_crosshair.color = _outOfRangeColor.Value;
            else if (_colorInRange.Value)
                hud.m_crosshair.color = _inRangeColor.Value;
            else if (_colored && (hud.m_crosshair.color == _outOfRangeColor.Value || hud.m_crosshair.color == _inRangeColor.Value))
                hud.m_crosshair.color = VanillaCrosshair;

            // In the "in range, no own color" branch this is false, which matches the reset just
            // done.
            _colored = !_predicted || _colorInRange.Value;
        }

        // The total value of an Epic Loot enchantment on an item; 0 without Epic Loot.
        private static MethodInfo _epicLootValue;
        /// <summary>
        /// Makes the reflection lookup run once only; if the enchantment plugin is not loaded,
        /// _epicLootValue stays null and every call returns 0.
        /// </summary>
        private static bool _epicLootLooked;

        /// <summary>
        /// Calls the enchantment API by reflection with the player, the item and the effect name,
        /// and returns the value clamped to zero or above.
        /// </summary>
        private static float EpicLoot(Player player, ItemDrop.ItemData item, string effect)
        {
            if (!_epicLootLooked)
            {
                _epicLootLooked = true;
                if (Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot"))
                    _epicLootValue = AccessTools.Method("EpicLoot.API:GetTotalActiveMagicEffectValue",
                        new[] { typeof(Player), typeof(ItemDrop.ItemData), typeof(string), typeof(float) });
            }
            // A null item, such as bare hands, has no enchantments and gives 0.
            if (_epicLootValue == null || item == null) return 0f;
            // On an exception the method is set to null, so the warning appears once and every
            // later call returns 0 at the check above without trying again.
            try { return Mathf.Max(0f, (float)_epicLootValue.Invoke(null, new object[] { player, item, effect, 0.01f })); }
            catch (Exception e) { _epicLootValue = null; Log?.LogWarning("Epic Loot's enchantments could not be read: " + e.Message); return 0f; }
        }

        // Flight-time and speed factors from the item's enchantments
        private static void Enchanted(Player player, ItemDrop.ItemData item, out float flight, out float speed)
        {
            // Each factor is 1 plus the enchantment value, so a value of 0.25 gives 1.25, a
            // quarter longer flight; because of the clamp, a factor is never below 1.
            flight = 1f + EpicLoot(player, item, "ModifyGrappleFlightTime");
            speed = 1f + EpicLoot(player, item, "ModifyProjectileSpeed");
        }

        /// <summary>
        /// Used by WouldCatch and Launch; 1 means no enchantment.
        /// </summary>
        private static float _flightFactor = 1f;                        // how long the hook flies
        private static float _speedFactor = 1f;                         // how fast it leaves

        // The weapon the factors were read for, and when; re-read at most every half second
        private static ItemDrop.ItemData _factorsItem;
        /// <summary>
        /// Starting at -1 makes the first call always read: Time.time + 1 is at least 1, which
        /// exceeds 0.5.
        /// </summary>
        private static float _factorsAt = -1f;

        /// <summary>
        /// now = true forces a re-read, which Fired uses at fire time. Example: with factors read
        /// at 10.0 s for the same weapon, a call at 10.2 s returns early and a call at 10.5 s reads
        /// again.
        /// </summary>
        private static void RefreshFactors(Player player, bool now)
        {
            var item = player.GetCurrentWeapon();
            if (!now && item == _factorsItem && Time.time - _factorsAt < 0.5f) return;
            _factorsItem = item;
            _factorsAt = Time.time;
            Enchanted(player, item, out _flightFactor, out _speedFactor);
        }

        // The hook projectile a weapon shoots, or null
        private static Projectile HookProjectile(Attack attack)
        {
            var proj = attack?.m_attackProjectile != null ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
            // A weapon counts as a hook only when its projectile spawns something carrying a
            // GrapplingPoint on hit; NoArrowForHooks and Fired apply the same test.
            return proj != null && proj.m_spawnOnHit != null && proj.m_spawnOnHit.GetComponent<GrapplingPoint>() != null
                ? proj : null;
        }

        // For the hook, Better Archery's retrieve prefix is skipped and reports success, so no arrow is dropped
        private static bool NoArrowForHooks(ref Projectile __0, ref bool __result)
        {
            if (!_noFreeAmmo.Value || __0 == null || __0.m_spawnOnHit == null
                || __0.m_spawnOnHit.GetComponent<GrapplingPoint>() == null)
                return true;   // not the hook: Better Archery as it is

            __result = true;
            return false;
        }

        // With an empty quiver the hook still leaves at Better Archery's arrow velocity
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static void HookSpeed(Attack __instance)
        {
            // AttackCharacter reads the attack's private owner, and only the local player's hook
            // shots are changed.
            var character = AttackCharacter.Invoke(__instance);
            if (!_alwaysFast.Value || character == null || character != Player.m_localPlayer
                || HookProjectile(__instance) == null)
                return;
            var player = Player.m_localPlayer;
            // This applies only with an empty quiver, because with ammo equipped the speed is left
            // to the archery plugin; when BetterArcheryApplies returns true, _archeryVelocity is
            // known to be non-null.
            if (player.GetAmmoItem() == null && BetterArcheryApplies(player))
                __instance.m_projectileVel = _archeryVelocity.Value;
        }

        // How far the hook would reach when aimed straight ahead, as the tooltip sees it.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        private static void Tooltip(ItemDrop.ItemData item, ref string __result)
        {
            // Non-hook items are returned to the caller with their tooltip unchanged.
            if (!_tooltipRange.Value || item?.m_shared == null || __result == null) return;
            var attack = item.m_shared.m_attack;
            var proj = HookProjectile(attack);
            if (proj == null) return;
            var me = Player.m_localPlayer;
            // Enchantments are read with the local player only when this item is the one in hand;
            // in every other case the player passed is null.
            Enchanted(me != null && me.GetCurrentWeapon() == item ? me : null, item, out var flight, out var speed);
            // The format {0:0} rounds to whole metres, so 38.6 is shown as "39 m".
            __result += string.Format("\nRange: <color=orange>{0:0} m</color>", Range(item, attack, proj, flight, speed));
        }

        // How far the projectile flies straight ahead in its flight time, in fixed 20 ms steps,
        // capped at the rope's length
        private static float Range(ItemDrop.ItemData item, Attack attack, Projectile projectile,
            float flight, float speedFactor)
        {
            // The flight starts at the origin heading along +Z with no launch height or angle, so
            // the result is the straight-line distance from the muzzle.
            var pos = Vector3.zero;
            var speed = attack.m_projectileVel;
            var player = Player.m_localPlayer;
            if (player != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                && (player.GetAmmoItem() != null || _alwaysFast.Value))
            {
                BetterArcheryApplies(player);   // reads Better Archery's settings
                if (_archeryEnabled != null && _archeryVelocity != null && _archeryEnabled.Value)
                    speed = _archeryVelocity.Value;
            }
            // The enchantment speed factor is applied first; the measured ratio below is applied
            // only if the last real shot used an item with the same name and the ratio lies
            // strictly between 0.2 and 5.
            speed *= speedFactor;
            if (player != null && _measuredItem == item.m_shared.m_name
                && _measuredFactor > 0.2f && _measuredFactor < 5f)
                speed *= _measuredFactor;
            var vel = Vector3.forward * speed;
            // A ttl of zero or less falls back to 4 s. Example: a ttl of 2 s with a flight factor
            // of 1.25 gives 2.5 s, which is 125 steps of 20 ms.
            var until = (projectile.m_ttl > 0f ? projectile.m_ttl : 4f) * flight;
            // Each step updates the velocity before the position, using the same order as the loop
            // in WouldCatch.
            for (var t = 0f; t < until; t += FixedStep)
            {
                vel += Vector3.down * (projectile.m_gravity * FixedStep);
                // Drag is quadratic: it reduces the speed along the velocity direction by speed² ×
                // drag × step.
                if (projectile.m_drag > 0f) vel -= vel.normalized * (vel.sqrMagnitude * projectile.m_drag * FixedStep);
                pos += vel * FixedStep;
            }
            var grappling = projectile.m_spawnOnHit != null ? projectile.m_spawnOnHit.GetComponent<GrapplingPoint>() : null;
            // The rope cap is scaled by both factors, as in WouldCatch. Example: a flight of 60 m
            // with a 50 m cap returns 50.
            var maxLength = grappling != null ? grappling.m_maxLength * flight * speedFactor : 0f;
            return maxLength > 0f ? Mathf.Min(pos.magnitude, maxLength) : pos.magnitude;
        }

        /// <summary>
        /// Step for the tooltip flight, and the fallback step for WouldCatch when
        /// Time.fixedDeltaTime is not positive.
        /// </summary>
        private const float FixedStep = 0.020f;

        // The launch the crosshair last used, for the shot log
        private static float _simGravity;
        /// <summary>
        /// Buffer shared by all raycasts; RaycastNonAlloc stores at most 32 hits and does not
        /// report any beyond that.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];

        private static int _mask;
        /// <summary>
        /// Built on first use and cached afterwards; a value of 0 means it has not been computed
        /// yet.
        /// </summary>
        private static int Mask => _mask != 0 ? _mask : _mask = LayerMask.GetMask(new[] {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
            "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle" });

        // Where the hook will land if the button goes down now, as the crosshair sees it: a copy of the
        // flight that moves no object. Stops at the first hit, or when the flight time is over.
        private static bool WouldCatch(Player player, Attack attack, Projectile projectile, out float hitDistance)
        {
            // Stays 0 when nothing is hit.
            hitDistance = 0f;
            // measured = true makes the launch use the hand offset and the speed ratio taken from
            // the last real shot.
            Launch(player, attack, true, out var spawn, out var vel);
            _simSpawn = spawn;
            _simVelocity = vel;
            _simGravity = projectile.m_gravity;
            // Stepping with the physics time step makes the simulated positions fall where the
            // engine moves the projectile each fixed update.
            var step = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : FixedStep;
            // Unlike in Range, a ttl of zero or less is not replaced; the loop then has no time
            // limit apart from its 2000-step cap, which is 40 s at 20 ms.
            var ttl = projectile.m_ttl * _flightFactor;
            var pos = spawn;
            // When the owner raytest applies, the first ray starts at the player's center at
            // muzzle height, so an obstacle between the body and the muzzle is found.
            var ownerRay = projectile.m_doOwnerRaytest;
            var origin = player.GetCenterPoint();
            origin.y = spawn.y;
            for (var i = 0; i < 2000; i++)
            {
                var from = ownerRay ? origin : pos;
                vel += Vector3.down * (projectile.m_gravity * step);
                if (projectile.m_drag > 0f) vel -= vel.normalized * (vel.sqrMagnitude * projectile.m_drag * step);
                pos += vel * step;
                var delta = pos - from;
                // After the first step, the ray starts half a step behind the previous position
                // and is 1.5 steps long, so it ends exactly at the new position and overlaps the
                // previous ray by half a step.
                if (!ownerRay) from -= delta.normalized * (delta.magnitude * 0.5f);
                // Only the first step uses the origin.
                ownerRay = false;
                var length = delta.magnitude * 1.5f;
                // A zero-length step is skipped, because a ray needs a direction.
                if (length > 0.0001f)
                {
                    var n = Physics.RaycastNonAlloc(from, delta.normalized, Hits, length, Mask);
                    // RaycastNonAlloc returns hits in no particular order, so the nearest hittable
                    // hit is searched for explicitly.
                    var first = -1;
                    for (var j = 0; j < n; j++)
                    {
                        if (Hits[j].collider == null || !Hittable(player, projectile, Hits[j].collider)) continue;
                        if (first < 0 || Hits[j].distance < Hits[first].distance) first = j;
                    }
                    if (first >= 0)
                    {
                        // Measured from the muzzle; this is the distance the crosshair reports.
                        hitDistance = Vector3.Distance(spawn, Hits[first].point);
                        var grappling = projectile.m_spawnOnHit.GetComponent<GrapplingPoint>();
                        var maxLength = grappling != null ? grappling.m_maxLength * _flightFactor * _speedFactor : 0f;
                        // The rope length is checked from the player's position, not from the
                        // muzzle, and a hit beyond it counts as a miss even on a surface that
                        // would hold.
                        if (maxLength > 0f && Vector3.Distance(player.transform.position, Hits[first].point) > maxLength)
                            return false;
                        // Any hit ends the flight, whether or not the hook can hold there.
                        return Catches(projectile, Hits[first].collider);
                    }
                }
                // ttl decreases by one step per loop. Example: 2 s with 20 ms steps gives 100
                // steps before the loop breaks.
                if (ttl > 0f && (ttl -= step) <= 0f) break;
            }
            // No hittable surface was met in time, so the shot misses.
            return false;
        }

        // The muzzle and velocity of a shot: the attack's origin joint, height, range and offset, or, with
        // Better Archery, the left hand (or the hand offset measured at the last shot) with its arrow velocity
        // and aim; then the launch angle, the enchantment and the factor measured at the last shot.
        private static void Launch(Player player, Attack attack, bool measured, out Vector3 spawn, out Vector3 velocity)
        {
            // forward is the horizontal part of the look direction; when looking straight up or
            // down, the body's facing is used instead.
            var lookDir = player.GetLookDir();
            var flat = Vector3.ProjectOnPlane(lookDir, Vector3.up);
            var forward = flat.sqrMagnitude > 0.0001f ? flat.normalized : player.transform.forward;
            // Cross(up, forward) gives the right-hand side: facing +Z, sideways is +X.
            var sideways = Vector3.Cross(Vector3.up, forward);

            Vector3 pos = player.transform.position;
            // The origin joint is searched for by name in the visual; without it, the player's
            // position is used.
            if (!string.IsNullOrEmpty(attack.m_attackOriginJoint) && player.GetVisual() != null)
            {
                var joint = Utils.FindChild(player.GetVisual().transform, attack.m_attackOriginJoint);
                if (joint != null) pos = joint.position;
            }
            // Example: height 1.5, range 0.5 and offset 0.2 put the muzzle 1.5 m up, 0.5 m ahead
            // and 0.2 m to the right.
            spawn = pos + Vector3.up * attack.m_attackHeight + forward * attack.m_attackRange + sideways * attack.m_attackOffset;

            var dir = lookDir;
            var speed = attack.m_projectileVel;
            if (BetterArcheryApplies(player))
            {
                var leftHand = VisEquipment.Invoke(player)?.m_leftHand;
                // The stored offset is rebuilt in the current facing; only predictions use it,
                // while the model built at fire time uses the live hand.
                if (measured && _haveHandOffset)
                    spawn = player.transform.position + sideways * _handOffset.x
                        + Vector3.up * _handOffset.y + forward * _handOffset.z;
                else if (leftHand != null)
                    spawn = leftHand.position;
                // When looking steeply down, any hand position is replaced with a point 0.7 m
                // ahead; Fired skips measuring the hand offset in this case too.
                if (dir.y <= -0.8f)
                    spawn = pos + Vector3.up * attack.m_attackHeight + forward * 0.7f + sideways * attack.m_attackOffset;

                var ammo = player.GetAmmoItem();
                // With an empty quiver and "Hook always fast" off, the attack's own velocity stays
                // in place.
                if (ammo != null || _alwaysFast.Value) speed = _archeryVelocity.Value;
                if (ammo != null && ammo.m_shared.m_attack.m_attackProjectile != null && _archeryAim != null)
                    dir += _archeryAim.Value;
            }

            // The rotation is about the horizontal axis at right angles to the shot; since
            // positive angles about a right-pointing axis pitch down in Unity, a positive launch
            // angle tilts the shot downward.
            if (attack.m_launchAngle != 0f)
                dir = Quaternion.AngleAxis(attack.m_launchAngle, Vector3.Cross(Vector3.up, dir)) * dir;

            speed *= _speedFactor;                 // Epic Loot's enchantment, when there is one
            var weapon = player.GetCurrentWeapon();
            if (measured && weapon != null && _measuredItem == weapon.m_shared.m_name
                && _measuredFactor > 0.2f && _measuredFactor < 5f)
                speed *= _measuredFactor;          // the ratio of real to modelled speed at the last shot

            // When an aim offset was added, dir is not unit length, so the resulting speed is
            // speed times its length.
            velocity = dir * speed;
        }

        // Better Archery's settings, read from its plugin when it is installed; it counts when its arrow
        // improvements are on and a bow is in the left hand
        private static ConfigEntry<bool> _archeryEnabled;
        private static ConfigEntry<float> _archeryVelocity;
        private static ConfigEntry<Vector3> _archeryAim;
        /// <summary>
        /// Makes the settings lookup happen only once.
        /// </summary>
        private static bool _archeryLooked;

        /// <summary>
        /// Returns true only when the archery plugin's arrow improvements are on, its velocity
        /// entry exists and the item in the left hand is a bow.
        /// </summary>
        private static bool BetterArcheryApplies(Player player)
        {
            if (!_archeryLooked)
            {
                _archeryLooked = true;
                // A missing plugin or entry leaves the related field null, and every later call
                // then returns false.
                if (Chainloader.PluginInfos.TryGetValue("ishid4.mods.betterarchery", out var info)
                    && info.Instance != null)
                {
                    info.Instance.Config.TryGetEntry("Arrow Improvements", "Enable Arrow Improvements", out _archeryEnabled);
                    info.Instance.Config.TryGetEntry("Arrow Improvements", "Set Arrow Velocity", out _archeryVelocity);
                    info.Instance.Config.TryGetEntry("Arrow Improvements", "Set Aim Direction", out _archeryAim);
                }
            }
            if (_archeryEnabled == null || _archeryVelocity == null || !_archeryEnabled.Value) return false;
            // LeftItem reads the humanoid's private left-hand item.
            var left = LeftItem.Invoke(player);
            return left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        // Whether the hook would stay where the ray meets: the projectile's own spawn rules, then the
        // grappling point's CanAttach
        private static bool Catches(Projectile projectile, Collider collider)
        {
            // Maps the collider to the object it belongs to; this is null when there is none.
            var hit = Projectile.FindHitObject(collider);
            // Terrain is recognised by a Heightmap component on the collider.
            var ground = collider.GetComponent<Heightmap>() != null;
            if (ground && !projectile.m_spawnOnTerrain) return false;
            if (hit != null && hit.GetComponent<Character>() != null && !projectile.m_spawnOnCharacters) return false;
            if (hit != null && hit.GetComponent<WearNTear>() != null && !projectile.m_spawnOnWearNTear) return false;
            if (projectile.m_groundHitOnly && !ground) return false;
            // With static-only hits, anything moved by a rigidbody or able to take damage does not
            // count.
            if (projectile.m_staticHitOnly
                && (collider.attachedRigidbody != null || (hit != null && hit.GetComponent<IDestructible>() != null)))
                return false;
            // A surface with no object is accepted without CanAttach; m_spawnOnHit is known to be
            // non-null because callers only pass projectiles that passed HookProjectile.
            return hit == null || projectile.m_spawnOnHit.GetComponent<GrapplingPoint>().CanAttach(hit);
        }

        /// <summary>
        /// Decides whether a ray hit counts, or whether the projectile would pass through it: a
        /// collider with no character always counts.
        /// </summary>
        private static bool Hittable(Player player, Projectile projectile, Collider collider)
        {
            var hit = Projectile.FindHitObject(collider)?.GetComponent<Character>();
            if (hit == null) return true;
            // The shooter counts only when the projectile may hit its owner.
            if (hit == player) return projectile.m_hitOwner;
            if (projectile.m_hitFriendly) return true;
            // Other characters count when they are enemies, when they can be aggravated, or when
            // the player has PvP on.
            return BaseAI.IsEnemy(player, hit) || (hit.GetBaseAI() != null && hit.GetBaseAI().IsAggravatable())
                || player.IsPVPEnabled();
        }

        // What the crosshair said when the attack started
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPrefix]
        private static void Clicked(Humanoid __instance)
        {
            // Taken before the projectile exists, because the prediction can change between the
            // click and the projectile's Setup.
            if (__instance != Player.m_localPlayer) return;
            _predictedAtClick = _predicted;
            _predictedDistanceAtClick = _predictedDistance;
            _haveClick = true;
        }

        // A hook shot of the local player: measures the real muzzle and speed against the model, and logs it
        [HarmonyPatch(typeof(Projectile), "Setup")]
        [HarmonyPostfix]
        private static void Fired(Projectile __instance, Character owner, Vector3 velocity)
        {
            // Only the local player's hook projectiles are measured and logged.
            if (owner == null || owner != Player.m_localPlayer || __instance.m_spawnOnHit == null
                || __instance.m_spawnOnHit.GetComponent<GrapplingPoint>() == null)
                return;
            // This cast is valid because owner was just found to equal the local player.
            var player = (Player)owner;
            var item = player.GetCurrentWeapon();
            var attack = item?.m_shared?.m_attack;
            if (attack != null)
            {
                // The offset is measured only with the archery plugin active and when not looking
                // steeply down, matching the two cases in Launch.
                if (BetterArcheryApplies(player) && player.GetLookDir().y > -0.8f)
                {
                    var flat = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
                    var forward = flat.sqrMagnitude > 0.0001f ? flat.normalized : player.transform.forward;
                    var sideways = Vector3.Cross(Vector3.up, forward);
                    var offset = __instance.transform.position - player.transform.position;
                    // Stored as right, up and forward parts so Launch can rebuild it for any later
                    // facing. Example: a muzzle 0.3 m right, 1.4 m up and 0.5 m ahead gives (0.3,
                    // 1.4, 0.5).
                    _handOffset = new Vector3(Vector3.Dot(offset, sideways), offset.y, Vector3.Dot(offset, forward));
                    _haveHandOffset = true;
                }
                // A forced re-read makes the model use the enchantments in place at this moment.
                RefreshFactors(player, true);
                // measured = false leaves out the previous ratio and hand offset, so the new ratio
                // compares with the raw model and does not compound over shots.
                Launch(player, attack, false, out var modelSpawn, out var modelVelocity);
                if (modelVelocity.sqrMagnitude > 0.01f)
                {
                    _measuredItem = item.m_shared.m_name;
                    // Example: a real speed of 60 against a modelled 50 gives 1.2, which later
                    // predictions multiply in while it stays between 0.2 and 5.
                    _measuredFactor = velocity.magnitude / modelVelocity.magnitude;
                }
                if (_logShots.Value)
                    Log.LogInfo(string.Format("[Shot] model at fire time: from {0} (off by {1:0.00} m), ",
                            modelSpawn, Vector3.Distance(modelSpawn, __instance.transform.position))
                        + string.Format("dir off by {0:0.0} deg, speed {1:0.0} vs real {2:0.0}",
                            Vector3.Angle(modelVelocity, velocity), modelVelocity.magnitude, velocity.magnitude));
            }
            // Everything below only serves the shot log.
            if (!_logShots.Value) return;

            Log.LogInfo(string.Format("[Shot] FIRED {0} gravity {1}, ttl {2}: ",
                    Utils.GetPrefabName(__instance.gameObject), __instance.m_gravity, __instance.m_ttl)
                + string.Format("from {0} speed {1:0.0} dir {2}. ",
                    __instance.transform.position, velocity.magnitude, velocity.normalized)
                + string.Format("Crosshair used: from {0} (off by {1:0.00} m) ",
                    _simSpawn, Vector3.Distance(_simSpawn, __instance.transform.position))
                + string.Format("speed {0:0.0} dir {1} (off by {2:0.0} deg), gravity {3}. ",
                    _simVelocity.magnitude, _simVelocity.normalized, Vector3.Angle(_simVelocity, velocity), _simGravity)
                + string.Format("Look dir now {0}, fixed step {1}", owner.GetLookDir(), Time.fixedDeltaTime));

            // The current attack may be null, so each field is read with a null-conditional and
            // printed empty when missing.
            var current = CurrentAttack.Invoke(player);
            Log.LogInfo(string.Format("[Shot] attack in use: height {0}, range {1}, offset {2}, ",
                    current?.m_attackHeight, current?.m_attackRange, current?.m_attackOffset)
                + string.Format("launch angle {0}, origin joint '{1}', vel {2}, accuracy {3}, ",
                    current?.m_launchAngle, current?.m_attackOriginJoint, current?.m_projectileVel, current?.m_projectileAccuracy)
                + string.Format("item attack: height {0}, range {1}, angle {2}. Player at {3}, ",
                    attack?.m_attackHeight, attack?.m_attackRange, attack?.m_launchAngle, player.transform.position)
                + string.Format("forward {0}, up {1}, crouching {2}",
                    player.transform.forward, player.transform.up, player.IsCrouching()));

            // Shots are recorded only with logging on; Caught or Update closes each one.
            Shots.Add(new Shot
            {
                Projectile = __instance,
                Start = __instance.transform.position,
                Time = Time.time,
                Predicted = _predicted,
                PredictedDistance = _predictedDistance,
                AtClick = _predictedAtClick,
                AtClickDistance = _predictedDistanceAtClick,
                HaveClick = _haveClick
            });
            // Clearing this keeps a click from being reported for a later shot that had none.
            _haveClick = false;
        }

        // The middle-click hook shot fires once per press: the hold is let go after it
        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        [HarmonyPrefix]
        private static void OneShotPerClick(Player __instance)
        {
            // As a prefix, this runs on every input pass and acts only while the private secondary
            // hold flag is set.
            if (!_onePerClick.Value || __instance != Player.m_localPlayer || !SecondaryHold.Invoke(__instance)) return;
            var attack = __instance.GetCurrentWeapon()?.m_shared.m_secondaryAttack;
            // Looping attacks and secondary attacks that are not hooks are left alone.
            if (attack == null || attack.m_loopingAttack || HookProjectile(attack) == null) return;
            // Clearing the flag before PlayerAttackInput runs means the held button does not count
            // as held for this pass.
            SecondaryHold.Invoke(__instance) = false;
        }

        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        [HarmonyPrefix]
        private static void HookHitting()
        {
            // Set just before SpawnOnHit runs; GrapplingPoint.Activate is checked against it in
            // PullAtOnce.
            _hookCaught = true;
        }

        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        [HarmonyFinalizer]
        private static void HookHit()
        {
            // A finalizer also runs when SpawnOnHit throws, so the flag is true only while that
            // call is under way.
            _hookCaught = false;
        }

        // A middle-click hook that caught pulls at once
        [HarmonyPatch(typeof(GrapplingPoint), "Activate")]
        [HarmonyPostfix]
        private static void PullAtOnce(GrapplingPoint __instance, Character character)
        {
            // Only secondary hooks that were activated during SpawnOnHit for the local player are
            // pulled.
            if (!_pullAtOnce.Value || !_hookCaught || !__instance.m_secondary || character == null
                || character != Player.m_localPlayer)
                return;
            __instance.Pull();
        }

        // The time of not coming closer starts again whenever the player gets closer
        [HarmonyPatch(typeof(GrapplingPoint), "Update")]
        [HarmonyPrefix]
        private static void KeepPulling(GrapplingPoint __instance)
        {
            // Runs before each GrapplingPoint update and acts only on non-secondary hooks.
            if (!_keepPulling.Value || __instance.m_secondary) return;
            var character = Hooked.Invoke(__instance);
            if (character == null || character != Player.m_localPlayer) return;
            // Resets the not-closer time when the player is at least 1 mm nearer than the stored
            // last distance. Example: last 12.000 m and now 11.995 m resets it; now 11.9995 m does
            // not.
            if (Vector3.Distance(character.transform.position, __instance.transform.position)
                < LastDistance.Invoke(__instance) - 0.001f)
                NotCloserTime.Invoke(__instance) = 0f;
        }

        [HarmonyPatch(typeof(GrapplingPoint), "Activate")]
        [HarmonyPostfix]
        private static void Caught(GrapplingPoint __instance, Character character)
        {
            // The loop walks from the newest shot and pairs this catch with the most recent shot
            // not yet closed, then stops.
            if (!_logShots.Value || character == null || character != Player.m_localPlayer) return;
            for (var i = Shots.Count - 1; i >= 0; i--)
            {
                var shot = Shots[i];
                if (shot.Done) continue;
                shot.Done = true;
                // Distance from the player to the hook; a value above m_maxLength is flagged as
                // too long in the log.
                var rope = Player.m_localPlayer != null
                    ? Vector3.Distance(Player.m_localPlayer.transform.position, __instance.transform.position) : 0f;
                Log.LogInfo(string.Format("[Shot] CAUGHT at {0:0.0} m after {1:0.00} s ",
                        Vector3.Distance(shot.Start, __instance.transform.position), Time.time - shot.Time)
                    + string.Format("(rope {0:0.0} m of max {1:0}{2}). ",
                        rope, __instance.m_maxLength, rope > __instance.m_maxLength ? ": TOO LONG, lets go" : "")
                    + Said(shot));
                return;
            }
        }

        private static string Said(Shot shot)
        {
            // The click part is added only when a click was recorded for the shot.
            return "Crosshair said: "
                + (shot.Predicted ? string.Format("catch at {0:0.0} m", shot.PredictedDistance) : "MISS (red)")
                + (shot.HaveClick
                    ? "; when you clicked: "
                      + (shot.AtClick ? string.Format("catch at {0:0.0} m", shot.AtClickDistance) : "MISS (red)")
                    : "");
        }

        /// <summary>
        /// Removes shots that were caught, and shots whose projectile was destroyed, which Unity's
        /// null check reports; the latter are logged as misses.
        /// </summary>
        private void Update()
        {
            // Walking backwards lets RemoveAt run without skipping the next entry.
            for (var i = Shots.Count - 1; i >= 0; i--)
            {
                var shot = Shots[i];
                if (!shot.Done && shot.Projectile != null) continue;
                if (!shot.Done) Log.LogInfo("[Shot] MISSED (flew its full time). " + Said(shot));
                Shots.RemoveAt(i);
            }
        }

        // The muzzle relative to the player, measured at the last real shot with Better Archery
        private static Vector3 _handOffset;
        /// <summary>
        /// Stays false until a real shot with the archery plugin has been measured; until then
        /// Launch uses the live left hand.
        /// </summary>
        private static bool _haveHandOffset;
        /// <summary>
        /// Private-field accessors used by Launch, HookSpeed, Fired and BetterArcheryApplies.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisEquipment =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        // The weapon the last shot was measured for, and its real speed over the modelled one
        private static string _measuredItem;
        /// <summary>
        /// Starts at 1, with _measuredItem null, so no ratio applies until a hook has fired.
        /// </summary>
        private static float _measuredFactor = 1f;

        /// <summary>
        /// True while the crosshair shows a color this mod set, so that only those colors are ever
        /// reset.
        /// </summary>
        private static bool _colored;

        // What the crosshair last said, and what it said when the attack started
        private static bool _predicted;
        private static float _predictedDistance;
        private static bool _predictedAtClick;
        private static bool _haveClick;
        private static float _predictedDistanceAtClick;

        /// <summary>
        /// Fixed white at half opacity, used to restore the crosshair; it is not read from the
        /// game.
        /// </summary>
        private static readonly Color VanillaCrosshair = new Color(1f, 1f, 1f, 0.5f);

        /// <summary>
        /// The launch WouldCatch last used, compared with the real shot in the log.
        /// </summary>
        private static Vector3 _simSpawn, _simVelocity;

        // Hook shots under way, for the shot log
        private static readonly List<Shot> Shots = new List<Shot>();

        /// <summary>
        /// One logged hook shot: where and when it left, and what the crosshair predicted then and
        /// at the click; Done is set once a catch has been logged.
        /// </summary>
        private sealed class Shot
        {
            public Projectile Projectile;
            public Vector3 Start;
            public float Time;
            public float PredictedDistance;
            public bool Predicted;
            public bool Done;
            public bool AtClick;
            public bool HaveClick;
            public float AtClickDistance;
        }
    }
}
