// Stand-in for the game's ZDOVars: only what src/ calls. Hashes of well-known ZDO keys.
public static class ZDOVars
{
    public static int s_velHash = "vel".GetStableHashCode();
    public static int s_tamed = "tamed".GetStableHashCode();
    public static int s_playerID = "playerID".GetStableHashCode();
    public static int s_user = "user".GetStableHashCode();
    public static int s_inUse = "inUse".GetStableHashCode();
}
