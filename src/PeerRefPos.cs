using UnityEngine;

namespace BelriRio
{
    // A peer's live reference position: where its character is when the character's object is
    // known here, else the reference position the peer last sent.
    internal static class PeerRefPos
    {
        internal static Vector3 LiveRefPos(ZNetPeer peer)
        {
            ZDO character = ZDOMan.instance != null && !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return character != null ? character.GetPosition() : peer.GetRefPos();
        }
    }
}
