namespace BelriRio
{
    // What the lag-fair parry reads: whether it is on, and the local player's ping.
    internal static class LagFairParryInputs
    {
        // "Lag-Fair Parry"; the prefix applies it to the local player's blocks only.
        internal static bool ParryOn => LagFairParry.ConfigEnabled != null && LagFairParry.ConfigEnabled.Value;

        // The ping to the server in seconds, as the server connection's socket reports it; 0 with
        // no server connection (on the server itself).
        internal static float PingSeconds
        {
            get
            {
                ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null || server.m_socket == null)
                    return 0f;
                server.m_socket.GetConnectionQuality(out _, out _, out int ping, out _, out _);
                return ping / 1000f;
            }
        }
    }
}
