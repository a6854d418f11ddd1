/*
 * Hands ownership of a ZDO to the connected peer whose character's player ID is stored under
 * "valcast_possessed", and clears that key when no peer matches. Handle resolves the ID through
 * PeerOf, which scans the peers' character ZDOs, while IsPossessed only tests the key for nonzero.
 */
using UnityEngine;

namespace BelriRio
{
    internal static class ValcastPossession
    {
        internal static readonly int s_possessed = StringExtensionMethods.GetStableHashCode("valcast_possessed");

        internal static bool Handle(ZDO zdo)
        {
            long possessor = zdo.GetLong(s_possessed, 0);
            if (possessor == 0)
                return false;

            long peer = PeerOf(possessor);
            if (peer != 0)
            {
                // Ownership is set only when it differs, so a ZDO the peer already owns is left
                // untouched.
                if (zdo.GetOwner() != peer)
                    zdo.SetOwner(peer);
                return true;
            }

            // Clearing the key makes later calls return false at the zero check without scanning
            // the peers again.
            zdo.Set(s_possessed, 0L);
            LoggerOptions.LogDebug(
                $"[Ownership] {zdo.m_uid}: possessor {possessor} is not connected; 'valcast_possessed' cleared");
            return false;
        }

        internal static bool IsPossessed(ZDO zdo)
        {
            return zdo != null && zdo.GetLong(s_possessed, 0) != 0;
        }

        private static long PeerOf(long playerId)
        {
            if (ZNet.instance == null || ZDOMan.instance == null)
                return 0;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_characterID.IsNone())
                    continue;

                // The first matching peer wins, and peers with no character ZDO are skipped.
                ZDO characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (characterZdo != null &&
                    characterZdo.GetLong(ZDOVars.s_playerID, 0) == playerId)
                    return peer.m_uid;
            }

            return 0;
        }
    }
}
