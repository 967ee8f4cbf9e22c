using System;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace StaffAim
{
    public class Plugin : FentetorModule
    {
        public const string Guid = "fentetor.valheim.staffaim";
        public const string Name = "Fentetor's Staff Aim";
        public const string Version = "1.0.0";

        /// <summary>How far the crosshair reaches.</summary>
        const float CrosshairRange = 300f;

        /// <summary>How far ahead of the shot, along the view, the crosshair
        /// point must lie for the shot to be arced onto it; nearer, the shot
        /// flies straight along the view.</summary>
        const float MinAhead = 1f;

        static ConfigEntry<string> _weapons;

        /// <summary>
        /// Zero means not built yet. It is filled on first use.
        /// </summary>
        static int _mask;
        static int Mask
        {
            get
            {
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid",
                        "Default_small", "piece", "piece_nonsolid", "terrain",
                        "character", "character_net", "character_ghost",
                        "hitbox", "character_noenv", "vehicle");
                return _mask;
            }
        }

        void Awake()
        {
            // Names are trimmed and matched without regard to case, against the drop prefab's
            // name.
            _weapons = Config.Bind("Aim", "Weapons", "StaffThunderBlood",
                "The weapons whose shots go to the crosshair, as prefab names " +
                "with commas between them. StaffThunderBlood is Lightning " +
                "Strike. A weapon that fires a spray of shots loses its spray: " +
                "they all go to one spot.");
            PatchModule(typeof(Plugin));
        }

        /// <summary>
        /// Here the crosshair does the aiming: the shot keeps its speed and
        /// is launched on the arc that reaches the crosshair, or straight
        /// along the view when there is nothing to aim at.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void Aim(Projectile __instance, Character owner,
            ref Vector3 velocity, ItemDrop.ItemData item)
        {
            // Priority.Last runs this after other Setup prefixes, so this velocity is the one
            // used.
            GameCamera camera = GameCamera.instance;
            if (owner == null || owner != Player.m_localPlayer
                || camera == null || !Listed(item))
                return;
            // Only the primary attack's shot is aimed.
            GameObject shot = item.m_shared.m_attack.m_attackProjectile;
            // A secondary attack fires a different prefab and keeps its own aim.
            if (shot == null || shot.name != Utils.GetPrefabName(__instance.gameObject))
                return;
            Transform view = camera.transform;
            Vector3 from = __instance.transform.position;

            // The crosshair point must be at least 1 m ahead of the muzzle along the view.
            // Otherwise the shot flies straight. Either way only the direction changes and the
            // speed is kept.
            if (Crosshair(owner, view, out Vector3 target)
                && Vector3.Dot(target - from, view.forward) >= MinAhead)
                velocity = Arc(from, target, velocity.magnitude, __instance.m_gravity);
            else
                velocity = view.forward * velocity.magnitude;
            // The model points along the way it is travelling.
            __instance.transform.rotation = Quaternion.LookRotation(velocity);
        }

        /// <summary>Whether the weapon being fired is one of the listed
        /// ones, by the prefab name of its drop.</summary>
        static bool Listed(ItemDrop.ItemData item)
        {
            GameObject prefab = item?.m_dropPrefab;
            if (prefab == null) return false;
            foreach (string name in _weapons.Value.Split(','))
                if (string.Equals(name.Trim(), prefab.name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// The point under the crosshair. The ray starts level with the
        /// owner's centre along the view, so nothing between the camera and
        /// the owner counts; the nearest hit wins and the owner is ignored.
        ///
        /// Returns false when nothing is under the crosshair within range.
        /// </summary>
        internal static bool Crosshair(Character owner, Transform view, out Vector3 target)
        {
            // The distance along the view from the camera to the owner's centre, never negative.
            // The ray starts there, so objects between a third-person camera and the player are
            // ignored.
            float beyond = Mathf.Max(0f,
                Vector3.Dot(owner.GetCenterPoint() - view.position, view.forward));
            float nearest = float.MaxValue;
            target = Vector3.zero;
            foreach (RaycastHit hit in Physics.RaycastAll(
                view.position + view.forward * beyond,
                view.forward, CrosshairRange, Mask, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll returns hits in no set order, so the nearest one is picked here.
                if (hit.distance >= nearest)
                    continue;
                // Maps a hit collider to its owning object, so the owner's own colliders are
                // skipped.
                if (Projectile.FindHitObject(hit.collider) == owner.gameObject)
                    continue;
                nearest = hit.distance;
                target = hit.point;
            }
            return nearest < float.MaxValue;
        }

        /// <summary>
        /// The launch velocity that carries a shot from one point to another
        /// at the given speed, under a constant downward pull, on the lower
        /// of the two arcs that reach. Where no arc reaches, the shot is
        /// launched at 45 degrees; with no pull, or the target straight above
        /// or below, it flies straight at it.
        /// </summary>
        static Vector3 Arc(Vector3 from, Vector3 target, float speed, float gravity)
        {
            Vector3 delta = target - from;
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            float across = flat.magnitude;
            // Under 1 cm across there is no horizontal direction to arc along.
            if (gravity <= 0f || across < .01f)
                return delta.normalized * speed;
            float v2 = speed * speed;
            // Discriminant of the launch-angle equation. With speed 20, gravity 10, 20 m across
            // and level ground: 160000 - 40000 = 120000.
            float disc = v2 * v2 - gravity * (gravity * across * across
                + 2f * delta.y * v2);
            // The minus root gives the lower arc. For the numbers above: (400 - 346.4) / 200 =
            // 0.268, about 15 degrees. A negative discriminant means out of reach, and tan 1 (45
            // degrees) goes farthest.
            float tan = disc >= 0f ? (v2 - Mathf.Sqrt(disc)) / (gravity * across) : 1f;
            // A unit horizontal direction plus the slope straight up gives the launch direction,
            // which is then scaled to the speed.
            return (flat / across + Vector3.up * tan).normalized * speed;
        }
    }
}
