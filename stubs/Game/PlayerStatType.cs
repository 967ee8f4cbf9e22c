// Stand-in for the game's PlayerStatType: the player statistics counted in the profile.
public enum PlayerStatType
{
    Deaths,
    SetGuardianPower,
}
