using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // Dedicated server only.
    //
    // Every client sends zone data on a steady rhythm of roughly 150 ms. A peer whose own rhythm is
    // steady but which repeatedly goes quiet for a pause well above it is a client whose game is
    // struggling. This counts those pauses per peer and flags a peer that pauses often, so that
    // idle creatures are not handed to it. A flag is lifted after a long stretch without pauses.
    [HarmonyPatch]
    internal static class PeerStalls
    {
        internal static ConfigEntry<bool> ConfigEnabled;

        private const float MinGap = 0.3f;        // twice the normal send cadence
        private const float MaxGap = 5f;          // a login or a reconnect, not a stall
        private const float SteadyGap = 0.15f;    // a peer counts as steady below this median gap
        private const float WindowS = 60f;
        private const float ClearS = 300f;        // time without a pause before a flag is lifted
        private const float JoinGraceS = 60f;     // a loading client stops sending while it loads
        // A pause seen while the server itself runs slow frames is not blamed on the client.
        private const float ServerSlowS = 0.25f;
        private const int StallsToFlag = 6;
        private const int Ring = 64;              // pause times kept per peer
        private const int Recent = 8;             // gaps used as the peer's steady rhythm

        private static readonly Dictionary<long, State> s_peers = new Dictionary<long, State>();
        // Mapping the RPC to a peer once avoids walking the peer list per message.
        private static readonly Dictionary<ZRpc, long> s_rpcUid = new Dictionary<ZRpc, long>();
        /// <summary>
        /// Scratch buffer for Median, sized to Recent and shared by all peers. Median copies into
        /// it on each call.
        /// </summary>
        private static readonly float[] s_sort = new float[Recent];
        private static readonly List<long> s_gone = new List<long>();
        private static float s_nextPrune;
        private static int s_stalls;

        private sealed class State
        {
            public readonly float[] Stalls = new float[Ring];
            public readonly float[] Gaps = new float[Recent];
            public int StallHead, StallCount;
            public int GapHead, GapCount;
            public float Last = -1f;
            public float LastStall = -1f;
            public float FirstSeen;
            public bool Flagged;
            public string Name;
        }

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("10 - Server Authority", "Judge Peers By Update Gaps", false,
                "Dedicated server: a player whose game keeps pausing (low frame rate, stalls) is spotted from gaps in what it sends, not only from ping, and is not given extra creatures to run (with Balance Creature Ownership on). Off until the A/B.");
        }

        private static bool Active
        {
            get { return ConfigEnabled != null && ConfigEnabled.Value && ZNet.instance != null && ZNet.instance.IsDedicated(); }
        }

        internal static bool IsStalling(long uid)
        {
            State st;
            return Active && s_peers.TryGetValue(uid, out st) && st.Flagged;
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPostfix]
        private static void OnData(ZRpc rpc)
        {
            if (rpc == null || !Active) return;
            float now = Time.realtimeSinceStartup;
            long uid;
            if (!s_rpcUid.TryGetValue(rpc, out uid))
            {
                ZNetPeer byRpc = ZNet.instance.GetPeer(rpc);
                if (byRpc == null) return;
                uid = byRpc.m_uid;
                s_rpcUid[rpc] = uid;
            }
            State st;
            if (!s_peers.TryGetValue(uid, out st))
            {
                st = new State { FirstSeen = now, Name = ZNet.instance.GetPeer(uid)?.m_playerName ?? uid.ToString() };
                s_peers[uid] = st;
            }
            // The first message from a newly tracked peer yields no gap.
            float gap = st.Last < 0 ? 0f : now - st.Last;
            st.Last = now;
            if (gap <= 0f) return; // first message, or another in the same instant

            // A pause only counts against a peer whose own recent rhythm is steady.
            bool steady = st.GapCount >= Recent && Median(st) < SteadyGap;
            // A peer sends every 0.1 s, then goes quiet for 0.8 s more than 60 s after it was
            // first seen, while the server frame took under 0.25 s: that is one pause. Six such
            // pauses within 60 s flag it.
            if (gap >= MinGap && gap <= MaxGap && steady && now - st.FirstSeen > JoinGraceS
                && Time.unscaledDeltaTime < ServerSlowS)
            {
                st.Stalls[st.StallHead] = now;
                st.StallHead = (st.StallHead + 1) % Ring;
                if (st.StallCount < Ring) st.StallCount++;
                st.LastStall = now;
                s_stalls++;
                // CountSince looks back 60 s over the last 64 pauses kept. A peer already flagged
                // is not flagged or logged again.
                if (!st.Flagged && CountSince(st, now - WindowS) >= StallsToFlag && AnotherHealthy(uid))
                {
                    st.Flagged = true;
                    LoggerOptions.LogInfo("[PeerStalls] " + st.Name + " flagged as struggling (" + StallsToFlag + "+ update pauses in " + WindowS.ToString("0") + " s); idle creatures are not handed to them");
                }
            }
            // Every gap short of a reconnect feeds the peer's rhythm.
            if (gap < MaxGap)
            {
                // Pause gaps enter the rhythm too. The median is the fifth smallest of eight, so
                // it stays at the normal cadence while at most three of the last eight gaps are
                // long.
                st.Gaps[st.GapHead] = gap;
                st.GapHead = (st.GapHead + 1) % Recent;
                if (st.GapCount < Recent) st.GapCount++;
            }

            // This is checked only when the peer sends again, and each new pause restarts the 300
            // s.
            if (st.Flagged && st.LastStall > 0 && now - st.LastStall > ClearS)
            {
                st.Flagged = false;
                LoggerOptions.LogInfo("[PeerStalls] " + st.Name + " no longer flagged (" + ClearS.ToString("0") + " s without an update pause)");
            }
            // Pruning rides on incoming data and runs at most every 10 s.
            if (now >= s_nextPrune) Prune(now);
        }

        private static float Median(State st)
        {
            // Median is called only once GapCount reaches Recent, so all eight slots hold real
            // gaps.
            Array.Copy(st.Gaps, s_sort, Recent);
            Array.Sort(s_sort);
            return s_sort[Recent / 2];
        }

        private static int CountSince(State st, float since)
        {
            int n = 0;
            // The ring fills from index 0 and, once wrapped, uses every slot, so the first
            // StallCount slots are exactly the stored pause times.
            for (int i = 0; i < st.StallCount; i++) if (st.Stalls[i] >= since) n++;
            return n;
        }

        // A peer is only flagged while some other ready peer is not, so creatures still have
        // somewhere to go.
        private static bool AnotherHealthy(long uid)
        {
            // Returns true at the first ready other peer that is untracked or unflagged. With no
            // other ready peer, such as a server with one player, nobody is flagged.
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p == null || p.m_uid == uid || !p.IsReady()) continue;
                State st;
                if (!s_peers.TryGetValue(p.m_uid, out st) || !st.Flagged) return true;
            }
            return false;
        }

        private static void Prune(float now)
        {
            s_nextPrune = now + 10f;
            s_gone.Clear();
            foreach (KeyValuePair<long, State> kv in s_peers)
                if (ZNet.instance.GetPeer(kv.Key) == null) s_gone.Add(kv.Key);
            for (int i = 0; i < s_gone.Count; i++) s_peers.Remove(s_gone[i]);
            // The RPC map is swept when peers have left, or when it holds more than eight entries
            // beyond the tracked peers.
            if (s_gone.Count > 0 || s_rpcUid.Count > s_peers.Count + 8)
            {
                List<ZRpc> dead = new List<ZRpc>();
                foreach (KeyValuePair<ZRpc, long> kv in s_rpcUid)
                    if (!s_peers.ContainsKey(kv.Value) || ZNet.instance.GetPeer(kv.Value) == null) dead.Add(kv.Key);
                for (int i = 0; i < dead.Count; i++) s_rpcUid.Remove(dead[i]);
            }
            if (LoggerOptions.DebugEnabled && s_stalls > 0)
            {
                int flagged = 0;
                foreach (KeyValuePair<long, State> kv in s_peers) if (kv.Value.Flagged) flagged++;
                LoggerOptions.LogDebug("[PeerStalls] last 10 s: " + s_stalls + " update pause(s) counted; " + flagged + " of " + s_peers.Count + " peer(s) flagged");
            }
            // Restarts each prune, so the debug line covers one 10 s period.
            s_stalls = 0;
        }

        internal static void OnShutdown()
        {
            s_peers.Clear();
            s_rpcUid.Clear();
        }
    }
}
