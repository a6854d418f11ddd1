using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriRio
{
    // "Balance Creature Ownership", on a dedicated server that does not keep creatures itself: once
    // a second, each creature a player's game runs may move to a better player among those whose
    // active area covers it. A stalling owner (PeerStalls) loses it at once; after a move it stays
    // put for the hold (30 s, doubled by OwnershipSteady for repeat moves); then the player touching
    // it (GhostOwner.Toucher) takes it, or a player whose ping is lower by the margin, on the
    // second pass in a row or as OwnershipSteady's hysteresis and idle gate allow. Stalling players
    // are never given creatures. A move sets the owner on the server and lands when data from the
    // new owner arrives; hand-offs asked for through the API are reported when they land or fail.
    public static class CreatureOwnership
    {
        public static ConfigEntry<bool> ConfigEnabled;

        private const double PassSeconds = 1.0, BaseHoldSeconds = 30.0, LandSeconds = 10.0, PruneSeconds = 10.0;
        private const int MarginMs = 50;

        private struct Pending { public long From, To; public double At; public bool Api; }

        private static readonly Dictionary<ZDOID, Pending> s_pending = new Dictionary<ZDOID, Pending>();
        private static readonly Dictionary<ZDOID, double> s_movedAt = new Dictionary<ZDOID, double>();
        // The plain rule's streaks: the better player seen on the last pass.
        private static readonly Dictionary<ZDOID, long> s_streak = new Dictionary<ZDOID, long>();
        private static readonly Dictionary<int, bool> s_creature = new Dictionary<int, bool>();
        private static readonly HashSet<ZDO> s_seen = new HashSet<ZDO>();
        private static readonly List<ZDO> s_found = new List<ZDO>();
        private static readonly List<ZNetPeer> s_peers = new List<ZNetPeer>();
        private static readonly List<ZNetPeer> s_cands = new List<ZNetPeer>();
        private static readonly List<ZDOID> s_done = new List<ZDOID>();
        private static double s_nextPass, s_nextPrune;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("10 - Server Authority", "Balance Creature Ownership", false,
                Cfg.Adv("Dedicated server, when the server does not keep creatures itself: a creature goes to the player best placed to run it among those near it: a player whose ping is " + MarginMs + " ms lower (on two checks in a row), or the one touching it (see the Ownership keys); a player whose game keeps stalling loses its creatures at once. A moved creature stays put for 30 s."));
        }

        // The server keeps creatures itself: its ownership pass keeps every creature it simulates.
        internal static bool ServerOwnsCreatures => ServerOwnershipPatches.Active && ServerAuthorityPatches.SimulationActive;

        private static bool Active =>
            ConfigEnabled != null && ConfigEnabled.Value && ZNet.instance != null && ZNet.instance.IsDedicated() && !ServerOwnsCreatures;

        internal static bool IsPendingTarget(ZDOID id, long to) => s_pending.TryGetValue(id, out Pending p) && p.To == to;

        // Null when the hand-off may start, else why not.
        internal static string ApiCheck(ZDOID id, long targetPeer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return "not the server";
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null)
                return "no such object";
            if (!IsCreature(zdo.GetPrefab()))
                return "not a creature";
            if (ServerOwnsCreatures)
                return "the server keeps creatures itself";
            if (ValcastPossession.IsPossessed(zdo))
                return "possessed";
            ZNetPeer peer = ZNet.instance.GetPeer(targetPeer);
            if (peer == null || !peer.IsReady())
                return "target is not a connected player";
            if (zdo.GetOwner() == targetPeer)
                return "target owns it already";
            if (s_pending.ContainsKey(id))
                return "a hand-off of it is under way";
            return null;
        }

        // Starts a hand-off asked for through the API: null when started, else why not.
        internal static string ApiHandOff(ZDOID id, long targetPeer)
        {
            string why = ApiCheck(id, targetPeer);
            if (why != null)
                return why;
            Move(ZDOMan.instance.GetZDO(id), ZNet.instance.GetPeer(targetPeer), "asked through the API", false, true, Time.realtimeSinceStartupAsDouble);
            return null;
        }

        // The one place an API hand-off's result goes out.
        private static void Report(ZDOID id, bool accepted, string reason)
        {
            Api.ObberioApi.NotifyResult(id, accepted, reason);
        }

        // Data for an object arrived at the server: a hand-off lands once it carries the new owner.
        internal static void OnDeserialize(ZDO zdo)
        {
            if (s_pending.Count == 0 || zdo == null || ZNet.instance == null || !ZNet.instance.IsServer()
                || !s_pending.TryGetValue(zdo.m_uid, out Pending p) || zdo.GetOwner() != p.To)
                return;
            s_pending.Remove(zdo.m_uid);
            if (p.Api)
                Report(zdo.m_uid, true, "landed");
        }

        // Every frame on the server: hand-offs that failed, then the pass once a second.
        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            ZDOMan man = ZDOMan.instance;
            if (net == null || man == null || !net.IsServer())
                return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (s_pending.Count > 0)
                CheckPending(net, man, now);
            if (now < s_nextPass)
                return;
            s_nextPass = now + PassSeconds;
            if (now >= s_nextPrune)
            {
                s_nextPrune = now + PruneSeconds;
                Prune(man, now);
                OwnershipSteady.Prune(man, now);
            }
            if (!Active)
            {
                s_streak.Clear();
                return;
            }
            long start = ObberioPerf.Begin();
            Pass(net, man, now);
            ObberioPerf.End(ObberioPerf.Point.CreatureBalance, start);
        }

        private static void CheckPending(ZNet net, ZDOMan man, double now)
        {
            s_done.Clear();
            foreach (KeyValuePair<ZDOID, Pending> kv in s_pending)
            {
                string failed = man.GetZDO(kv.Key) == null ? "object gone"
                    : net.GetPeer(kv.Value.To) == null ? "target gone"
                    : now - kv.Value.At > LandSeconds ? "time out" : null;
                if (failed == null)
                    continue;
                s_done.Add(kv.Key);
                if (kv.Value.Api)
                    Report(kv.Key, false, failed);
            }
            foreach (ZDOID id in s_done)
                s_pending.Remove(id);
        }

        private static void Prune(ZDOMan man, double now)
        {
            s_done.Clear();
            foreach (KeyValuePair<ZDOID, double> kv in s_movedAt)
                if (now - kv.Value > OwnershipSteady.HoldSeconds(kv.Key, BaseHoldSeconds, now))
                    s_done.Add(kv.Key);
            foreach (ZDOID id in s_done)
                s_movedAt.Remove(id);
            s_done.Clear();
            foreach (ZDOID id in s_streak.Keys)
                if (man.GetZDO(id) == null)
                    s_done.Add(id);
            foreach (ZDOID id in s_done)
                s_streak.Remove(id);
        }

        private static void Pass(ZNet net, ZDOMan man, double now)
        {
            s_peers.Clear();
            foreach (ZNetPeer p in net.GetPeers())
                if (p.IsReady())
                    s_peers.Add(p);
            // With one player there is nobody better.
            if (s_peers.Count < 2)
                return;
            bool ping = !OwnershipSteady.SkipPassNoSharedArea(s_peers);
            int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
            s_seen.Clear();
            foreach (ZNetPeer p in s_peers)
            {
                s_found.Clear();
                man.FindSectorObjects(ZoneSystem.GetZone(p.GetRefPos()), new SimulationDistance(area), s_found);
                foreach (ZDO zdo in s_found)
                    if (IsCreature(zdo.GetPrefab()) && s_seen.Add(zdo))
                        Balance(net, zdo, ping, now);
            }
            s_seen.Clear();
        }

        private static void Balance(ZNet net, ZDO zdo, bool ping, double now)
        {
            long owner = zdo.GetOwner();
            ZNetPeer ownerPeer = owner != 0L ? net.GetPeer(owner) : null;
            // Creatures of the server, of nobody or of a player gone are left to the ownership
            // pass; one under way stays until it lands; a possessed one goes to its possessor.
            if (ownerPeer == null || s_pending.ContainsKey(zdo.m_uid) || ValcastPossession.Handle(zdo))
                return;
            OwnershipSteady.NoteVisit(zdo, now);
            Vector3 pos = zdo.GetPosition();
            s_cands.Clear();
            foreach (ZNetPeer p in s_peers)
                if (!PeerStalls.IsStalling(p.m_uid) && ZNetScene.InActiveArea(pos, ZoneSystem.GetZone(p.GetRefPos())))
                    s_cands.Add(p);
            ZNetPeer fastest = Fastest(owner, out float fastestRtt);
            if (PeerStalls.IsStalling(owner))
            {
                if (fastest != null)
                    Move(zdo, fastest, "its owner keeps stalling", false, false, now);
                return;
            }
            if (s_movedAt.TryGetValue(zdo.m_uid, out double at))
            {
                double held = now - at;
                if (held < OwnershipSteady.HoldSeconds(zdo.m_uid, BaseHoldSeconds, now))
                {
                    if (held >= BaseHoldSeconds)
                        OwnershipSteady.NoteHeldByDoubledHold();
                    return;
                }
            }
            ZNetPeer toucher = GhostOwner.Toucher(zdo, ownerPeer, s_cands);
            if (toucher != null)
            {
                Move(zdo, toucher, "it touches it", true, false, now);
                return;
            }
            if (!ping)
                return;
            float ownerRtt = Rtt(ownerPeer);
            bool move = OwnershipSteady.HysteresisOn
                ? OwnershipSteady.ConfirmPingMove(zdo, fastest, fastestRtt, ownerRtt, MarginMs, false, now)
                : PlainRule(zdo.m_uid, fastest, ownerRtt - fastestRtt > MarginMs);
            if (move && !OwnershipSteady.IdleBlocks(zdo, null, now))
                Move(zdo, fastest, "lower ping", false, false, now);
        }

        // The plain rule: the same better player on two passes in a row.
        private static bool PlainRule(ZDOID id, ZNetPeer fastest, bool better)
        {
            if (fastest == null || !better)
            {
                s_streak.Remove(id);
                return false;
            }
            if (s_streak.TryGetValue(id, out long was) && was == fastest.m_uid)
                return true;
            s_streak[id] = fastest.m_uid;
            return false;
        }

        // The lowest-ping candidate other than the owner.
        private static ZNetPeer Fastest(long owner, out float rtt)
        {
            ZNetPeer best = null;
            rtt = float.NaN;
            foreach (ZNetPeer p in s_cands)
            {
                if (p.m_uid == owner)
                    continue;
                float r = Rtt(p);
                if (best == null || r < rtt)
                {
                    best = p;
                    rtt = r;
                }
            }
            return best;
        }

        private static float Rtt(ZNetPeer peer)
        {
            peer.m_socket.GetConnectionQuality(out _, out _, out int ping, out _, out _);
            return ping;
        }

        private static void Move(ZDO zdo, ZNetPeer to, string why, bool touch, bool api, double now)
        {
            long from = zdo.GetOwner();
            zdo.SetOwner(to.m_uid);
            s_pending[zdo.m_uid] = new Pending { From = from, To = to.m_uid, At = now, Api = api };
            s_movedAt[zdo.m_uid] = now;
            s_streak.Remove(zdo.m_uid);
            OwnershipSteady.NoteMove(zdo.m_uid, from, to.m_uid, false, touch, now);
            LoggerOptions.LogDebug("[CreatureOwnership] " + zdo.m_uid + " " + from + " -> " + to.m_uid + " (" + to.m_playerName + "): " + why);
        }

        private static bool IsCreature(int prefabHash)
        {
            if (s_creature.TryGetValue(prefabHash, out bool yes))
                return yes;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab == null)
                return false;
            yes = prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null;
            s_creature[prefabHash] = yes;
            return yes;
        }

        internal static void OnShutdown()
        {
            foreach (KeyValuePair<ZDOID, Pending> kv in s_pending)
                if (kv.Value.Api)
                    Report(kv.Key, false, "session ended");
            s_pending.Clear();
            s_movedAt.Clear();
            s_streak.Clear();
            s_nextPass = s_nextPrune = 0.0;
        }
    }

    // Whether the server keeps ships now: server ownership applies, and a ship is among the
    // prefabs it simulates.
    internal static class HelmOwnership
    {
        internal static bool ServerOwnsShips
        {
            get
            {
                if (!ServerOwnershipPatches.Active || !ServerAuthorityPatches.SimulationActive || ZNetScene.instance == null)
                    return false;
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    if (prefab != null && prefab.GetComponent<Ship>() != null && ServerSimulatedPrefabs.IsSimulatedPrefab(prefab.name.GetStableHashCode()))
                        return true;
                return false;
            }
        }
    }

    // This program has no station router: the entry stays unbound, and null reads as off.
    internal static class StationRouter
    {
        internal static ConfigEntry<bool> ConfigEnabled;
    }
}
