/*
 * Damage RPCs come in through Observe, which only queues the target object, the sender and the
 * time. Tick, called with the ZDOMan, drains queued hits once they have settled. Each hit passes a
 * chain of checks: the object is a resource, not in use, held by another client, not moved in the
 * last few seconds, and the hitter is still connected. Then ownership moves to the hitter.
 * s_movedAt remembers recent moves, s_isResource caches the per-prefab verdict, and counters are
 * logged and reset every 30 s.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // Every swing and pickaxe hit is an RPC to the resource's owner. When another player's game
    // owns a tree, log or rock, the hits of whoever is chopping it travel through that player.
    //
    // This moves a resource to the player who just damaged it, so the hits land locally.
    //
    // Damage RPCs are observed where every routed RPC passes, and the move happens a fraction of
    // a second later, after the queue has settled.
    //
    // Only resources are ever moved: building pieces, creatures, ships, carts and chests are not.
    // A resource already held by the hitter, by nobody or by the server is left alone.
    internal static class ResourceOwnership
    {
        internal static ConfigEntry<bool> ConfigEnabled;

        /// <summary>
        /// A hit is handled at the first Tick at least this long after it was seen: a hit queued at
        /// 10.0 s is handled at 10.4 s or later.
        /// </summary>
        private const float SettleSeconds = 0.4f;
        /// <summary>
        /// A resource moved at t stays put until t + 5 s, even if someone else hits it, so two
        /// players on one tree do not trade it back and forth hit by hit.
        /// </summary>
        private const float DwellSeconds = 5f;
        private const int MaxPending = 256;
        /// <summary>
        /// Above this many remembered moves, Tick prunes expired ones on every call instead of
        /// waiting for the 30 s pass.
        /// </summary>
        private const int MaxDwell = 1024;

        private static readonly int s_damageHash = StringExtensionMethods.GetStableHashCode("RPC_Damage");
        private static readonly Queue<Pending> s_pending = new Queue<Pending>();
        private static readonly Dictionary<ZDOID, double> s_movedAt = new Dictionary<ZDOID, double>();
        /// <summary>
        /// Filled only when the prefab is found. An unknown hash is looked up again on each hit and
        /// counts as not a resource.
        /// </summary>
        private static readonly Dictionary<int, bool> s_isResource = new Dictionary<int, bool>();
        private static readonly List<ZDOID> s_prune = new List<ZDOID>();

        private static int s_moved, s_skippedOwnerServer, s_skippedDwell, s_skippedNotResource, s_dropped;
        private static double s_nextLog;
        private static bool s_said;

        private struct Pending
        {
            public ZDOID Zdo;
            public long Hitter;
            public double At;
        }

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("10 - Server Authority", "Resources Go To Whoever Hits Them", false,
                "Dedicated server: a tree, log or rock that another player's game looks after is handed to the player chopping or mining it, so the hits land at once instead of after a round trip. Only resources: building pieces, ships, carts, chests and creatures are never moved. Off until the A/B.");
        }

        private static bool Active
        {
            get { return ConfigEnabled != null && ConfigEnabled.Value && ZNet.instance != null && ZNet.instance.IsDedicated(); }
        }

        internal static void Observe(ZRoutedRpc.RoutedRPCData data)
        {
            if (data == null || data.m_methodHash != s_damageHash || data.m_targetZDO.IsNone() || !Active) return;
            // When full, the oldest queued hit is dropped; the new one is always kept.
            if (s_pending.Count >= MaxPending) { s_pending.Dequeue(); s_dropped++; }
            s_pending.Enqueue(new Pending
            {
                Zdo = data.m_targetZDO,
                Hitter = data.m_senderPeerID,
                At = Time.realtimeSinceStartupAsDouble,
            });
        }

        internal static void Tick(ZDOMan man)
        {
            // With nothing queued and nothing remembered there is no work. The 30 s log timer does
            // not advance in this case either.
            if (s_pending.Count == 0 && s_movedAt.Count == 0) return;
            // Queued hits are discarded when the feature is off; the move memory is kept and ages
            // out later.
            if (!Active || man == null) { s_pending.Clear(); return; }

            double now = Time.realtimeSinceStartupAsDouble;
            long mySession = ZDOMan.GetSessionID();
            // Hits are queued in arrival order, so the first one still too young ends the loop;
            // every hit behind it is younger.
            while (s_pending.Count > 0 && now - s_pending.Peek().At >= SettleSeconds)
            {
                Pending p = s_pending.Dequeue();
                ZDO zdo = man.GetZDO(p.Zdo);
                // Objects that are gone, invalid or not persistent are skipped without being
                // counted.
                if (zdo == null || !zdo.IsValid() || !zdo.Persistent) continue;
                if (!IsResource(zdo.GetPrefab())) { s_skippedNotResource++; continue; }
                // A resource marked in use keeps its owner.
                if (GhostOwner.InUse(zdo)) continue;
                long owner = zdo.GetOwner();
                if (owner == p.Hitter || owner == 0L) continue; // already there, or nobody holds it
                if (owner == mySession) { s_skippedOwnerServer++; continue; } // held by the server itself

                double lastMove;
                if (s_movedAt.TryGetValue(p.Zdo, out lastMove) && now - lastMove < DwellSeconds)
                { s_skippedDwell++; continue; } // taken here in the last few seconds; no sloshing

                ZNetPeer peer = ZNet.instance.GetPeer(p.Hitter);
                if (peer == null || !peer.IsReady()) continue; // gone between the hit and now

                // The server's copy is pushed out before the owner changes, as GhostOwner does for
                // ships.
                man.ForceSendZDO(zdo.m_uid);
                zdo.SetOwner(p.Hitter);
                s_movedAt[p.Zdo] = now;
                s_moved++;
                if (!s_said)
                {
                    s_said = true;
                    LoggerOptions.LogInfo("[ResourceOwner] first resource handed to the player hitting it (" + PrefabName(zdo) + " to " + peer.m_playerName + ")");
                }
            }

            if (s_movedAt.Count > MaxDwell) Prune(now);

            if (now >= s_nextLog)
            {
                // s_nextLog starts at 0, so the first pass only arms the timer and the first
                // report comes 30 s later.
                if (s_nextLog > 0 && LoggerOptions.DebugEnabled && (s_moved + s_skippedOwnerServer + s_skippedDwell + s_dropped) > 0)
                    LoggerOptions.LogDebug("[ResourceOwner] last 30 s: " + s_moved + " resource(s) handed to the player hitting them; skipped "
                        + s_skippedOwnerServer + " server-owned, " + s_skippedDwell + " moved in the last "
                        + DwellSeconds.ToString("0") + " s, " + s_skippedNotResource + " hit(s) on non-resources; "
                        + s_dropped + " pending dropped (cap " + MaxPending + ")");
                s_dropped = s_skippedNotResource = s_skippedDwell = s_skippedOwnerServer = s_moved = 0;
                s_nextLog = now + 30.0;
                // Expired moves are also cleared on the 30 s cadence, even below the cap.
                if (s_movedAt.Count > 0) Prune(now);
            }
        }

        private static void Prune(double now)
        {
            s_prune.Clear();
            foreach (KeyValuePair<ZDOID, double> kv in s_movedAt)
                if (now - kv.Value >= DwellSeconds) s_prune.Add(kv.Key);
            for (int i = 0; i < s_prune.Count; i++) s_movedAt.Remove(s_prune[i]);
            s_prune.Clear();
        }

        private static bool IsResource(int hash)
        {
            bool isResource;
            if (s_isResource.TryGetValue(hash, out isResource)) return isResource;
            isResource = false;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            if (prefab != null)
            {
                // Any of these components disqualifies a prefab, even one that also has a resource
                // component: a prefab with both Destructible and WearNTear is not a resource.
                bool other = prefab.GetComponent<WearNTear>() != null || prefab.GetComponent<Character>() != null
                             || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null
                             || prefab.GetComponent<Container>() != null || prefab.GetComponent<Piece>() != null;
                isResource = (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null
                       || prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null
                       || prefab.GetComponent<Destructible>() != null) && !other;
                s_isResource[hash] = isResource;
            }
            return isResource;
        }

        private static string PrefabName(ZDO zdo)
        {
            // If ZNetScene.instance is null, the exception is caught and "?" is returned. An
            // unknown hash falls back to its number.
            try { GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab()); return prefab != null ? prefab.name : zdo.GetPrefab().ToString(); }
            catch { return "?"; }
        }

        internal static void OnShutdown()
        {
            // The prefab cache is cleared as well, so the next session classifies prefabs afresh.
            s_pending.Clear();
            s_movedAt.Clear();
            s_isResource.Clear();
        }
    }
}
