using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // Lets a change in a far, still object wait a fraction of a second before it is
    // sent to the players who are far away, so several changes in that time are sent
    // as one. The server always has the new value. Opt-in key
    // 04 - Networking/Send Far Idle Changes Later, default off until measured.
    [HarmonyPatch]
    public static class SendLater
    {
        public static ConfigEntry<bool> ConfigEnabled;
        public static ConfigEntry<int> ConfigMaxDelayMs;
        public static ConfigEntry<float> ConfigMinDistance;

        private const int MinDelayMs = 100;
        private const int MaxDelayMs = 1000;
        private const int MaxEntriesPerPeer = 8192;
        private const float SweepEvery = 2f;
        private const float StaleAfter = 10f;
        private const float ReportEvery = 10f;
        // A conservative lower bound of bytes saved per avoided send.
        private const int MinBytesPerSend = 48;

        public static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("04 - Networking", "Send Far Idle Changes Later", false, Cfg.Adv(
                "Server: changes to far, still objects (buildings, chests, doors, fires, terrain edits; "
                + "never creatures, players, projectiles or anything moving) are sent to a player at most "
                + "a fraction of a second later, so several changes go as one. The server itself always "
                + "has the new value. Off until measured. Read at start."));
            ConfigMaxDelayMs = config.Bind("04 - Networking", "Send Later Max Delay Ms", 400, Cfg.Adv(
                "Longest a far object's change waits before it is sent to a player.",
                new AcceptableValueRange<int>(MinDelayMs, MaxDelayMs)));
            ConfigMinDistance = config.Bind("04 - Networking", "Send Later Min Distance", 80f, Cfg.Adv(
                "Only objects at least this many metres from the player are held.",
                new AcceptableValueRange<float>(40f, 300f)));
        }

        internal static bool KeyOnAtStart { get { return ConfigEnabled != null && ConfigEnabled.Value; } }

        private static bool On { get { return ConfigEnabled != null && ConfigEnabled.Value; } }

        private static readonly Dictionary<long, Dictionary<ZDOID, Hold>> s_peers = new Dictionary<long, Dictionary<ZDOID, Hold>>();
        private static readonly Stack<Dictionary<ZDOID, Hold>> s_pool = new Stack<Dictionary<ZDOID, Hold>>();
        // False for objects whose prefab has a character, projectile, synced transform or
        // animation, ship, cart or item drop; decided once per prefab.
        private static readonly Dictionary<int, bool> s_eligible = new Dictionary<int, bool>();
        private static ZDOMan s_man;
        private static readonly List<ZDOID> s_dropIds = new List<ZDOID>();
        private static readonly List<long> s_dropPeers = new List<long>();
        private static float s_nextSweep;
        private static float s_nextReport;
        private static bool s_threwSaid;

        private struct Hold
        {
            public float First;
            public uint LastSeenRev;    // rev when first held, raised on every further change
            public uint ReleasedRev;    // rev at release, so stale leftovers draining can be recognized
            public int WouldSends;      // send opportunities that happened while held
            public bool Released;       // sent once; the rev still differs next time, so without this it would output forever
        }

        // --- diagnostics ---
        private static long s_holdsStarted;
        private static long s_heldObservations;
        private static long s_released;
        private static long s_releasedNear;
        private static long s_sendsAvoided;
        private static long s_tableFull;
        private static float s_worstDelay;
        private static float s_delaySum;

        /// <summary>
        /// Runs after the game has built a peer's sync list and removes held objects from it.
        /// Priority.High (600) is above Harmony's default of 400, so this postfix runs before
        /// default-priority postfixes.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.High)]
        private static void AfterSyncList(ZDOMan __instance, ZDOMan.ZDOPeer peer, List<ZDO> toSync)
        {
            if (!On) return;
            if (toSync == null || toSync.Count == 0 || peer?.m_peer == null) return;
            // The guard keeps a host client from ever holding.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try { Filter(__instance, peer, toSync); }
            catch (System.Exception e)
            {
                if (!s_threwSaid)
                {
                    s_threwSaid = true;
                    LoggerOptions.LogWarning("[SendLater] threw, the list is sent as the game built it: " + e.Message);
                }
            }
        }

        private static void Filter(ZDOMan man, ZDOMan.ZDOPeer peer, List<ZDO> toSync)
        {
            if (man != s_man)
            {
                // A new world instance: ZDO ids start over, old rows would look current.
                ClearAll();
                s_man = man;
            }

            float now = Time.unscaledTime;
            if (now >= s_nextSweep)
                Sweep(now);
            if (now >= s_nextReport)
                Report(now);

            // Clamped again so the delay always stays within 0.1 to 1 s. For example, 400 ms
            // becomes 0.4 s.
            float maxDelay = Mathf.Clamp(ConfigMaxDelayMs.Value, MinDelayMs, MaxDelayMs) / 1000f;
            // Compared against sqrMagnitude to avoid a square root. For example, 80 m becomes
            // 6400.
            float minDistSqr = Mathf.Max(40f, ConfigMinDistance.Value);
            minDistSqr *= minDistSqr;
            var refPos = PeerRefPos.LiveRefPos(peer.m_peer);
            long uid = peer.m_peer.m_uid;

            Dictionary<ZDOID, Hold> map;
            if (!s_peers.TryGetValue(uid, out map))
            {
                // A map released by a departed peer is reused, so no new dictionary is allocated
                // per join.
                map = s_pool.Count > 0 ? s_pool.Pop() : new Dictionary<ZDOID, Hold>();
                s_peers[uid] = map;
            }

            // Compacts the list in place and keeps its order. Null entries are kept, and the tail
            // is removed once at the end.
            int write = 0;
            int n = toSync.Count;
            for (int i = 0; i < n; i++)
            {
                ZDO z = toSync[i];
                if (z == null || Keep(z, peer, uid, map, refPos, minDistSqr, maxDelay, now))
                    toSync[write++] = z;
            }
            if (write < n)
                toSync.RemoveRange(write, n - write);
        }

        /// <summary>
        /// Returns true when the object stays in this pass's list and false when its send is held
        /// back.
        /// </summary>
        private static bool Keep(ZDO z, ZDOMan.ZDOPeer peer, long uid, Dictionary<ZDOID, Hold> map,
            Vector3 refPos, float minDistSqr, float maxDelay, float now)
        {
            var id = z.m_uid;

            // Objects never sent to this peer always go: the client must be able to create them.
            ZDOMan.ZDOPeer.PeerZDOInfo info;
            if (!peer.m_zdos.TryGetValue(id, out info))
                return true;

            // Only a plain data change of a far, persistent, non-prioritized object
            // the peer does not own, with no owner change or forced send, may be held.
            bool changed = z.OwnerRevision <= info.m_ownerRevision
                && z.DataRevision > info.m_dataRevision
                && !peer.m_forceSend.Contains(id)
                && z.Persistent
                && z.Type != ZDO.ObjectType.Prioritized
                && z.GetOwner() != uid
                && (z.GetPosition() - refPos).sqrMagnitude >= minDistSqr
                && Eligible(z.GetPrefab());

            // When nothing is found, h is the default row. It is only read when found is true.
            bool found = map.TryGetValue(id, out var h);

            if (!changed)
            {
                // Came near, owner change or forced: let it through and release the hold.
                if (found && !h.Released)
                {
                    // Marked as released so later passes neither release it again nor count it
                    // twice.
                    Release(ref h, z.DataRevision, now);
                    s_releasedNear++;
                    map[id] = h;
                }
                return true;
            }

            if (found && h.Released)
            {
                // Until the peer has seen the released revision, the change keeps going out;
                // after that a new hold starts.
                if (info.m_dataRevision < h.ReleasedRev)
                    return true;
                // Treated as new, so the released row is overwritten in place by a fresh hold.
                found = false;
            }

            if (!found)
            {
                // The ContainsKey check still lets an existing row be replaced at the cap. A new
                // object that finds the table full is sent right away, so it is never held without
                // a row.
                if (map.Count >= MaxEntriesPerPeer && !map.ContainsKey(id))
                {
                    s_tableFull++;
                    return true;
                }
                // WouldSends starts at 1 because the held change is itself one send.
                map[id] = new Hold { First = now, LastSeenRev = z.DataRevision, WouldSends = 1 };
                s_holdsStarted++;
                s_heldObservations++;
                return false;
            }

            // Each newer revision seen while held counts as one send that would have gone out. For
            // example, three revisions within 400 ms give WouldSends 3, which is two sends
            // avoided.
            if (z.DataRevision > h.LastSeenRev)
            {
                h.WouldSends++;
                h.LastSeenRev = z.DataRevision;
            }
            // Timed from First, the start of the hold, rather than from the latest change, so an
            // object that keeps changing still goes out at least once per maxDelay.
            if (now - h.First >= maxDelay)
            {
                Release(ref h, z.DataRevision, now);
                map[id] = h;
                return true;
            }
            // Hold is a struct and TryGetValue gave a copy, so every change must be written back.
            map[id] = h;
            s_heldObservations++;
            return false;
        }

        /// <summary>
        /// Records the release revision and feeds the delay and saving counters. The release may
        /// see a revision newer than the last pass did.
        /// </summary>
        private static void Release(ref Hold h, uint rev, float now)
        {
            if (rev > h.LastSeenRev)
            {
                h.WouldSends++;
                h.LastSeenRev = rev;
            }
            h.Released = true;
            h.ReleasedRev = rev;
            float delay = now - h.First;
            if (delay > s_worstDelay) s_worstDelay = delay;
            s_delaySum += delay;
            s_released++;
            if (h.WouldSends > 1)
                s_sendsAvoided += h.WouldSends - 1;
        }

        // Decided the first time a prefab is seen and cached per prefab, so anything that
        // can move is never held.
        private static bool Eligible(int prefabHash)
        {
            bool yes;
            if (s_eligible.TryGetValue(prefabHash, out yes)) return yes;
            // Returns false without caching, so the prefab is checked again once the scene exists.
            // Until then its changes are never held.
            if (ZNetScene.instance == null) return false; // do not cache before the scene exists
            var p = ZNetScene.instance.GetPrefab(prefabHash);
            yes = p != null
                && p.GetComponentInChildren<Character>(true) == null
                && p.GetComponentInChildren<Projectile>(true) == null
                && p.GetComponentInChildren<ZSyncTransform>(true) == null
                && p.GetComponentInChildren<ZSyncAnimation>(true) == null
                && p.GetComponentInChildren<Ship>(true) == null
                && p.GetComponentInChildren<Vagon>(true) == null
                && p.GetComponentInChildren<ItemDrop>(true) == null;
            s_eligible[prefabHash] = yes;
            return yes;
        }

        /// <summary>
        /// Runs every 2 s. It removes maps of peers that left and rows older than 10 s.
        /// </summary>
        private static void Sweep(float now)
        {
            s_nextSweep = now + SweepEvery;

            s_dropPeers.Clear();
            foreach (var kv in s_peers)
            {
                // Departed peers are collected and removed after the loop, because a dictionary
                // cannot change while it is enumerated.
                if (ZNet.instance.GetPeer(kv.Key) == null)
                {
                    s_dropPeers.Add(kv.Key);
                    continue;
                }
                var map = kv.Value;
                s_dropIds.Clear();
                // Age is counted from First, whether the row was released or not. This also
                // removes rows of objects that stopped appearing in the list, so their next change
                // starts a fresh hold.
                foreach (var e in map)
                    if (now - e.Value.First > StaleAfter)
                        s_dropIds.Add(e.Key);
                for (int i = 0; i < s_dropIds.Count; i++)
                    map.Remove(s_dropIds[i]);
            }
            s_dropIds.Clear();

            for (int i = 0; i < s_dropPeers.Count; i++)
            {
                Dictionary<ZDOID, Hold> map;
                if (s_peers.TryGetValue(s_dropPeers[i], out map))
                {
                    // Cleared before pooling so a reused map always starts empty.
                    map.Clear();
                    s_pool.Push(map);
                }
                s_peers.Remove(s_dropPeers[i]);
            }
            s_dropPeers.Clear();
        }

        private static void Report(float now)
        {
            s_nextReport = now + ReportEvery;
            if (s_holdsStarted == 0 && s_released == 0 && s_tableFull == 0) return; // nothing to say this window
            if (LoggerOptions.DebugEnabled)
            {
                int live = 0;
                foreach (var m in s_peers.Values) live += m.Count;
                float meanMs = s_released > 0 ? s_delaySum / s_released * 1000f : 0f;
                LoggerOptions.LogDebug(
                    $"[SendLater] last {ReportEvery:0} s: holds started {s_holdsStarted}, held list slots {s_heldObservations}; "
                    + $"released {s_released} ({s_releasedNear} early: came near, owner change or forced); "
                    + $"sends avoided {s_sendsAvoided} (several changes in one send), "
                    + $"bytes saved at least {s_sendsAvoided * MinBytesPerSend / 1024f:0.0} KB; "
                    + $"delay mean {meanMs:0} ms, worst {s_worstDelay * 1000f:0} ms "
                    + $"(cap {Mathf.Clamp(ConfigMaxDelayMs.Value, MinDelayMs, MaxDelayMs)} ms + scheduler); "
                    + $"table full {s_tableFull}; tracked {live} for {s_peers.Count} player(s).");
            }
            // Reset even when debug logging is off, so each report covers only its own 10 s
            // window.
            s_holdsStarted = s_heldObservations = s_released = s_releasedNear
                = s_sendsAvoided = s_tableFull = 0;
            s_worstDelay = s_delaySum = 0f;
        }

        // Drops every held row and the cached eligibility.
        internal static void ClearLive() { ClearAll(); }

        private static void ClearAll()
        {
            foreach (var m in s_peers.Values)
            {
                m.Clear();
                s_pool.Push(m);
            }
            s_peers.Clear();
            // Eligibility is cleared too, so prefabs are judged again against the new scene.
            s_eligible.Clear();
        }
    }
}
