using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using SolveRa;

namespace StaffAim
{
    /// <summary>
    /// Shots of the listed weapons go where the crosshair points instead of spreading at random,
    /// and when the shot falls, its pitch is worked out so it lands on that spot.
    /// </summary>
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// Must match the GUID the combined host lists for Staff Aim, which is also its old config
        /// file name.
        /// </summary>
        public const string Guid = "fentetor.valheim.staffaim";
        public const string Name = "Fentetor's Staff Aim";
        public const string Version = "1.0.0";

        // What the crosshair hits: terrain, static solids, pieces, creatures and vehicles.
        const float CrosshairRange = 300f;
        /// <summary>
        /// A target closer than one unit ahead along the view, or behind it, is ignored, and the
        /// shot flies straight along the view instead.
        /// </summary>
        const float MinAhead = 1f;
        static ConfigEntry<string> _weapons;
        static int _mask;

        static int Mask
        {
            get
            {
                // Zero means not yet computed, and the mask is built on first use.
                return _mask != 0 ? _mask : _mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv",
                    "vehicle");
            }
        }

        /// <summary>
        /// This runs inside AddComponent, while the host's starting fields are set, so Config
        /// resolves.
        /// </summary>
        void Awake()
        {
            _weapons = Config.Bind("Aim", "Weapons", "StaffThunderBlood",
                "The weapons whose shots go to the crosshair, as prefab names with commas between them. "
                + "StaffThunderBlood is Lightning Strike. A weapon that fires a spray of shots loses its spray: they all go to one spot.");
            PatchModule(typeof(Plugin));
        }

        /// <summary>
        /// Running last means this direction replaces whatever earlier prefixes set.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void Aim(Projectile __instance, Character owner, ref Vector3 velocity, ItemDrop.ItemData item)
        {
            var view = GameCamera.instance;
            if (owner == null || owner != Player.m_localPlayer || view == null || !Listed(item))
            {
                return;
            }
            // Only the weapon's own projectile, not others set up alongside it.
            GameObject shot = item.m_shared.m_attack.m_attackProjectile;
            // Compared by prefab name, without the clone suffix, so other projectiles set up with
            // the same item keep their flight.
            if (shot == null || shot.name != Utils.GetPrefabName(__instance.gameObject))
            {
                return;
            }
            Transform forward = view.transform;
            Vector3 from = __instance.transform.position;
            Vector3 target;
            // Only the direction changes, and the speed is kept. If nothing is hit within range,
            // the shot goes straight along the view.
            velocity = Crosshair(owner, forward, out target) && Vector3.Dot(target - from, forward.forward) >= MinAhead
                ? Arc(from, target, velocity.magnitude, __instance.m_gravity)
                : forward.forward * velocity.magnitude;
            // Turn the shot to face its new direction.
            __instance.transform.rotation = Quaternion.LookRotation(velocity);
        }

        /// <summary>True for the weapons in the list.</summary>
        static bool Listed(ItemDrop.ItemData item)
        {
            GameObject prefab = item == null ? null : item.m_dropPrefab;
            if (prefab == null)
            {
                return false;
            }
            // Comma-separated names, trimmed and compared ignoring case, so " staffthunderblood "
            // matches.
            foreach (string name in _weapons.Value.Split(','))
            {
                if (string.Equals(name.Trim(), prefab.name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Where the crosshair points: the nearest surface or creature within range, measured from the player so the camera being pulled back does not count.</summary>
        internal static bool Crosshair(Character owner, Transform view, out Vector3 target)
        {
            // The ray starts level with the player, so nothing between the camera and the player is hit.
            float ignore = Mathf.Max(0f, Vector3.Dot(owner.GetCenterPoint() - view.position, view.forward));
            float nearest = float.MaxValue;
            target = Vector3.zero;
            foreach (RaycastHit hit in Physics.RaycastAll(
                view.position + view.forward * ignore, view.forward, CrosshairRange, Mask, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll returns hits in no set order, so the nearest is kept by hand. Hits on
                // the shooter are skipped.
                if (hit.distance >= nearest || Projectile.FindHitObject(hit.collider) == owner.gameObject)
                {
                    continue;
                }
                nearest = hit.distance;
                target = hit.point;
            }
            return nearest < float.MaxValue;
        }

        /// <summary>
        /// The velocity that drops a shot of this speed and gravity on the target, on the lower
        /// of the two arcs; a 45 degree slope when the target is out of reach.
        /// </summary>
        static Vector3 Arc(Vector3 from, Vector3 target, float speed, float gravity)
        {
            Vector3 delta = target - from;
            Vector3 level = new Vector3(delta.x, 0f, delta.z);
            float distance = level.magnitude;
            // Without gravity, or with the target almost straight above or below, the shot aims
            // straight at it.
            if (gravity <= 0f || distance < 0.01f)
            {
                return delta.normalized * speed;
            }
            float speedSquared = speed * speed;
            // The slope is the tangent of the launch angle, (v² − √(v⁴ − g(gx² + 2yv²)))/(gx),
            // taking the lower root. For v=10, g=10, x=5, y=0: √7500≈86.6, slope≈0.268, about 15°.
            // A negative value under the root means out of reach, and slope 1 is 45°.
            float under = speedSquared * speedSquared - gravity * (gravity * distance * distance + 2f * delta.y * speedSquared);
            float slope = under >= 0f ? (speedSquared - Mathf.Sqrt(under)) / (gravity * distance) : 1f;
            // A unit horizontal step plus the slope upward points at the worked-out angle. It is
            // then scaled back to the shot's speed.
            return (level / distance + Vector3.up * slope).normalized * speed;
        }
    }
}
