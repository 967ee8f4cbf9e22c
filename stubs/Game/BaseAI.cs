// Stand-in for the game's BaseAI: a creature's alert state and who its enemies are.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;
    public bool m_eventCreature;

    protected Character m_character;
    protected bool m_alerted;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAggravatable() => m_aggravatable;

    // Tames count as players; characters of different factions are enemies.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == Character.Faction.Players && fb == Character.Faction.Players) return a.IsPVPEnabled() && b.IsPVPEnabled();
        return fa != fb;
    }
}
