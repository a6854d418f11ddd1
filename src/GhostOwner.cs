using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // A ship's owner and its helmsman can be different players. Where the owner runs OBBERIO, the
    // owner's game hands the ship over itself. Where it does not, the server can: a client that
    // wants to steer a ship sends a control request, and the server moves the ship to whoever
    // sent it once that player holds the helm and is aboard.
    //
    // This class also picks a nearby player for an idle creature (Toucher).
    public static class GhostOwner
    {
        public static ConfigEntry<bool> ConfigHelmFallback;
        public static ConfigEntry<bool> ConfigTouchOwner;

        private static readonly int s_requestControlHash = StringExtensionMethods.GetStableHashCode("RequestControl");
        private static readonly Dictionary<ZDOID, Request> s_requests = new Dictionary<ZDOID, Request>();
        private static readonly List<ZDOID> s_done = new List<ZDOID>();
        private static readonly HashSet<int> s_shipPrefabs = new HashSet<int>();
        /// <summary>
        /// A helm request not resolved within this time is dropped.
        /// </summary>
        private const double RequestSeconds = 10.0;
        private const int MaxRequests = 64;
        /// <summary>
        /// Measured in 3D, while the touch distances below ignore height.
        /// </summary>
        private const float AboardMetres = 15f;
        private const double TickSeconds = 0.25;
        private const float TouchMetres = 2f;
        private const float OwnerAwayMetres = 5f;
        private static int s_shipScanned;
        private static double s_nextTick, s_nextProof;
        private static bool s_helmSaid, s_touchSaid;
        private static int s_seen, s_handed, s_ownerHasObberio, s_expired, s_notAboard;

        private struct Request
        {
            public long Requester;
            public double At;
        }

        public static void InitConfig(ConfigFile config)
        {
            ConfigHelmFallback = config.Bind("11 - Ship Fixes", "Server Hands Ship To Helmsman For Unmodded Owners", true,
                Cfg.Adv("When the player who owns a ship has no OBBERIO, the server gives the ship to whoever takes its helm, so steering never lags. Ships whose owner runs OBBERIO hand themselves over already.", null));
            ConfigTouchOwner = config.Bind("10 - Server Authority", "Creatures Go To The Player Touching Them", false,
                Cfg.Adv("With 'Balance Creature Ownership' on: an idle creature a player stands right next to (2 m) goes to that player when its owner is further away (5 m). Fights and the 30 s hold still keep it where it is.", null));
        }

        internal static void OnShutdown()
        {
            s_requests.Clear();
            s_shipPrefabs.Clear();
            s_shipScanned = 0;
        }

        internal static bool InUse(ZDO zdo)
        {
            // Only the value 1 counts as in use; a missing field reads as 0.
            return zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        internal static void ObserveRoutedRpc(ZRoutedRpc.RoutedRPCData data)
        {
            if (data == null || data.m_methodHash != s_requestControlHash || data.m_targetZDO.IsNone()) return;
            if (ConfigHelmFallback == null || !ConfigHelmFallback.Value) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            long sender = data.m_senderPeerID;
            // Requests without a sender, or from the server itself, are ignored.
            if (sender == 0 || sender == ZDOMan.GetSessionID()) return;
            // At the cap, the request that arrived first goes. A repeat request for a ship already
            // waiting replaces it and restarts its 10 s.
            if (s_requests.Count >= MaxRequests) DropOldest();
            s_requests[data.m_targetZDO] = new Request { Requester = sender, At = Time.realtimeSinceStartupAsDouble };
            s_seen++;
        }

        internal static void HelmFallbackTick()
        {
            // Proof still runs with no requests, so touch hand-offs from Toucher are reported.
            if (s_requests.Count == 0) { Proof(); return; }
            double now = Time.realtimeSinceStartupAsDouble;
            // Requests are checked at most every 0.25 s.
            if (now < s_nextTick) return;
            s_nextTick = now + TickSeconds;
            // Turning the option off discards all waiting requests.
            if (ZDOMan.instance == null || ZNet.instance == null || ConfigHelmFallback == null || !ConfigHelmFallback.Value)
            { s_requests.Clear(); return; }
            // Reads only prefabs added since the last scan.
            ScanShipPrefabs();
            s_done.Clear();
            foreach (KeyValuePair<ZDOID, Request> kv in s_requests)
            {
                // Expiry is checked before TryHand, so a request older than 10 s is never handed
                // over.
                if (now - kv.Value.At > RequestSeconds) { s_done.Add(kv.Key); s_expired++; continue; }
                // Null means keep waiting. Any reason string, including "handed", ends the
                // request.
                if (TryHand(kv.Key, kv.Value.Requester) != null) s_done.Add(kv.Key);
            }
            for (int i = 0; i < s_done.Count; i++) s_requests.Remove(s_done[i]);
            Proof();
        }

        /// <summary>
        /// Returns why the request is finished, or null to look again on the next tick. It relies
        /// on the ship prefab set filled by ScanShipPrefabs.
        /// </summary>
        private static string TryHand(ZDOID id, long requester)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !s_shipPrefabs.Contains(zdo.GetPrefab())) return "not a ship";
            long owner = zdo.GetOwner();
            if (owner == requester) return "already the helmsman's";
            long server = ZDOMan.GetSessionID();
            // Ships held by the server or by nobody are left alone.
            if (owner == 0 || owner == server) return "server or no owner";
            ZNetPeer ownerPeer = ZNet.instance.GetPeer(owner);
            if (ownerPeer == null) return "owner gone";
            // An owner running OBBERIO hands the ship over itself, so the request is closed.
            if (ObberioVersionGate.IsMatched(ownerPeer)) { s_ownerHasObberio++; return "owner runs OBBERIO"; }
            ZNetPeer r = ZNet.instance.GetPeer(requester);
            if (r == null || !r.IsReady()) return "requester gone";
            // Nobody at the helm yet: keep the request and look again on the next tick.
            long user = zdo.GetLong(ZDOVars.s_user, 0L);
            if (user == 0) return null;
            // The helm's user is matched against the player ID on the requester's character
            // object, so only the requester at the helm receives the ship.
            ZDO requesterChar = ZDOMan.instance.GetZDO(r.m_characterID);
            if (requesterChar == null || requesterChar.GetLong(ZDOVars.s_playerID, 0L) != user) return "someone else has the helm";
            // Hand over only once the helmsman is actually close to the ship.
            if ((requesterChar.GetPosition() - zdo.GetPosition()).sqrMagnitude > AboardMetres * AboardMetres)
            { s_notAboard++; return "helmsman not aboard"; }
            // Push our copy first, then move the ownership.
            ZDOMan.instance.ForceSendZDO(id);
            zdo.SetOwner(requester);
            s_handed++;
            string who = string.IsNullOrEmpty(r.m_playerName) ? requester.ToString() : r.m_playerName;
            if (!s_helmSaid)
            {
                s_helmSaid = true;
                LoggerOptions.LogInfo("[Helm] first server hand-over: the " + PrefabName(zdo) + " went to " + who + ", who took its helm; its owner had no OBBERIO to hand it over itself.");
            }
            else LoggerOptions.LogDebug("[Helm] server handed the " + PrefabName(zdo) + " to " + who + " at its helm (owner " + owner + " has no OBBERIO).");
            return "handed";
        }

        private static void DropOldest()
        {
            ZDOID oldest = ZDOID.None;
            double at = double.MaxValue;
            foreach (KeyValuePair<ZDOID, Request> kv in s_requests)
                if (kv.Value.At < at) { at = kv.Value.At; oldest = kv.Key; }
            // With an empty map, nothing is removed.
            if (!oldest.IsNone()) s_requests.Remove(oldest);
        }

        private static void ScanShipPrefabs()
        {
            List<GameObject> prefabs = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null;
            // Only entries past the last scanned index are read. The reset to 0 on shutdown makes
            // the next scan cover the whole list.
            if (prefabs == null || prefabs.Count <= s_shipScanned) return;
            for (int i = s_shipScanned; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab != null && prefab.GetComponent<Ship>() != null) s_shipPrefabs.Add(prefab.name.GetStableHashCode());
            }
            s_shipScanned = prefabs.Count;
        }

        private static string PrefabName(ZDO zdo)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null ? prefab.name : "ship";
        }

        // An idle creature within 2 m of a player running OBBERIO goes to the nearest such player when
        // its owner is more than 5 m away. A creature in use stays where it is.
        internal static ZNetPeer Toucher(ZDO creature, ZNetPeer ownerPeer, List<ZNetPeer> candidates)
        {
            // Returns null when the option is off, an argument is missing or the creature is in
            // use.
            if (ConfigTouchOwner == null || !ConfigTouchOwner.Value || creature == null || ownerPeer == null || ZDOMan.instance == null) return null;
            if (InUse(creature)) return null;
            Vector3 cpos = creature.GetPosition();
            ZDO ownerChar = ZDOMan.instance.GetZDO(ownerPeer.m_characterID);
            // Measured on the flat. An owner whose character object is missing does not block the
            // hand-off.
            if (ownerChar != null && FlatSqr(ownerChar.GetPosition(), cpos) <= OwnerAwayMetres * OwnerAwayMetres) return null;
            ZNetPeer best = null;
            // With <=, a candidate at exactly 2 m qualifies, and of equally near candidates the
            // later one wins.
            float bestSqr = TouchMetres * TouchMetres;
            for (int i = 0; i < candidates.Count; i++)
            {
                ZNetPeer c = candidates[i];
                // The current owner and peers without OBBERIO are never picked.
                if (c == null || c == ownerPeer || !ObberioVersionGate.IsMatched(c)) continue;
                ZDO charZdo = ZDOMan.instance.GetZDO(c.m_characterID);
                if (charZdo == null) continue;
                float sqr = FlatSqr(charZdo.GetPosition(), cpos);
                if (sqr <= bestSqr) { bestSqr = sqr; best = c; }
            }
            if (best != null)
            {
                // Counts picks; this method does not itself change the creature's owner.
                s_touchMoves++;
                if (!s_touchSaid)
                {
                    s_touchSaid = true;
                    LoggerOptions.LogInfo("[CreatureOwnership] first touch hand-off: a creature goes to " + (string.IsNullOrEmpty(best.m_playerName) ? best.m_uid.ToString() : best.m_playerName) + ", who stands next to it.");
                }
            }
            return best;
        }

        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            // Height is ignored, so a player standing above or below the creature still counts as
            // next to it.
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        private static int s_touchMoves;

        private static void Proof()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < s_nextProof) return;
            s_nextProof = now + 30.0;
            // Nothing is logged when nothing happened or debug is off, and the counters reset only
            // after a report.
            if (s_seen + s_handed + s_touchMoves == 0 || !LoggerOptions.DebugEnabled) return;
            LoggerOptions.LogDebug("[GhostOwner] last 30 s: helm requests seen " + s_seen + ", ships handed by the server " + s_handed + ", left to their OBBERIO owner " + s_ownerHasObberio + ", helmsman not aboard " + s_notAboard + ", expired " + s_expired + "; creatures picked for touch " + s_touchMoves);
            s_seen = s_handed = s_ownerHasObberio = s_expired = s_notAboard = s_touchMoves = 0;
        }
    }
}
