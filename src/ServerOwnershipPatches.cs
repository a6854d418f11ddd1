using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // "Server Ownership" on a dedicated server: the 2-second ownership pass around each peer is
    // run here instead of the game's. A possessed object goes to its possessor, one the server
    // simulates stays with (or goes to) the server, anything else follows the game's rule for that
    // peer. With "Spread Server Ownership Sweep" the pass is queued and run over the next frames.
    [HarmonyPatch]
    internal static class ServerOwnershipPatches
    {
        // Written by the server's keep decision below: set while the server keeps the object,
        // cleared once it no longer does. The vanilla-pass hand-back and the frozen-mob probe read it.
        private static readonly int s_keeps = "obberio_server_keeps".GetStableHashCode();
        private static readonly Dictionary<int, bool> s_character = new Dictionary<int, bool>();
        private static readonly List<ZDO> s_near = new List<ZDO>();

        internal static bool Active =>
            BelriRio.ConfigEnableServerOwnership != null && BelriRio.ConfigEnableServerOwnership.Value
            && ZNet.instance != null && ZNet.instance.IsDedicated();

        private static bool Selective =>
            BelriRio.ConfigEnableServerOwnershipSelective != null && BelriRio.ConfigEnableServerOwnershipSelective.Value;

        // Characters and creatures (anything with a Character), looked up once per prefab.
        internal static bool IsCharacterPrefab(int prefabHash)
        {
            if (s_character.TryGetValue(prefabHash, out bool yes))
                return yes;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab == null)
                return false;
            yes = prefab.GetComponent<Character>() != null;
            s_character[prefabHash] = yes;
            return yes;
        }

        // The server simulates this object now: a prefab it simulates that it has built (its
        // instance runs here) or, while server-side simulation runs, any such prefab (the server
        // pass builds it); with Selective Ownership only those it has built.
        internal static bool ServerSimulates(ZDO zdo)
        {
            if (zdo == null || !ServerSimulatedPrefabs.IsSimulatedPrefab(zdo.GetPrefab()))
                return false;
            if (ServerAuthorityPatches.SimulationActive && !Selective)
                return true;
            return ZNetScene.instance != null && ZNetScene.instance.HaveInstance(zdo);
        }

        // One object of a peer's pass, with the peer, the server and the peer's zone as they were
        // when the pass was captured.
        internal static void ProcessOne(ZDOMan man, ZDO zdo, long uid, long serverUid, Vector2s zone)
        {
            if (ValcastPossession.Handle(zdo))
                return;
            bool keep = ServerSimulates(zdo);
            if (zdo.GetBool(s_keeps) != keep)
                zdo.Set(s_keeps, keep);
            long owner = zdo.GetOwner();
            if (keep)
            {
                if (owner != serverUid)
                    zdo.SetOwner(serverUid);
                return;
            }
            // The game's rule: an object in the peer's active area whose owner is gone becomes the
            // peer's; one the peer owns outside that area is let go. A persistent, untamed character
            // the server owns but does not simulate goes to the peer too, as the hand-back gives it.
            if (ZNetScene.InActiveArea(zdo.GetPosition(), zone))
            {
                if (owner == 0L || !man.IsPeerConnected(owner)
                    || owner == serverUid && zdo.Persistent && IsCharacterPrefab(zdo.GetPrefab()) && !zdo.GetBool(ZDOVars.s_tamed))
                    zdo.SetOwner(uid);
            }
            else if (owner == uid)
            {
                zdo.SetOwner(0L);
            }
        }

        // While Server Ownership is off the server keeps nothing: the keep mark (saved with the
        // world) is cleared from the game's pass objects before the hand-back and probe read it.
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.High)]
        private static void ReleaseNearbyZDOS_Postfix(ZDOMan __instance)
        {
            if (Active || ZNet.instance == null || !ZNet.instance.IsDedicated())
                return;
            foreach (ZDO zdo in __instance.m_tempNearObjects)
                if (zdo.GetBool(s_keeps))
                    zdo.Set(s_keeps, false);
        }

        // The pass covers the peer's active area and one zone beyond it, so objects the peer owns
        // just outside its area are let go. False skips the game's pass (and so the hand-back).
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        [HarmonyPrefix]
        private static bool ReleaseNearbyZDOS_Prefix(ZDOMan __instance, Vector3 refPosition, long uid)
        {
            if (!Active)
                return true;
            long start = ObberioPerf.Begin();
            long server = ZDOMan.GetSessionID();
            Vector2s zone = ZoneSystem.GetZone(refPosition);
            int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
            s_near.Clear();
            __instance.FindSectorObjects(zone, new SimulationDistance(area + 1), s_near);
            if (ServerSweep.SpreadActive)
                ServerSweep.Enqueue(s_near, uid, server, zone);
            else
                foreach (ZDO zdo in s_near)
                    ProcessOne(__instance, zdo, uid, server, zone);
            s_near.Clear();
            ObberioPerf.End(ObberioPerf.Point.ReleaseNearby, start);
            return false;
        }
    }

    // Runs after vanilla's ReleaseNearbyZDOS pass on the dedicated server.
    // Persistent character ZDOs that are still server-owned get handed back to the
    // peer the pass ran for. This only happens when all of the following hold:
    // - not tamed
    // - not marked "obberio_server_keeps"
    // - not simulated by the server
    // - inside that peer's active area
    [HarmonyPatch]
    internal static class VanillaPassNoInstanceHandBack
    {
        private static int s_handedBack;
        private static float s_nextLog;

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        [HarmonyPostfix]
        private static void Postfix(ZDOMan __instance, Vector3 refPosition, long uid, bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped the original method, so
            // m_tempNearObjects was not refreshed for this peer and could hold another pass's
            // objects.
            if (!__runOriginal) {
                return;
            }
            if (ZNet.instance == null || !ZNet.instance.IsDedicated() || ZNetScene.instance == null) {
                return;
            }
            var session = ZDOMan.GetSessionID();
            // A pass run for the server's own session would hand ZDOs to the owner they already
            // have, and uid 0 would mean no owner at all.
            if (uid == session || uid == 0L) {
                return;
            }
            try {
                // The active area is measured from the zone around the ref position.
                var refZone = ZoneSystem.GetZone(refPosition);
                // This reads the list the original call just left in m_tempNearObjects. It is not
                // re-queried.
                foreach (var zdo in __instance.m_tempNearObjects) {
                    if (zdo == null || !zdo.Persistent || zdo.GetOwner() != session) {
                        continue;
                    }
                    if (!ServerOwnershipPatches.IsCharacterPrefab(zdo.GetPrefab())) {
                        continue;
                    }
                    if (zdo.GetBool(ZDOVars.s_tamed, false)) {
                        continue;
                    }
                    if (zdo.GetBool("obberio_server_keeps", false)) {
                        continue;
                    }
                    if (ServerOwnershipPatches.ServerSimulates(zdo)) {
                        continue;
                    }
                    // Only ZDOs inside the player's active area are handed back.
                    if (!ZNetScene.InActiveArea(zdo.GetPosition(), refZone)) {
                        continue;
                    }
                    zdo.SetOwner(uid);
                    // The count builds up across every pass until the next 10 s log window resets
                    // it.
                    s_handedBack++;
                }
            } catch (Exception ex) {
                // An exception abandons the rest of the list. ZDOs handed back before it keep
                // their new owner and stay counted.
                LoggerOptions.LogDebug("[ServerOwnership] vanilla-pass hand-back skipped: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
            var now = Time.realtimeSinceStartup;
            if (now >= s_nextLog) {
                s_nextLog = now + 10f;
                if (s_handedBack > 0 && LoggerOptions.DebugEnabled) {
                    LoggerOptions.LogDebug($"[ServerOwnership] Last 10s (vanilla pass): {s_handedBack} handed back: no instance (server-owned, not built, in a player's active area).");
                }
                // The count is reset even when nothing is logged, so each message covers one
                // window only. Because s_nextLog starts at 0, the first pass opens a window at
                // once.
                s_handedBack = 0;
            }
        }
    }

    // Debug-only probe, at most once every 10 s.
    // Around each peer, it counts persistent character ZDOs that match all of:
    // - still server-owned
    // - not marked "obberio_server_keeps"
    // - inside that peer's active area
    // - not simulated by the server
    // - already seen in the previous scan
    // Those ZDOs are reported as frozen.
    [HarmonyPatch]
    internal static class FrozenMobProbe
    {
        /// <summary>
        /// Starting far in the past makes the first scan see a gap over 15 s, so it can never
        /// report anything as frozen.
        /// </summary>
        private static float s_lastScanDone = -100f;
        private static float s_nextScan;
        private static readonly List<ZDO> s_scan = new List<ZDO>();
        private static HashSet<ZDOID> s_seen = new HashSet<ZDOID>();
        private static HashSet<ZDOID> s_prev = new HashSet<ZDOID>();

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!LoggerOptions.DebugEnabled) {
                return;
            }
            var now = Time.realtimeSinceStartup;
            if (now < s_nextScan) {
                return;
            }
            // The next scan is scheduled before the null checks, so a server that is not ready is
            // retried only after 10 s.
            s_nextScan = now + 10f;
            if (ZNet.instance == null || !ZNet.instance.IsDedicated() || ZNetScene.instance == null || ZDOMan.instance == null) {
                return;
            }
            try {
                var session = ZDOMan.GetSessionID();
                var frozen = 0;
                ZDO example = null;
                // A ZDO counts as frozen only if it was also found by the previous
                // scan; after a gap of more than 15 s the previous scan is forgotten.
                if (now - s_lastScanDone > 15f) {
                    s_prev.Clear();
                }
                s_seen.Clear();
                foreach (var peer in ZNet.instance.GetPeers()) {
                    if (peer == null || peer.m_uid == 0L) {
                        continue;
                    }
                    var peerZone = ZoneSystem.GetZone(peer.m_refPos);
                    s_scan.Clear();
                    ZDOMan.instance.FindSectorObjects(peerZone, new SimulationDistance(2, 0, false), s_scan, null);
                    foreach (var zdo in s_scan) {
                        if (zdo == null || !zdo.Persistent || zdo.GetOwner() != session) {
                            continue;
                        }
                        if (!ServerOwnershipPatches.IsCharacterPrefab(zdo.GetPrefab())) {
                            continue;
                        }
                        if (zdo.GetBool("obberio_server_keeps", false)) {
                            continue;
                        }
                        if (!ZNetScene.InActiveArea(zdo.GetPosition(), peerZone)) {
                            continue;
                        }
                        if (ServerOwnershipPatches.ServerSimulates(zdo)) {
                            continue;
                        }
                        // HashSet.Add doubles as "is new?": a ZDO found by two
                        // overlapping peer scans is counted once.
                        if (!s_seen.Add(zdo.m_uid)) {
                            continue;
                        }
                        // A first sighting is only recorded. It is counted only if the next scan
                        // finds it again.
                        if (!s_prev.Contains(zdo.m_uid)) {
                            continue;
                        }
                        frozen++;
                        example = zdo;
                    }
                }
                // Swapping the sets reuses both without allocating. The old set is cleared at the
                // start of the next scan.
                var swap = s_prev;
                s_prev = s_seen;
                s_seen = swap;
                s_lastScanDone = now;
                if (frozen > 0) {
                    // example is always set when frozen > 0.
                    var exPrefab = ZNetScene.instance.GetPrefab(example.GetPrefab());
                    LoggerOptions.LogDebug($"[ServerOwnership] FROZEN: {frozen} creature(s) server-owned, not built, in a player's active area for 10 s or more (last {(exPrefab != null ? exPrefab.name : example.GetPrefab().ToString())} at {example.GetPosition():F0}).");
                }
            } catch (Exception ex) {
                LoggerOptions.LogDebug("[ServerOwnership] frozen-mob probe skipped: "
                    + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
