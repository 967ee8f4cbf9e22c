// Stand-in for the Unity engine: physics queries (Physics, LayerMask, RaycastHit) against box-shaped
// colliders (Collider is a box: center and size in its transform's space), and Rigidbody as plain
// body state: nothing moves on its own.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The fixed layer table: the names the plugin and the stand-ins use, at Unity's and the game's indices.
        static readonly string[] s_names =
        {
            "Default", "", "", "", "", "", "", "",
            "", "character", "piece", "terrain", "", "", "", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "", "Default_small", "", "", "",
            "", "", "character_net", "character_noenv", "vehicle",
        };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            var mask = 0;
            foreach (var n in layerNames) { var l = NameToLayer(n); if (l != -1) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        /// <summary>
        /// This is fixed at true in this stub, unlike Unity, where the project settings or code can
        /// change it.
        /// </summary>
        public static bool queriesHitTriggers { get; } = true;

        const float Inf = float.PositiveInfinity;
        const QueryTriggerInteraction Global = QueryTriggerInteraction.UseGlobal;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        {
            hitInfo = default;
            var found = false;
            foreach (var h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || h.distance < hitInfo.distance) { hitInfo = h; found = true; }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Inf, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        {
            var n = 0;
            foreach (var h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                results[n++] = h;
            }
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = Global)
        {
            var d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            var triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in FrameLoop.AllColliders.ToArray())
                if (!c.m_destroyed && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    yield return c;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1E-12f) return hits;
            var ray = new Ray(origin, direction);
            foreach (var c in Candidates(layerMask, q))
                if (c.Raycast(ray, out var h, maxDistance)) hits.Add(h);
            return hits;
        }
    }

    public class Collider : Component
    {
        [SerializeField] internal bool m_enabled = true;
        /// <summary>
        /// This can only be read in this stub, unlike Unity, where a collider can be disabled by
        /// setting it.
        /// </summary>
        public bool enabled => m_enabled;
        /// <summary>
        /// This is always false and cannot be set in this stub, unlike Unity, where a collider can
        /// be made a trigger, so every collider here is treated as solid.
        /// </summary>
        public bool isTrigger { get; }
        public Rigidbody attachedRigidbody => m_go?.GetComponentInParent<Rigidbody>(true);
        // The box, in the collider's own transform's space.
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        void LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; }

        // Slab test in the box's own space; a ray that starts inside the box doesn't hit it.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            LocalBox(out var c, out var s);
            var t = transform;
            var o = t.InverseTransformPoint(ray.origin) - c;
            var d = t.InverseTransformVector(ray.direction);
            var h = s * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            var axis = -1; var sign = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1E-12f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                var sgn = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sgn = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sgn; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > maxDistance) return false;
            var n = Vector3.zero; n[axis] = sign;
            hitInfo.m_Collider = this;
            hitInfo.distance = tmin;
            hitInfo.point = ray.origin + ray.direction * tmin;
            var wn = t.rotation * new Vector3(n.x / NonZero(t.lossyScale.x), n.y / NonZero(t.lossyScale.y), n.z / NonZero(t.lossyScale.z));
            hitInfo.normal = wn.normalized;
            return true;
        }
        static float NonZero(float f) => f == 0f ? 1f : f;
    }

    public class BoxCollider : Collider { }


    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get; set; }
    }
}
