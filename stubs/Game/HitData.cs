// Stand-in for the game's HitData: one hit's damage, place, direction and attacker.
using System;
using UnityEngine;

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    private Character m_attackerCharacter;

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    // The attacker by its network id, or the character given when this side made the hit.
    public Character GetAttacker()
    {
        if (!m_attacker.IsNone() && ZNetScene.instance != null)
        {
            GameObject go = ZNetScene.instance.FindInstance(m_attacker);
            if (go != null) return go.GetComponent<Character>();
        }
        return m_attackerCharacter;
    }
}
