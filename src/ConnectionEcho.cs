using System.Collections.Generic;
using UnityEngine;

namespace BelriRio
{
    // The connection echo OBBERIO peers exchange on a plain per-connection method: the client
    // sends its clock to the server every EchoSeconds, the server sends it back while Handshake
    // Safety allows. An echo shows the server that the peer runs OBBERIO; an answer tells the
    // client that the server does, and gives the round trip.
    internal static class ConnectionEcho
    {
        private const string EchoRpc = "OBBERIO_Echo";
        private const float EchoSeconds = 1f;

        // Server: the connections that have echoed.
        private static readonly HashSet<ZNetPeer> s_echoed = new HashSet<ZNetPeer>();
        private static float s_nextEcho;

        // Client: the last round trip to the server in ms; -1 until the first answer.
        internal static float RoundTripMs = -1f;

        internal static bool HasObberio(ZNetPeer peer) => peer != null && s_echoed.Contains(peer);

        // Each side registers its own handler under the one name.
        internal static void OnNewConnection(ZNet net, ZNetPeer peer)
        {
            if (net == null || peer == null || peer.m_rpc == null) return;
            if (net.IsServer()) peer.m_rpc.Register<float>(EchoRpc, OnEcho);
            else peer.m_rpc.Register<float>(EchoRpc, OnAnswer);
        }

        internal static void OnDisconnect(ZNetPeer peer)
        {
            if (peer != null) s_echoed.Remove(peer);
        }

        // Client: one echo every EchoSeconds once the server has taken the join.
        internal static void Tick(ZNet net)
        {
            if (net == null || net.IsServer()) return;
            float now = Time.realtimeSinceStartup;
            if (now < s_nextEcho) return;
            ZNetPeer server = net.GetServerPeer();
            if (server == null || !server.IsReady()) return;
            s_nextEcho = now + EchoSeconds;
            server.m_rpc.Invoke(EchoRpc, now);
        }

        // The echo is evidence even when the cap leaves it unanswered.
        private static void OnEcho(ZRpc rpc, float sentAt)
        {
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(rpc) : null;
            if (peer != null) s_echoed.Add(peer);
            if (HandshakeSafety.EchoAllowed(rpc, EchoRpc)) rpc.Invoke(EchoRpc, sentAt);
        }

        private static void OnAnswer(ZRpc rpc, float sentAt)
        {
            ObberioVersionGate.NoteServerEcho();
            RoundTripMs = (Time.realtimeSinceStartup - sentAt) * 1000f;
        }
    }
}
