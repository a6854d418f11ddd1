namespace BelriRio
{
    // This program sends no deltas: there is no per-peer delta state to drop.
    internal static class ZDODeltaPatches
    {
        internal static void RemovePeer_Postfix(ZNetPeer peer) { }
    }
}
