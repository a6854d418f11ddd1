namespace BelriRio
{
    // This program compresses nothing: the counters stay 0 and there is nothing to switch on (issue 8).
    internal static class CompressionGroup
    {
        internal const long SessionEncodeTicks = 0, SessionDecodeTicks = 0;

        internal static void OnPeerVersionMatched(ZNetPeer peer) { }
    }
}
