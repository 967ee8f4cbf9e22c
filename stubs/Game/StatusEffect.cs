// Stand-in for the game's StatusEffect: a timed (m_ttl > 0) or endless effect on a character,
// with its start and stop messages, start effects, tooltip and cooldown.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public float m_ttl;
    public float m_cooldown;
    public EffectList m_startEffects = new EffectList();

    protected Character m_character;
    protected float m_time;
    private GameObject[] m_startEffectInstances;

    public int NameHash() => name.GetStableHashCode();

    public virtual StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) m_character.Message(m_startMessageType, m_startMessage);
        m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
            foreach (GameObject go in m_startEffectInstances)
                if (go != null) Destroy(go);
        m_startEffectInstances = null;
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null) m_character.Message(m_stopMessageType, m_stopMessage);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;

    public virtual void OnDamaged(HitData hit, Character attacker) { }

    public virtual string GetTooltipString() => m_tooltip;
}
