using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Portal Ahead: while a player stands at a connected portal (or steps into one), the
    /// server appends the terrain and solid objects around the portal's far end to that
    /// player's own sync list in spare bandwidth, so arriving is faster. A promise ends when
    /// the player is near the far end, when its hold runs out, or when nothing is left to send.
    /// Default OFF.
    /// </summary>
    [HarmonyPatch]
    public static class PortalAhead
    {
        public static ConfigEntry<bool> ConfigEnabled;
        public static ConfigEntry<bool> ConfigOnUse;

        private const string AskRpc = "OBBERIO_PortalAhead";
        private const string UseRpc = "OBBERIO_PortalUse";
        private const float NearMetres = 30f;  // player this close to one of those portals
        private const float NearSlackMetres = 5f;
        private const float AskEverySeconds = 2f; // standing at a portal re-asks every 2 s
        private const float HoldSeconds = 8f; // safety net if the arrival is never seen
        private const float MinAskGapSeconds = 1f; // server-side floodgate for proximity asks
        private const float UseHoldSeconds = 15f; // the use promise's own deadline
        private const float MinUseGapSeconds = 2f; // server-side floodgate for use asks
        private const int MaxAppendPerList = 128; // bounds the objects appended to one sync list

        private static float s_nextAsk;
        private static bool s_clientSaid;
        private static int s_asksSent;

        // When this process last sent a use ask, and when the local player last actually started a portal teleport.
        private static float s_useAskAt = -100f;
        private static float s_lastPortalUseAt = -100f;

        private static ZDOID s_askedPortal = ZDOID.None;
        /// <summary>
        /// Keyed by peer uid, so a player holds at most one promise and a newer accepted ask
        /// replaces it.
        /// </summary>
        private static readonly Dictionary<long, Ahead> s_ahead = new Dictionary<long, Ahead>();
        private static readonly List<long> s_gone = new List<long>();

        /// <summary>
        /// A value type, so any change must be written back into s_ahead to take effect.
        /// </summary>
        private struct Ahead
        {
            public Vector3 Target; // the far end of the portal
            public float Until;     // own deadline: the proximity hold or the use hold
            public float LastAsk;   // floodgate clock for proximity asks
            public float LastUse;   // floodgate clock for use asks
            public bool FromUse;    // THIS promise is the use one (drives which deadline and which floodgate)
            public ZDOID Portal;    // the portal that was asked for
        }

        public static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("04 - Networking", "Send Portal Destination Early", false, Cfg.Adv("While a player stands at a connected portal, the server starts sending the floors and buildings at its other end in spare bandwidth, so arriving is faster. Needs this on the server and the player. Off until measured."));
            ConfigOnUse = config.Bind("04 - Networking", "Send Portal Destination On Use", false, Cfg.Adv("When a player steps into a connected portal, the server starts sending the floors and buildings at its other end at once, in spare bandwidth, during the loading screen. Needs this on the server and the player. Off until measured."));
        }

        private static bool On { get { return ConfigEnabled != null && ConfigEnabled.Value; } }
        private static bool UseOn { get { return ConfigOnUse != null && ConfigOnUse.Value; } }

        /// <summary>Whether the local player started a portal teleport at the given instant.</summary>
        internal static bool TripWasPortal(float tripStart)
        {
            // The half-second window matches a trip start taken in the same unscaled clock. The
            // -100 start and reset values keep it false until a real use.
            return Mathf.Abs(s_lastPortalUseAt - tripStart) < 0.5f;
        }

        /// <summary>Whether a use ask was sent at the given instant.</summary>
        internal static bool UseAskSentFor(float tripStart)
        {
            return Mathf.Abs(s_useAskAt - tripStart) < 0.5f;
        }

        // Hashes of the prefabs that carry a TeleportWorld, scanned incrementally as the prefab list grows.
        private static readonly HashSet<int> s_portalPrefabs = new HashSet<int>();
        private static int s_portalScanned;

        // ---------------- client side: who is walking into a portal ----------------

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        [HarmonyPrefix]
        private static void OnPortalUsePrefix(Player player, out bool __state)
        {
            // IsTeleporting is read BEFORE the game sets it, so only a genuine use by the local player counts.
            __state = player != null && player == Player.m_localPlayer && !player.IsTeleporting();
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        [HarmonyPostfix]
        private static void OnPortalUse(TeleportWorld __instance, Player player, bool __state)
        {
            // __state is false unless the prefix saw a local player not yet teleporting.
            // IsTeleporting being true now means the game actually started the trip.
            if (!__state || __instance == null || player == null || !player.IsTeleporting())
                return;
            float now = Time.unscaledTime;
            // This is recorded before any toggle or server check, so TripWasPortal works even when
            // the use ask is off or this process is the server.
            s_lastPortalUseAt = now;
            // Only a client asks. A host's own portal use is recorded above but never sent.
            if (!UseOn || ZNet.instance == null || ZNet.instance.IsServer())
                return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null || zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                return;
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            if (sp == null || !ObberioVersionGate.IsMatched(sp))
                return;
            ZRpc rpc = ZNet.instance.GetServerRPC();
            if (rpc == null)
                return;
            rpc.Invoke(UseRpc, zdo.m_uid);
            s_useAskAt = now;
            s_asksSent++;
            Proof();
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.UpdatePortal))]
        [HarmonyPostfix]
        private static void OnPortalTick(TeleportWorld __instance)
        {
            if (!On || __instance == null || ZNet.instance == null || ZNet.instance.IsServer())
                return;
            Player me = Player.m_localPlayer;
            if (me == null || me.IsTeleporting())
                return;
            // The client asks only within 30 m. The server re-checks distance itself with its own
            // view of the player.
            if ((me.transform.position - __instance.transform.position).sqrMagnitude > NearMetres * NearMetres)
                return;
            ZNetView nv = __instance.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null || zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                return;
            float now = Time.unscaledTime;
            // A worked case of the two gates: an ask at 10 s sets the next ask to 12 s, so the
            // same portal waits until 12 s, while a different portal may ask from 11 s, one
            // MinAskGapSeconds after the last ask.
            if (zdo.m_uid == s_askedPortal && now < s_nextAsk)
                return;
            // A different portal may ask sooner, but not before the minimum gap since the last ask.
            if (zdo.m_uid != s_askedPortal && now < s_nextAsk - (AskEverySeconds - MinAskGapSeconds))
                return;
            ZNetPeer sp = ZNet.instance.GetServerPeer();
            if (sp == null || !ObberioVersionGate.IsMatched(sp))
                return;
            ZRpc rpc = ZNet.instance.GetServerRPC();
            if (rpc == null)
                return;
            rpc.Invoke(AskRpc, zdo.m_uid);
            s_askedPortal = zdo.m_uid;
            s_nextAsk = now + AskEverySeconds;
            s_asksSent++;
            if (!s_clientSaid)
            {
                s_clientSaid = true;
                LoggerOptions.LogInfo("[PortalAhead] asked the server to start sending this portal's destination while you stand here.");
            }
            Proof();
        }

        // ---------------- server side: the promise and the one-caller drain ----------------

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        [HarmonyPostfix]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            if (__instance == null || !__instance.IsServer() || peer == null || peer.m_rpc == null)
                return;
            // The handlers are registered per connection and only on the server, so clients never
            // answer these RPCs.
            peer.m_rpc.Register<ZDOID>(AskRpc, OnAsk);
            peer.m_rpc.Register<ZDOID>(UseRpc, OnUse);
        }

        private static void OnAsk(ZRpc rpc, ZDOID portalId)
        {
            Accept(rpc, portalId, false);
        }

        private static void OnUse(ZRpc rpc, ZDOID portalId)
        {
            Accept(rpc, portalId, true);
        }

        /// <summary>The shared door for the proximity ask and the use ask: the ZDO must be a known, connected portal near the
        /// asking player, with its far end outside the player's own area. The two differ only in which floodgate and which deadline apply.</summary>
        private static void Accept(ZRpc rpc, ZDOID portalId, bool fromUse)
        {
            // The handshake gate runs before anything else, so an unaccepted peer costs no lookups
            // and is not counted as refused.
            if (!HandshakeSafety.PeerGate.Accepted(rpc, fromUse ? "PortalAhead use" : "PortalAhead ask"))
                return;
            // Each ask kind obeys its own toggle, so the use ask works with the proximity feature
            // off and the other way round.
            if (!(fromUse ? UseOn : On) || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
                return;
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);
            if (peer == null || !peer.IsReady())
                return;
            float now = Time.unscaledTime;
            bool had = s_ahead.TryGetValue(peer.m_uid, out Ahead prev);
            // The floodgates apply only when a promise exists. A peer's first ask of either kind
            // is never rate-limited.
            if (had && !fromUse && now - prev.LastAsk < MinAskGapSeconds)
            {
                s_refused++;
                return;
            }
            if (had && fromUse && now - prev.LastUse < MinUseGapSeconds)
            {
                s_refused++;
                return;
            }
            ScanPortalPrefabs();
            ZDO portal = ZDOMan.instance.GetZDO(portalId);
            // Only ZDOs whose prefab hash belongs to a portal prefab are served, so an arbitrary
            // ZDOID from a client is refused here.
            if (portal == null || !s_portalPrefabs.Contains(portal.GetPrefab()))
            {
                s_refused++;
                return;
            }
            Vector3 pos = PeerRefPos.LiveRefPos(peer);
            // This leaves 5 m of slack over the client's 30 m trigger, so a player who moved a
            // little since asking is not refused.
            float near = NearMetres + NearSlackMetres;
            Vector3 d = pos - portal.GetPosition();
            if (d.sqrMagnitude > near * near)
            {
                s_refused++; // the asked portal must be the one by the player's feet now
                return;
            }
            // A portal with no connection yields a None id, which finds no ZDO and is refused
            // below.
            ZDO far = ZDOMan.instance.GetZDO(portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            if (far == null)
            {
                s_refused++; // not connected
                return;
            }
            Vector3 farPos = far.GetPosition();
            Vector2s farZone = ZoneSystem.GetZone(farPos);
            Vector2s mine = ZoneSystem.GetZone(pos);
            if (Mathf.Abs(farZone.x - mine.x) <= 2 && Mathf.Abs(farZone.y - mine.y) <= 2)
            {
                // the far end is in the player's own area: nothing to send early
                s_refused++;
                return;
            }
            // a proximity ask never replaces a live use promise
            if (!fromUse && had && prev.FromUse && now <= prev.Until)
            {
                s_refused++;
                return;
            }
            // A new promise keeps the other kind's floodgate clock from the old one, so
            // alternating use and proximity asks cannot reset each other's gap.
            s_ahead[peer.m_uid] = fromUse
                ? new Ahead { Target = farPos, Until = now + UseHoldSeconds, LastAsk = had ? prev.LastAsk : -100f, LastUse = now, FromUse = true, Portal = portalId }
                : new Ahead { Target = farPos, Until = now + HoldSeconds, LastAsk = now, LastUse = had ? prev.LastUse : -100f, FromUse = false, Portal = portalId };
            s_accepted++;
            if (fromUse)
                s_useAccepted++;
            if (!s_serverSaid)
            {
                s_serverSaid = true;
                LoggerOptions.LogInfo("[PortalAhead] first early send: " + (string.IsNullOrEmpty(peer.m_playerName) ? peer.m_uid.ToString() : peer.m_playerName) + " stands at a portal; its destination's floors and buildings go out in spare bandwidth.");
            }
        }

        /// <summary>The ONE caller. Runs after the game has built THIS peer's own sync list and appends the terrain, then the
        /// solid objects, around the portal's far end, up to MaxAppendPerList.</summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
        [HarmonyPostfix]
        private static void AfterSyncList(ZDOMan.ZDOPeer peer, List<ZDO> toSync)
        {
            // This runs for every peer's sync list, so the empty-dictionary check comes first to
            // keep the common case cheap.
            if (s_ahead.Count == 0 || peer == null || peer.m_peer == null || toSync == null)
                return;
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            float now = Time.unscaledTime;
            // Pruning runs only here and at most every 5 s, clearing promises that expired or
            // whose peer left and so will never get a sync list again.
            if (now >= s_nextPrune)
                Prune(now);
            if (!s_ahead.TryGetValue(peer.m_peer.m_uid, out Ahead ahead))
                return;
            // Turning the matching toggle off ends a running promise on its next sync list rather
            // than letting it run to its deadline.
            if (!(ahead.FromUse ? UseOn : On) || now > ahead.Until)
            {
                s_ahead.Remove(peer.m_peer.m_uid);
                return;
            }
            Vector2s zone = ZoneSystem.GetZone(ahead.Target);
            Vector2s mine = ZoneSystem.GetZone(PeerRefPos.LiveRefPos(peer.m_peer));
            // The far end falling within two zones on both axes of the player's live position is
            // taken as arrival, the same test Accept uses to refuse.
            if (Mathf.Abs(zone.x - mine.x) <= 2 && Mathf.Abs(zone.y - mine.y) <= 2)
            {
                s_ahead.Remove(peer.m_peer.m_uid); // the player has arrived at the far end
                s_arrived++;
                return;
            }
            s_scratch.Clear();
            s_terrain.Clear();
            s_solid.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ahead.Target), new SimulationDistance(1), s_scratch);
            for (int i = 0; i < s_scratch.Count; i++)
            {
                ZDO check = s_scratch[i];
                if (check.Type == ZDO.ObjectType.Terrain)
                {
                    // Objects the peer's own ShouldSend rejects are left out, so repeated calls
                    // add only what this peer still needs.
                    if (peer.ShouldSend(check))
                        s_terrain.Add(check);
                }
                else if (check.Type == ZDO.ObjectType.Solid && peer.ShouldSend(check))
                    s_solid.Add(check);
            }
            int taken = 0;
            // One counter spans both loops, so MaxAppendPerList caps terrain and solids together
            // and terrain wins. With 100 terrain and 50 solid objects, all 100 terrain and only 28
            // solids go out this call.
            for (int i = 0; i < s_terrain.Count && taken < MaxAppendPerList; i++, taken++)
                toSync.Add(s_terrain[i]); // terrain first
            for (int i = 0; i < s_solid.Count && taken < MaxAppendPerList; i++, taken++)
                toSync.Add(s_solid[i]); // then the buildings over it
            s_appended += taken;
            // Since MaxAppendPerList is above zero, this holds only when both lists came back
            // empty, which is when the promise ends for having nothing left to send.
            if (taken == 0 && s_terrain.Count == 0 && s_solid.Count == 0)
                s_ahead.Remove(peer.m_peer.m_uid);
            Proof();
        }

        private static void Prune(float now)
        {
            s_nextPrune = now + 5f;
            // Expired keys are collected first because entries cannot be removed from a dictionary
            // while it is being enumerated.
            s_gone.Clear();
            foreach (KeyValuePair<long, Ahead> kvp in s_ahead)
                if (now > kvp.Value.Until || ZNet.instance.GetPeer(kvp.Key) == null)
                    s_gone.Add(kvp.Key);
            for (int i = 0; i < s_gone.Count; i++)
                s_ahead.Remove(s_gone[i]);
        }

        private static void ScanPortalPrefabs()
        {
            List<GameObject> prefabs = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null;
            // The scan resumes at the first unscanned index, so each prefab is inspected once as
            // long as the list only grows.
            if (prefabs == null || prefabs.Count <= s_portalScanned)
                return;
            for (int i = s_portalScanned; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab != null && prefab.GetComponentInChildren<TeleportWorld>(true) != null)
                    s_portalPrefabs.Add(StringExtensionMethods.GetStableHashCode(prefab.name));
            }
            s_portalScanned = prefabs.Count;
        }

        /// <summary>Clears the per-world state so the next world starts fresh.</summary>
        internal static void OnShutdown()
        {
            s_ahead.Clear();
            s_portalPrefabs.Clear();
            s_portalScanned = 0;
            s_askedPortal = ZDOID.None;
            s_useAskAt = -100f;
            s_lastPortalUseAt = -100f;
        }

        // ---------------- Proof counters (30 s summary) ----------------

        private static bool s_serverSaid;
        private static int s_accepted;
        private static int s_refused;
        private static int s_appended;
        private static int s_arrived;
        private static int s_useAccepted; // the use ask's share of the accepted asks
        private static float s_nextProof;
        private static float s_nextPrune;

        private static readonly List<ZDO> s_scratch = new List<ZDO>();
        private static readonly List<ZDO> s_terrain = new List<ZDO>();
        private static readonly List<ZDO> s_solid = new List<ZDO>();

        // A debug summary at most once per 30 s: asks sent, accepted, refused, and objects appended early.
        private static void Proof()
        {
            float now = Time.unscaledTime;
            if (now < s_nextProof)
                return;
            s_nextProof = now + 30f;
            if (s_accepted + s_refused + s_appended + s_asksSent <= 0 || !LoggerOptions.DebugEnabled)
                return;
            LoggerOptions.LogDebug("[PortalAhead] last 30 s: asks sent " + s_asksSent
                + "; asks accepted " + s_accepted + " (of them at portal use " + s_useAccepted + "), refused " + s_refused + " (rate, not at a portal, not connected, same area, use hold running)"
                + "; objects sent early " + s_appended + "; stopped on arrival " + s_arrived
                + "; players being served " + s_ahead.Count);
            s_asksSent = s_accepted = s_refused = s_appended = s_arrived = s_useAccepted = 0;
        }
    }
}
