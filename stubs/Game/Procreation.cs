// Stand-in for the game's Procreation: a tame's breeding rules and readiness.
using System;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public GameObject m_noPartnerOffspring;

    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tameable;

    /// <summary>
    /// Unlike the game's Procreation, this stub starts no repeating breeding check, so no tame here
    /// becomes pregnant or gives offspring on its own.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;

    // Ready: tamed, not pregnant and fed.
    public bool ReadyForProcreation() =>
        m_character != null && m_character.IsTamed() && !IsPregnant() && (m_tameable == null || !m_tameable.IsHungry());
}
