namespace BelriRio
{
    // This program has no link controller: no peer has a known send-queue limit of its own.
    internal static class LinkController
    {
        internal static bool TryRoomLimit(ZNetPeer peer, out int room)
        {
            room = 0;
            return false;
        }
    }
}
