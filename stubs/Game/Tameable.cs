// Stand-in for the game's Tameable: a tameable creature's hover text, hunger and taming.
using System;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;

    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public void Tame()
    {
        if (m_character != null && !m_character.IsTamed()) m_character.SetTamed(true);
    }

    // Hungry once m_fedDuration has passed since the last feeding.
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        DateTime fed = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    public string GetHoverText()
    {
        if (m_character == null || m_nview == null || !m_nview.IsValid()) return "";
        string text = m_character.GetHoverName();
        text += m_character.IsTamed()
            ? " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )\n[<color=yellow><b>E</b></color>] $hud_pet"
            : " ( $hud_wild )";
        return Localization.instance.Localize(text);
    }
}
