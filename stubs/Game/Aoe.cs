// Stand-in for the game's Aoe: an area hit (blast, sweep) that on its first update damages every
// character within m_radius and makes its hit effects on each.
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    public EffectList m_hitEffects = new EffectList();
    public float m_ttl = 4f;

    private Character m_owner;
    private bool m_done;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null && hitData.GetTotalDamage() > 0f) m_damage = hitData.m_damage;
    }

    private void Update()
    {
        if (!m_done)
        {
            m_done = true;
            // Only listed characters are tested here, by distance to their centre. The game's Aoe
            // finds its targets, characters or other destructibles, through physics overlaps.
            foreach (Character character in Character.GetAllCharacters().ToArray())
            {
                if (character == null || character == m_owner || character.IsDead()) continue;
                if (Vector3.Distance(character.GetCenterPoint(), transform.position) > m_radius) continue;
                Collider collider = character.GetComponentInChildren<Collider>();
                if (collider != null) OnHit(collider, character.GetCenterPoint());
            }
        }
        if ((m_ttl -= Time.deltaTime) <= 0f) Destroy(gameObject);
    }

    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject go = Projectile.FindHitObject(collider);
        IDestructible destructible = go != null ? go.GetComponent<IDestructible>() : null;
        if (destructible == null) return false;
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized };
        hit.SetAttacker(m_owner);
        destructible.Damage(hit);
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        return true;
    }
}
