// Stand-in for the game's PlayerProfile: the character's name and statistics.
using System.Collections.Generic;

public class PlayerProfile
{
    public string m_playerName;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public PlayerProfile(string playerName = "Stranger") => m_playerName = playerName;

    public void IncrementStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float now);
        m_playerStats[stat] = now + amount;
    }

    public float GetStat(PlayerStatType stat) => m_playerStats.TryGetValue(stat, out float value) ? value : 0f;
}
