// Stand-in for the game's ZDOVars: the hashed ZDO keys the game uses.
public static class ZDOVars
{
    public static readonly int s_drops = "drops".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}
