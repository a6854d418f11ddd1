/*
 * Gives admin commands a way to show a reply locally and send it to a peer. On the server, it
 * rewrites the sender id of each incoming routed RPC to the id of the connection the RPC actually
 * arrived on. The guard first checks the header fields by hand and puts the package position back
 * as it found it. It then deserializes a full copy, swaps the sender, and reserializes into the
 * same package before the game's handler reads it. A per-peer timer limits the correction log to
 * one line per peer every ten seconds.
 */
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // Prints admin command answers into the local game console, or into the
    // log when there is no console, and sends them to a peer as a routed RPC.
    internal static class AdminConsoleEcho
    {
        public static void Print(string message)
        {
            if (Console.instance != null)
                Console.instance.AddString(message);
            else
                LoggerOptions.LogMessage(message);
        }
        /// <summary>
        /// Any exception from the invoke is swallowed, and nothing is sent while ZRoutedRpc is not
        /// yet created, so the caller never sees a failure.
        /// </summary>
        public static void Send(string rpcName, long target, string message)
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(target, rpcName, new object[] { message });
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    internal static class RoutedSenderGuard
    {
        // On the server, a routed RPC's sender id is replaced with the id of
        // the peer it actually came from. The marker in the AppDomain lets only
        // one loaded copy of this guard do it.
        private const string MarkerKey = "Fires.RoutedSenderGuard";
        private const string MyId = "com.Fire.BelriRio";
        private const float LogIntervalSeconds = 10f;

        /// <summary>
        /// The first copy to call this claims the marker, and every later call from that copy
        /// returns true. A copy with a different id sees a non-matching string and stays out. A
        /// non-string value in the slot makes this false for every copy.
        /// </summary>
        private static bool IsMine()
        {
            object owner = System.AppDomain.CurrentDomain.GetData(MarkerKey);
            if (owner == null)
            {
                System.AppDomain.CurrentDomain.SetData(MarkerKey, MyId);
                return true;
            }
            return owner is string owned && owned == MyId;
        }

        [HarmonyPrefix]
        private static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            // Returning true lets the game's handler run unchanged; this covers clients, a missing
            // package and a guard owned by another copy.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || !IsMine())
                return true;
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            // Returning false skips the original handler, so routed RPCs from a connection with no
            // known peer are dropped.
            if (peer == null)
                return false;

            int pos = pkg.GetPos();
            long sender;
            try
            {
                // RoutedRPCData serialize order: targetPeer, senderPeer,
                // msgID, zdo, methodHash, params.
                pkg.SetPos(0);
                pkg.ReadLong();            // targetPeer
                sender = pkg.ReadLong();   // senderPeer
                pkg.ReadLong();            // msgID
                pkg.ReadZDOID();           // zdo
                pkg.ReadInt();             // methodHash
                int paramSize = pkg.ReadInt();
                // A negative parameter length, or one longer than the bytes left, marks a
                // malformed package, which is dropped instead of reaching the game's deserializer.
                if (paramSize < 0 || paramSize > pkg.Size() - pkg.GetPos())
                    return false;
                if (sender == peer.m_uid)
                    return true;           // nothing to correct
            }
            catch
            {
                return false;
            }
            finally
            {
                // Restores the read position on every exit, including the early returns, so the
                // original handler starts where it would have.
                pkg.SetPos(pos);
            }

            var routed = new ZRoutedRpc.RoutedRPCData();
            try
            {
                // Deserializes from a fresh package over the same bytes, so the original package's
                // position is not moved; any failure drops the RPC.
                routed.Deserialize(new ZPackage(pkg.GetArray()));
            }
            catch
            {
                return false;
            }
            finally
            {
                pkg.SetPos(pos);
            }
            if (routed.m_senderPeerID == peer.m_uid)
                return true;

            long claimed = routed.m_senderPeerID;
            routed.m_senderPeerID = peer.m_uid;
            // The corrected data replaces the package contents, and the position is reset to 0 so
            // the handler reads the rewritten bytes from the start.
            pkg.Clear();
            routed.Serialize(pkg);
            pkg.SetPos(0);
            LogOnce(peer, claimed, routed.m_methodHash);
            return true;
        }

        private static readonly System.Collections.Generic.Dictionary<long, float> s_nextLog =
            new System.Collections.Generic.Dictionary<long, float>();

        /// <summary>
        /// Rate limit per peer: a correction at 100 s logs and sets the next allowed time to 110 s,
        /// one at 105 s is silent, and one at 111 s logs again.
        /// </summary>
        private static void LogOnce(ZNetPeer peer, long claimed, int methodHash)
        {
            float now = Time.realtimeSinceStartup;
            if (s_nextLog.TryGetValue(peer.m_uid, out float next) && now < next)
                return;
            s_nextLog[peer.m_uid] = now + LogIntervalSeconds;
            LoggerOptions.LogDebug($"[RpcGuard] corrected sender {claimed} -> {peer.m_uid} for method {methodHash} from {peer.m_playerName}");
        }

        /// <summary>
        /// True only when the sender id equals the server's peer id; false while ZRoutedRpc is not
        /// created.
        /// </summary>
        internal static bool FromServer(long sender)
        {
            return ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        }
    }
}
