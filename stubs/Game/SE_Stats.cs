// Stand-in for the game's SE_Stats: a status effect that changes regeneration and falling, and
// repeats its tick effect every m_tickInterval.
using UnityEngine;

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
    public float m_tickInterval;
    public EffectList m_tickEffect = new EffectList();

    private float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || (m_tickTimer += dt) < m_tickInterval) return;
        m_tickTimer = 0f;
        m_tickEffect.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform);
    }

    public override string GetTooltipString()
    {
        string text = m_tooltip;
        if (m_healthRegenMultiplier != 1f) text += $"\n$se_healthregen <color=orange>{(m_healthRegenMultiplier - 1f) * 100f:+0;-0}%</color>";
        if (m_staminaRegenMultiplier != 1f) text += $"\n$se_staminaregen <color=orange>{(m_staminaRegenMultiplier - 1f) * 100f:+0;-0}%</color>";
        if (m_maxMaxFallSpeed > 0f) text += $"\n$se_slowfall <color=orange>{m_maxMaxFallSpeed:0} m/s</color>";
        if (m_fallDamageModifier != 0f) text += $"\n$se_falldamage <color=orange>{m_fallDamageModifier * 100f:+0;-0}%</color>";
        return text;
    }
}
