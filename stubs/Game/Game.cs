// Stand-in for the game's Game: the running session and the player's profile.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    private PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile.IncrementStat(stat, amount);
}
