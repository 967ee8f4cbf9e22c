// Stand-in for the game's Projectile: flies from Setup under gravity and drag for m_ttl seconds,
// hits the first collider in its path, damages what it hits, makes its hit effects and leaves
// its m_spawnOnHit where its spawn rules allow.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_doOwnerRaytest;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public bool m_spawnOnTerrain = true;
    public bool m_spawnOnCharacters = true;
    public bool m_spawnOnWearNTear = true;
    public bool m_groundHitOnly;
    public bool m_staticHitOnly;

    private static int s_rayMask;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private float m_hitNoise;
    private bool m_didHit;
    private bool m_haveStartPoint;
    private Vector3 m_startPoint;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        // m_hitNoise is kept but never used in this stub, while the game's Projectile makes a
        // noise of that range when it hits.
        m_hitNoise = hitNoise;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (m_doOwnerRaytest && owner != null)
        {
            m_startPoint = owner.GetCenterPoint();
            m_startPoint.y = transform.position.y;
            m_haveStartPoint = true;
        }
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public Vector3 GetVelocity() => m_vel;

    // The object a collider belongs to: the destructible it is part of, its body, or itself.
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        for (Transform t = collider.transform; t != null; t = t.parent)
            if (t.GetComponent<IDestructible>() != null) return t.gameObject;
        return collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }

    private void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        Vector3 from = m_haveStartPoint ? m_startPoint : transform.position;
        m_haveStartPoint = false;
        m_vel += Vector3.down * (m_gravity * dt);
        if (m_drag > 0f) m_vel -= m_vel.normalized * (m_vel.sqrMagnitude * m_drag * dt);
        Vector3 to = transform.position + m_vel * dt;
        Vector3 delta = to - from;
        if (delta.sqrMagnitude > 0f)
        {
            if (s_rayMask == 0)
                s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            RaycastHit nearest = default;
            bool found = false;
            // m_rayRadius plays no part here, so the path is a thin ray, while the game's
            // Projectile sweeps a sphere of that radius when it is above zero.
            foreach (RaycastHit hit in Physics.RaycastAll(from, delta.normalized, delta.magnitude, s_rayMask))
            {
                if (!IsValidTarget(hit.collider) || (found && hit.distance >= nearest.distance)) continue;
                nearest = hit;
                found = true;
            }
            if (found)
            {
                OnHit(nearest.collider, nearest.point, false, nearest.normal);
                return;
            }
        }
        // The rotation stays as Setup left it, whereas the game's Projectile turns along its
        // velocity as it flies.
        transform.position = to;
        if (m_ttl > 0f && (m_ttl -= dt) <= 0f) Destroy(gameObject);
    }

    private bool IsValidTarget(Collider collider)
    {
        GameObject go = FindHitObject(collider);
        Character character = go != null ? go.GetComponent<Character>() : null;
        if (character == null || m_owner == null) return true;
        if (character == m_owner) return m_hitOwner;
        return m_hitFriendly || BaseAI.IsEnemy(m_owner, character);
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        transform.position = hitPoint;
        GameObject go = FindHitObject(collider);
        IDestructible destructible = go != null ? go.GetComponent<IDestructible>() : null;
        if (destructible != null && m_originalHitData != null)
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            destructible.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null && !water && SpawnRulesAllow(collider, go))
            SpawnOnHit(go, collider, normal);
        Destroy(gameObject);
    }

    private bool SpawnRulesAllow(Collider collider, GameObject go)
    {
        bool ground = collider != null && collider.GetComponent<Heightmap>() != null;
        if (ground && !m_spawnOnTerrain) return false;
        if (go != null && go.GetComponent<Character>() != null && !m_spawnOnCharacters) return false;
        if (go != null && go.GetComponent<WearNTear>() != null && !m_spawnOnWearNTear) return false;
        if (m_groundHitOnly && !ground) return false;
        return !m_staticHitOnly || ((collider == null || collider.attachedRigidbody == null) && (go == null || go.GetComponent<IDestructible>() == null));
    }

    // m_spawnOnHit is made where the projectile struck; a grappling point takes hold there (when
    // it can attach to what was hit) and the owner hangs on it.
    private void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        GrapplingPoint grapple = m_spawnOnHit.GetComponent<GrapplingPoint>();
        if (grapple != null && go != null && !grapple.CanAttach(go)) return;
        GameObject spawned = Instantiate(m_spawnOnHit, transform.position, Quaternion.LookRotation(normal.sqrMagnitude > 0f ? normal : Vector3.up));
        GrapplingPoint point = spawned.GetComponent<GrapplingPoint>();
        if (point != null) point.Activate(m_owner);
    }
}
