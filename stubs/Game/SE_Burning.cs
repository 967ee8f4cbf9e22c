// Stand-in for the game's SE_Burning: fire damage dealt in ticks every m_damageInterval until
// it is used up, each tick with its tick effect on the burning character.
using UnityEngine;

public class SE_Burning : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_fireDamagePerTick = 1f;
    public EffectList m_tickEffect = new EffectList();

    private float m_damageLeft;
    private float m_timer;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_damageLeft <= 0f) m_damageLeft = m_fireDamagePerTick * Mathf.Max(1f, m_ttl / m_damageInterval);
    }

    public void AddFireDamage(float damage) => m_damageLeft += damage;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if ((m_timer += dt) < m_damageInterval || m_damageLeft <= 0f) return;
        m_timer = 0f;
        float damage = Mathf.Min(m_fireDamagePerTick, m_damageLeft);
        m_damageLeft -= damage;
        var hit = new HitData { m_point = m_character.GetCenterPoint() };
        hit.m_damage.m_fire = damage;
        m_character.Damage(hit);
        m_tickEffect.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform);
    }

    public override bool IsDone() => base.IsDone() || (m_ttl <= 0f && m_damageLeft <= 0f);
}
