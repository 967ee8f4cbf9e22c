// Stand-in for what the game's burning and poison effects share: damage dealt in ticks every
// m_damageInterval until it is used up, each tick with its tick effect on the character.
using UnityEngine;

public abstract class DamageTicks : StatusEffect
{
    public float m_damageInterval = 1f;
    public float m_damagePerTick = 1f;
    public EffectList m_tickEffect = new EffectList();

    private float m_damageLeft;
    private float m_timer;

    protected abstract void SetDamage(HitData hit, float damage);

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_damageLeft <= 0f) m_damageLeft = m_damagePerTick * Mathf.Max(1f, m_ttl / m_damageInterval);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if ((m_timer += dt) < m_damageInterval || m_damageLeft <= 0f) return;
        m_timer = 0f;
        float damage = Mathf.Min(m_damagePerTick, m_damageLeft);
        m_damageLeft -= damage;
        var hit = new HitData { m_point = m_character.GetCenterPoint() };
        SetDamage(hit, damage);
        m_character.Damage(hit);
        m_tickEffect.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform);
    }

    public override bool IsDone() => base.IsDone() || (m_ttl <= 0f && m_damageLeft <= 0f);
}
