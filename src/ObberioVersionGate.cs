/*
 * Tracks, for each connected peer keyed by uid, whether it speaks the same OBBERIO wire protocol,
 * using a hello RPC that carries a version string, a protocol number and two server mode flags.
 * OnZNetStart clears all state and registers the hello and refusal RPCs. Tick then runs a server
 * or client sweep at most every half second, which sends hellos and applies the time-outs. Every
 * verdict, whether from a sweep or from RPC_Hello, goes through Decide, which stores it, logs it
 * once per change and, on a server with the refuse setting on, schedules a delayed disconnect. A
 * client also picks up the host's simulation and homestead flags from the server's hello.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Per-peer verdicts keyed by m_uid. A peer counts as Matched only after its hello names
    /// WireProtocol, so OBBERIO wire paths stay off until a hello arrives.
    /// </summary>
    public static class ObberioVersionGate
    {
        /// <summary>
        /// Only this number decides a match. A peer whose hello carries protocol 2 becomes Matched
        /// even if its version string differs from Ours.
        /// </summary>
        internal const int WireProtocol = 2;

        /// <summary>
        /// Null until InitConfig runs. Every read checks for null first, so an unbound entry acts
        /// like false.
        /// </summary>
        public static ConfigEntry<bool> ConfigRefuseMismatched;

        private const string HelloRpc = "OBBERIO_VersionHello";
        private const string RefusedRpc = "OBBERIO_VersionRefused";
        /// <summary>
        /// Because sweeps are throttled to this period, each time-out below can fire up to half a
        /// second late.
        /// </summary>
        private const double SweepSeconds = 0.50;
        // Client: a hello from the server is expected within this long of its
        // connection opening -> otherwise treat as an OBBERIO before 1.5.31
        private const double OlderObberioSeconds = 30.0;
        // Server: a ready peer sending no hello within this long is no OBBERIO
        private const double NoObberioSeconds = 15.0;
        // Server: an echoing peer sending no hello within this long is an OBBERIO
        // before 1.5.31 (it only ever learns about connections via the echo)
        private const double ServerHelloSeconds = 30.0;
        /// <summary>
        /// The client resends its hello every 2 s within a 60 s window, which starts at the first
        /// sweep that finds the server Unknown, giving about 30 sends.
        /// </summary>
        private const double GreetIntervalSeconds = 2.0;
        private const double GreetWindowSeconds = 60.0;
        /// <summary>
        /// The gap between sending the refusal RPC to a peer and the disconnect that SweepServer
        /// performs.
        /// </summary>
        private const double RefuseDelaySeconds = 2.0;

        /// <summary>
        /// IsMatched returns true only for Matched, so each of the other three states leaves the
        /// peer on vanilla paths.
        /// </summary>
        internal enum State
        {
            Unknown = 0,   // waiting for the hello
            Matched = 1,   // same OBBERIO wire protocol: OBBERIO wire paths stay on
            Mismatched = 2,// other (or missing) wire protocol: vanilla paths
            NoObberio = 3      // server side only: confirmed not running OBBERIO
        }

        /// <summary>
        /// One record per uid, created on demand by Entry and then updated by the sweeps, RPC_Hello
        /// and Decide.
        /// </summary>
        private sealed class PeerVersion
        {
            public State State;      // Mismatched also covers "no hello at all"
            public string Version;
            /// <summary>
            /// A value of 0 means no readable hello: time-out verdicts and unreadable packets both
            /// record 0.
            /// </summary>
            public int Protocol;
            public double ReadySince;  // server: when the peer became ready
            public double EchoSince;   // when connection evidence was seen
            /// <summary>
            /// RPC_Hello replies only while this is false, so two sides exchange at most one reply
            /// each instead of bouncing hellos back and forth.
            /// </summary>
            public bool HelloSent;
            /// <summary>
            /// Lets Decide skip logging and side effects when the same verdict is repeated.
            /// </summary>
            public bool Reported;
            public double RefuseAt;    // > 0 while a delayed refusal is pending
        }

        private static readonly Dictionary<long, PeerVersion> s_peers =
            new Dictionary<long, PeerVersion>();
        /// <summary>
        /// Peers are gathered here during the loop over GetPeers and disconnected only after it
        /// finishes, so the peer list is not changed while it is being enumerated.
        /// </summary>
        private static readonly List<ZNetPeer> s_refuseNow = new List<ZNetPeer>();
        private static double s_nextSweep;

        private static bool s_isServer;
        /// <summary>
        /// Zero means the server has not been heard yet. Once set, it starts the 30 s time-out in
        /// SweepClient.
        /// </summary>
        private static double s_serverEchoSince;   // client: when we heard the server

        private static double s_nextGreet;         // client: greeting repeats
        private static double s_greetUntil;        //         ... for this long

        private static string s_pendingHud;
        private static bool s_pendingHudNow;       // show with no Player/Hud needed

        // What the host's modes mean for this dedicated server's own simulation.
        // Server copies are read where the simulation starts; client copies arrive
        // in the host's hello.
        private static bool s_serverSimulation;    // a mode swaps vanilla behaviour
        private static bool s_serverHomesteads;    // homestead areas available
        /// <summary>
        /// Only limits the flag debug log to the first hello. It is reset together with the other
        /// client fields.
        /// </summary>
        private static bool s_serverFlagsKnown;

        // On the server the live values are used; a client copy reflects the
        // host's hello.
        internal static bool ServerSimulationActive => s_isServer ? ServerAuthorityPatches.SimulationActive : s_serverSimulation;
        internal static bool ServerHomesteadsAvailable => s_isServer ? CompanionKeepAlive.HomesteadsAvailable : s_serverHomesteads;

        /// <summary>
        /// Sent in every hello and compared in ReportOnServer; the version alone never decides a
        /// verdict.
        /// </summary>
        private static string Ours => "1.6.112";

        public static void InitConfig(ConfigFile config)
        {
            // Defaults to false, so mismatched clients are only logged, not kicked.
            ConfigRefuseMismatched = config.Bind("13 - Compatibility", "Refuse Mismatched OBBERIO Clients", false,
                Cfg.Basic("Kicks players whose OBBERIO version differs from the server's. Players without OBBERIO can still join."));
        }

        internal static bool IsMatched(ZNetPeer peer)
        {
            // A uid with no entry yet gives false, which keeps wire paths off until a hello
            // arrives.
            return peer != null && s_peers.TryGetValue(peer.m_uid, out var pv) && pv.State == State.Matched;
        }

        internal static void OnZNetStart()
        {
            // Captured once here for RPC_Hello and Decide, whereas Tick asks net.IsServer() on
            // every call.
            s_isServer = ZNet.instance != null && ZNet.instance.IsServer();
            s_peers.Clear();
            s_refuseNow.Clear();
            ResetClientSide();
            // State is cleared even when no routed RPC instance exists. In that case no handlers
            // are registered and no hello can arrive.
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZPackage>(HelloRpc, RPC_Hello);
            ZRoutedRpc.instance.Register<string>(RefusedRpc, RPC_Refused);
        }

        internal static void OnDisconnect(ZNetPeer peer)
        {
            if (peer == null) return;
            s_peers.Remove(peer.m_uid);
            // Losing the server peer resets the greeting window, echo timer and host flags, so the
            // next connection starts over.
            if (peer.m_server) ResetClientSide();
        }

        internal static void OnShutdown()
        {
            s_peers.Clear();
            s_refuseNow.Clear();
            ResetClientSide();
        }

        private static void ResetClientSide()
        {
            s_serverEchoSince = 0;
            s_nextGreet = 0;
            s_greetUntil = 0;
            s_pendingHud = null;
            s_pendingHudNow = false;
            s_serverFlagsKnown = false;
            s_serverHomesteads = false;
            s_serverSimulation = false;
        }

        internal static void NoteServerEcho()
        {
            // Only the first echo counts; later calls keep the original time.
            if (s_serverEchoSince == 0) s_serverEchoSince = Time.realtimeSinceStartupAsDouble;
        }

        // ---- periodic sweep ----

        internal static void Tick(ZNet net)
        {
            if (net == null) return;
            var now = Time.realtimeSinceStartupAsDouble;
            if (now >= s_nextSweep)
            {
                s_nextSweep = now + SweepSeconds;
                if (net.IsServer()) SweepServer(net, now);
                else SweepClient(net, now);
            }
            // Runs on every call, not only on sweep ticks, so a queued message appears as soon as
            // the HUD conditions allow.
            ShowPendingHud();
        }

        private static void SweepServer(ZNet net, double now)
        {
            foreach (var peer in net.GetPeers())
            {
                // Unready peers and uid 0 are skipped, so a peer's ReadySince starts at the first
                // sweep that finds it ready.
                if (peer == null || peer.m_uid == 0 || !peer.IsReady()) continue;
                var pv = Entry(peer.m_uid, now);
                // Matched and Mismatched are left alone by sweeps; only a later hello through
                // RPC_Hello can change them.
                if (pv.State == State.Unknown || pv.State == State.NoObberio)
                {
                    if (ConnectionEcho.HasObberio(peer))
                    {
                        // An echo that arrives after a NoObberio verdict revives the peer to Unknown
                        // and clears Reported, so the next verdict is logged again.
                        if (pv.EchoSince == 0)
                        {
                            pv.EchoSince = now;
                            if (pv.State == State.NoObberio) { pv.State = State.Unknown; pv.Reported = false; }
                        }
                        // The server sends its own hello once per entry, after the first echo.
                        if (!pv.HelloSent)
                        {
                            pv.HelloSent = true;
                            SendHello(peer);
                        }
                        // For example, an echo seen at t=10 with no hello by t=40.5 yields
                        // Mismatched with protocol 0, which the refuse setting never kicks.
                        if (pv.State == State.Unknown && now - pv.EchoSince > ServerHelloSeconds)
                            Decide(peer, pv, State.Mismatched, "older than " + Ours, 0);
                    }
                    else if (pv.State == State.Unknown && now - pv.ReadySince > NoObberioSeconds)
                    {
                        // A ready peer with no echo and no hello for 15 s is taken as running no
                        // OBBERIO.
                        Decide(peer, pv, State.NoObberio, null, 0);
                    }
                }
                // Checked in every state, so a refusal scheduled by a Mismatched hello fires 2 s
                // later. A Matched verdict before then clears RefuseAt and cancels it.
                if (pv.RefuseAt > 0 && now >= pv.RefuseAt) s_refuseNow.Add(peer);
            }
            foreach (var peer in s_refuseNow)
            {
                LoggerOptions.LogWarning("[Version] disconnecting " + NameOf(peer)
                                         + ": 'Refuse Mismatched OBBERIO Clients' is on.");
                net.Disconnect(peer);
            }
            s_refuseNow.Clear();
        }

        private static void SweepClient(ZNet net, double now)
        {
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return;
            ZNetPeer server = null;
            foreach (var peer in net.GetPeers())
            {
                // The first peer flagged as the server is taken.
                if (peer == null || !peer.m_server) continue;
                server = peer;
                break;
            }
            if (server == null || server.m_uid == 0) return;
            var pv = Entry(server.m_uid, now);
            // Once the server has a verdict, greeting and time-outs stop. A later hello can still
            // change the verdict through RPC_Hello.
            if (pv.State != State.Unknown) return;

            if (s_greetUntil == 0) s_greetUntil = now + GreetWindowSeconds;
            if (now >= s_nextGreet && now < s_greetUntil)
            {
                s_nextGreet = now + GreetIntervalSeconds;
                pv.HelloSent = true;
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, HelloRpc, BuildHello());
            }
            // If NoteServerEcho is never called, this time-out never fires and the server stays
            // Unknown.
            if (s_serverEchoSince > 0 && now - s_serverEchoSince > OlderObberioSeconds)
                Decide(server, pv, State.Mismatched, "older than " + Ours, 0);
        }

        // ---- hello + verdict ----

        private static PeerVersion Entry(long uid, double now)
        {
            if (!s_peers.TryGetValue(uid, out var pv))
            {
                // On the server, creation happens at the first ready sweep, so ReadySince is when
                // the peer became ready. Elsewhere it is simply the creation time.
                pv = new PeerVersion { ReadySince = now };
                s_peers[uid] = pv;
            }
            return pv;
        }

        private static ZPackage BuildHello()
        {
            var pkg = new ZPackage();
            // The write order is string, int, bool, bool, and RPC_Hello reads in that same order.
            // A client always writes false for both flags, and only clients read them.
            pkg.Write(Ours);
            pkg.Write(WireProtocol);
            var serverSide = ZNet.instance != null && ZNet.instance.IsServer();
            pkg.Write(serverSide && ServerAuthorityPatches.SimulationActive);
            pkg.Write(serverSide && CompanionKeepAlive.HomesteadsAvailable);
            return pkg;
        }

        private static void SendHello(ZNetPeer peer)
        {
            if (ZRoutedRpc.instance == null || peer == null) return;
            // A server peer is addressed as 0, any other peer by its uid.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_server ? 0L : peer.m_uid, HelloRpc, BuildHello());
        }

        private static void RPC_Hello(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || pkg == null) return;
            var peer = ZNet.instance.GetPeer(sender);
            // Hellos from senders with no known peer are ignored.
            if (peer == null) return;
            string version;
            int protocol;
            try
            {
                version = pkg.ReadString();
                protocol = pkg.ReadInt();
                // client side: what the host's modes mean for this server
                // (an OBBERIO without the mode flags sends none of these)
                if (!s_isServer && peer.m_server && pkg.GetPos() < pkg.Size())
                {
                    s_serverSimulation = pkg.ReadBool();
                    s_serverHomesteads = pkg.ReadBool();
                    if (!s_serverFlagsKnown)
                        LoggerOptions.LogDebug("[Version] server flags: Server-Side Simulation "
                                               + (s_serverSimulation ? "on" : "off")
                                               + ", homestead areas "
                                               + (s_serverHomesteads ? "available" : "not available"));
                    s_serverFlagsKnown = true;
                }
            }
            catch
            {
                // A failed read anywhere, including in the flag bools after the protocol was read,
                // gives protocol 0. This yields Mismatched, which is reported as "no hello" and
                // never refused.
                version = "unreadable";
                protocol = 0;
            }
            var pv = Entry(peer.m_uid, Time.realtimeSinceStartupAsDouble);
            if (!pv.HelloSent)
            {
                pv.HelloSent = true;
                SendHello(peer);
            }
            bool matched = protocol == WireProtocol;
            // For example, a hello with version "1.6.100" and protocol 2 becomes Matched, and the
            // server logs a warning that the versions differ.
            Decide(peer, pv, matched ? State.Matched : State.Mismatched, version, protocol);
        }

        private static void RPC_Refused(long sender, string message)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            // Only the server may deliver a refusal, and empty messages are dropped.
            if (peer == null || !peer.m_server || string.IsNullOrEmpty(message)) return;
            LoggerOptions.LogWarning("[Version] " + message);
            s_pendingHud = message;
            // Setting this flag lets the message show without a local player, because a disconnect
            // follows shortly.
            s_pendingHudNow = true;
        }

        private static void Decide(ZNetPeer peer, PeerVersion pv, State state, string version, int protocol)
        {
            var previous = pv.State;
            // A change in state, version or protocol counts. An unreported entry is handled even
            // when nothing changed.
            bool changed = previous != state || pv.Version != version || pv.Protocol != protocol;
            pv.State = state;
            pv.Version = version;
            pv.Protocol = protocol;
            if (!changed && pv.Reported) return;
            pv.Reported = true;
            // Only a transition out of Matched calls RemovePeer_Postfix; a first verdict from
            // Unknown never does.
            if (previous == State.Matched && state != State.Matched)
                ZDODeltaPatches.RemovePeer_Postfix(peer);

            // For example, version "1.5.40" with protocol 1 shows as "1.5.40 (wire 1)". Protocol 0
            // or 2 shows the bare version, which is null for a NoObberio verdict.
            var shown = protocol != 0 && protocol != WireProtocol
                ? string.Format("{0} (wire {1})", version, protocol)
                : version;
            if (s_isServer) ReportOnServer(peer, pv, state, shown);
            else ReportOnClient(state, shown, protocol);

            if (state == State.Matched)
            {
                // A match cancels any pending refusal before CompressionGroup is notified.
                pv.RefuseAt = 0;
                CompressionGroup.OnPeerVersionMatched(peer);
            }
        }

        private static void ReportOnServer(ZNetPeer peer, PeerVersion pv, State state, string shown)
        {
            var name = NameOf(peer);
            switch (state)
            {
                case State.Matched:
                    // Equal to Ours only when the versions match, since a matched protocol adds no
                    // wire suffix.
                    if (shown != Ours)
                        LoggerOptions.LogWarning("[Version] peer " + name + " runs OBBERIO " + shown
                                                 + ", this server " + Ours + ": same wire protocol, so OBBERIO wire paths stay on; update both to match.");
                    else
                        LoggerOptions.LogDebug("[Version] peer " + name + " runs OBBERIO " + shown
                                               + ", same as this server: OBBERIO wire paths on for this peer.");
                    break;
                case State.NoObberio:
                    LoggerOptions.LogDebug("[Version] peer " + name + " has no OBBERIO: plain vanilla, as always.");
                    break;
                case State.Mismatched:
                    if (pv.Protocol != 0)
                        LoggerOptions.LogWarning("[Version] peer " + name + " runs OBBERIO " + shown
                                                 + " vs server " + Ours + ": OBBERIO wire paths OFF for this peer (plain vanilla)");
                    else
                        LoggerOptions.LogDebug(string.Format(
                            "[Version] peer {0} runs OBBERIO but sent no version hello in {1:0} s (an OBBERIO before 1.5.31, or still loading): ",
                            name, ServerHelloSeconds) + "plain vanilla for this peer until its hello arrives.");
                    // Protocol 0 means the verdict came from a time-out or an unreadable hello, so
                    // the setting only logs it.
                    if (pv.Protocol == 0)
                    {
                        // no hello yet: never refused by the setting, a late
                        // hello naming another wire protocol still is
                        if (ConfigRefuseMismatched != null && ConfigRefuseMismatched.Value)
                            LoggerOptions.LogDebug("[Version] " + name
                                + ": no hello yet, not refused (only a hello naming another wire protocol is).");
                    }
                    else if (ConfigRefuseMismatched != null && ConfigRefuseMismatched.Value && pv.RefuseAt == 0)
                    {
                        // The condition RefuseAt == 0 sends the message and schedules the kick
                        // only once per peer. SweepServer then disconnects the peer after
                        // RefuseDelaySeconds.
                        var message = "LanmeVioNetworking version mismatch: server " + Ours
                                      + ", you " + shown + " — this server refuses mismatched OBBERIO clients; update to match.";
                        if (ZRoutedRpc.instance != null)
                            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RefusedRpc, message);
                        pv.RefuseAt = Time.realtimeSinceStartupAsDouble + RefuseDelaySeconds;
                    }
                    break;
            }
        }

        private static void ReportOnClient(State state, string shown, int protocol)
        {
            switch (state)
            {
                case State.Matched:
                    LoggerOptions.LogDebug("[Version] the server runs OBBERIO " + shown
                                           + ", same as this client: OBBERIO wire paths on.");
                    break;
                case State.Mismatched:
                    // Only a real hello naming another protocol queues a HUD message; a time-out
                    // verdict is just logged.
                    if (protocol != 0)
                    {
                        LoggerOptions.LogWarning("[Version] the server runs OBBERIO " + shown
                                                 + " vs this client " + Ours + ": OBBERIO wire paths OFF with this server (plain vanilla).");
                        // s_pendingHudNow stays false, so this message waits until a local player
                        // exists.
                        s_pendingHud = "LanmeVioNetworking version mismatch: server " + shown
                                       + ", you " + Ours + " — update to match";
                    }
                    else
                        LoggerOptions.LogDebug(string.Format(
                            "[Version] the server runs OBBERIO but sent no version hello in {0:0} s (an OBBERIO before 1.5.31): ",
                            OlderObberioSeconds) + "plain vanilla with this server until its hello arrives.");
                    break;
            }
        }

        private static void ShowPendingHud()
        {
            if (s_pendingHud == null || MessageHud.instance == null) return;
            // Without the "now" flag, the message waits for a local player. It also waits while
            // the user has hidden the HUD.
            if (!s_pendingHudNow && Player.m_localPlayer == null) return;
            if (Hud.IsUserHidden()) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, s_pendingHud, 0, null, false, true);
            // The message is shown once and then cleared.
            s_pendingHud = null;
            s_pendingHudNow = false;
        }

        private static string NameOf(ZNetPeer peer)
        {
            if (peer == null) return "unknown";
            // Falls back to the uid when the player name is empty.
            return string.IsNullOrEmpty(peer.m_playerName) ? peer.m_uid.ToString() : peer.m_playerName;
        }
    }
}
