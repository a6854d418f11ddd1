namespace BelriRio
{
    // This program compresses nothing: the counters stay 0 and there is no per-peer state to switch on.
    internal static class CompressionGroup
    {
        internal const long SessionEncodeTicks = 0, SessionDecodeTicks = 0;

        internal static void OnPeerVersionMatched(ZNetPeer peer) { }
    }
}
