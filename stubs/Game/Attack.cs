// Stand-in for the game's Attack: one weapon attack. A melee swing hits the characters in reach;
// a projectile attack fires its projectiles from the attack origin along the look direction.
using System;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, Area, None }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public bool m_loopingAttack;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public string m_attackOriginJoint = "";
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy;
    public int m_projectiles = 1;
    public float m_launchAngle;
    public float m_attackHitNoise;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private bool m_done;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool IsDone() => m_done;

    /// <summary>
    /// Only the reload and the ammo type are checked here. Unlike the game's Start, no stamina is
    /// checked or spent, no animation plays and no ammo is used up.
    /// </summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_requiresReload && !character.IsWeaponLoaded()) return false;
        m_ammoItem = null;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = character.GetAmmoItem();
            if (m_ammoItem == null || m_ammoItem.m_shared.m_ammoType != weapon.m_shared.m_ammoType) return false;
        }
        return true;
    }

    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
        else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
        if (m_requiresReload) m_character.ResetLoadedWeapon();
        m_done = true;
    }

    // Non-player attackers deal more per star: 50 % per level above 1.
    private float GetLevelDamageFactor() =>
        m_character.IsPlayer() ? 1f : 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;

    private HitData MakeHit()
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType };
        hit.m_damage.Modify(GetLevelDamageFactor());
        hit.SetAttacker(m_character);
        return hit;
    }

    // Every other live character within range and the swing's angle takes the hit; a weapon for
    // tames only hits tames.
    public void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up * m_attackHeight;
        Vector3 forward = Vector3.ProjectOnPlane(m_character.GetLookDir(), Vector3.up);
        if (forward.sqrMagnitude < 0.0001f) forward = t.forward;
        // Targets come from the character list, picked by distance and angle. The game's melee
        // swing finds its targets with physics casts and can also strike objects that are not
        // characters.
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (target == null || target == m_character || target.IsDead()) continue;
            if (m_weapon.m_shared.m_tamedOnly && !target.IsTamed()) continue;
            Vector3 point = target.GetCenterPoint();
            Vector3 to = point - origin;
            if (to.magnitude > m_attackRange + 0.5f) continue;
            Vector3 flat = Vector3.ProjectOnPlane(to, Vector3.up);
            if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > m_attackAngle / 2f) continue;
            HitData hit = MakeHit();
            hit.m_point = point;
            hit.m_dir = to.normalized;
            target.Damage(hit);
            // The attacker's id: only its own gamepad rumbles with the hit.
            m_weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, m_character.GetZDOID());
            m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, m_character.GetZDOID());
        }
    }

    public Vector3 GetProjectileSpawnPoint(out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        aimDir = m_character.GetLookDir();
        Vector3 flat = Vector3.ProjectOnPlane(aimDir, Vector3.up);
        Vector3 forward = flat.sqrMagnitude > 0.0001f ? flat.normalized : t.forward;
        Vector3 pos = t.position;
        if (!string.IsNullOrEmpty(m_attackOriginJoint) && m_character.GetVisual() != null)
        {
            Transform joint = Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint);
            if (joint != null) pos = joint.position;
        }
        return pos + Vector3.up * m_attackHeight + forward * m_attackRange + Vector3.Cross(Vector3.up, forward) * m_attackOffset;
    }

    // Each projectile leaves the attack origin along the look direction, tilted by the launch
    // angle and spread by the accuracy; the ammo's own projectile is used when it has one.
    private void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem?.m_shared.m_attack.m_attackProjectile != null ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null) return;
        for (int i = 0; i < m_projectiles; i++)
        {
            Vector3 spawn = GetProjectileSpawnPoint(out Vector3 dir);
            if (m_launchAngle != 0f) dir = Quaternion.AngleAxis(m_launchAngle, Vector3.Cross(Vector3.up, dir)) * dir;
            if (m_projectileAccuracy > 0f)
                dir = Quaternion.Euler(UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy),
                    UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy), 0f) * dir;
            Vector3 velocity = dir.normalized * m_projectileVel;
            GameObject go = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.LookRotation(velocity));
            HitData hit = MakeHit();
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile != null) projectile.Setup(m_character, velocity, m_attackHitNoise, hit, m_weapon, m_ammoItem);
            else go.GetComponent<Aoe>()?.Setup(m_character, velocity, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
    }
}
