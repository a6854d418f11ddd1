/*
 * Tests the link between a dedicated server and its clients: the OBBERIO hello and its refusal,
 * the silent-peer window, the per-connection echo cap, repeated join messages, holding far idle
 * changes, and sending a portal's far end early. Raw plays a client that sends only what the test
 * tells it, over an in-memory socket pair. Run advances the worlds in 20 ms frames and pumps each
 * Raw's ZRpc so its replies are read. Spawn, Has and OnlyPeer activate a world first, because
 * ZDOMan.instance and ZNet.instance refer to whichever world is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    public class PeerLinkTests : PluginTest
    {
        // A test acting as a client over an in-memory connection: it sends only what the test makes it send.
        private sealed class Raw
        {
            public readonly ZRpc Rpc;
            public readonly long Uid;
            /// <summary>
            /// Every routed call the server sends to this connection, decoded, so a test can find a
            /// refusal by its method hash.
            /// </summary>
            public readonly List<ZRoutedRpc.RoutedRPCData> Routed = new List<ZRoutedRpc.RoutedRPCData>();
            /// <summary>
            /// Count of echo replies received, compared with the number of echoes sent.
            /// </summary>
            public int Answers;

            public Raw(World server, long uid)
            {
                // The server accepts one end of the in-memory pair as a new connection. This
                // object wraps the other end in its own ZRpc.
                ZSteamSocket.CreatePair(out ZSteamSocket mine, out ZSteamSocket theirs);
                server.Accept(theirs);
                Rpc = new ZRpc(mine);
                Uid = uid;
                // Routed calls from the server arrive as a ZPackage, which is decoded into
                // RoutedRPCData and kept in Routed.
                Rpc.Register<ZPackage>("RoutedRPC", (r, p) => { var d = new ZRoutedRpc.RoutedRPCData(); d.Deserialize(p); Routed.Add(d); });
                Rpc.Register<float>("OBBERIO_Echo", (r, t) => Answers++);
            }

            /// <summary>
            /// Writes a PeerInfo message in the field order the server reads: uid, name, position,
            /// ZDOID. The uid may differ from the constructor's, which the second-join test uses.
            /// </summary>
            public void Join(string name, long uid)
            {
                ZPackage p = new ZPackage();
                p.Write(uid);
                p.Write(name);
                p.Write(Vector3.zero);
                p.Write(ZDOID.None);
                Rpc.Invoke("PeerInfo", p);
            }

            public void Send(string method, params object[] args)
            {
                // A routed call is addressed by the stable hash of the method name, with this
                // connection's uid as the sender.
                var d = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = Uid, m_methodHash = method.GetStableHashCode() };
                // Packs args into the routed call's parameter package before the whole call is
                // wrapped in a RoutedRPC message.
                ZRpc.Serialize(null, d.m_parameters, args);
                ZPackage pkg = new ZPackage();
                d.Serialize(pkg);
                Rpc.Invoke("RoutedRPC", pkg);
            }
        }

        private static void Run(float seconds, params Raw[] raws)
        {
            // Frames are 20 ms. The 1e-4 slack keeps float drift from adding a frame, so Run(0.1f)
            // gives exactly five frames.
            for (float t = 0f; t < seconds - 1e-4f; t += 0.02f)
            {
                World.Frame();
                // No world pumps a Raw's ZRpc, so its incoming messages are processed here after
                // every frame.
                foreach (Raw r in raws) r.Rpc.Update();
            }
        }


        private static ZNetPeer OnlyPeer(World w)
        {
            w.Activate();
            // Single throws unless the active world has exactly one peer, so callers depend on a
            // single connection.
            return ZNet.instance.GetPeers().Single();
        }

        private static ZDO Spawn(World server, string prefab, Vector3 at, ZDO.ObjectType type = ZDO.ObjectType.Default)
        {
            server.Activate();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            zdo.Persistent = true;
            // The type stays Default unless given; the portal tests pass Solid for the far-end
            // pieces.
            zdo.Type = type;
            return zdo;
        }

        private static bool Has(World w, ZDO zdo)
        {
            w.Activate();
            // Looks in the world's ZDOMan, so this tells whether the object's data reached that
            // world, not whether an instance was built.
            return ZDOMan.instance.GetZDO(zdo.m_uid) != null;
        }

        [Fact]
        public void BothSidesReachMatchedAfterTheHello()
        {
            World server = World.StartDedicated();
            World client = World.StartClient(server);
            // Three seconds give both sides time to exchange the hello and an echo.
            World.Run(3f);
            Assert.True(ObberioVersionGate.IsMatched(OnlyPeer(server)));
            Assert.True(ObberioVersionGate.IsMatched(OnlyPeer(client)));
            // The echo's round trip over the in-memory link must come in under 100 ms.
            Assert.InRange(ConnectionEcho.RoundTripMs, 0f, 100f);
        }

        [Fact]
        public void AnotherWireProtocolIsMismatchedAndRefused()
        {
            // With sets the listed config entries for the body and puts them back afterwards.
            With(() =>
            {
                World server = World.StartDedicated();
                Raw raw = new Raw(server, 1001);
                raw.Join("other", 1001);
                // The join is processed first, so the hello comes from a named, known peer.
                Run(1f, raw);
                ZPackage hello = new ZPackage();
                // The hello fields are written in the order the gate reads them: a release string,
                // wire number 3 and two flags. A wire number that differs from the server's makes
                // the peer mismatched.
                hello.Write("9.9.9");
                hello.Write(3);
                hello.Write(false);
                hello.Write(false);
                raw.Send("OBBERIO_VersionHello", hello);
                Run(0.1f, raw);
                Assert.Single(LogLines("peer other runs OBBERIO 9.9.9 (wire 3) vs server"));
                Assert.False(ObberioVersionGate.IsMatched(OnlyPeer(server)));
                // The refusal comes back as a routed call whose first parameter is the message
                // text.
                var refusal = raw.Routed.Single(d => d.m_methodHash == "OBBERIO_VersionRefused".GetStableHashCode());
                Assert.Contains("refuses mismatched OBBERIO clients", refusal.m_parameters.ReadString());
                // Counting from the hello, the connection is still up at 1.8 s and closed by 2.6
                // s. The refusal is therefore sent before the disconnect.
                Run(1.7f, raw);
                Assert.True(raw.Rpc.IsConnected());
                Run(0.8f, raw);
                Assert.False(raw.Rpc.IsConnected());
            }, (ObberioVersionGate.ConfigRefuseMismatched, true));
        }

        [Fact]
        public void SilentPeerIsNoObberioAfterItsWindow()
        {
            With(() =>
            {
                World server = World.StartDedicated();
                Raw raw = new Raw(server, 1002);
                raw.Join("silent", 1002);
                // A peer that never sends the hello is reported only after its window closes:
                // nothing after 14 s, exactly one line after 16.5 s.
                Run(14f, raw);
                Assert.Empty(LogLines("silent has no OBBERIO"));
                Run(2.5f, raw);
                Assert.Single(LogLines("silent has no OBBERIO"));
            }, (LoggerOptions.ConfigLogLevel, LoggerOptions.Level.Debug));
        }

        [Fact]
        public void EchoIsCappedAtFourPerSecondPerConnection()
        {
            With(() =>
            {
                World server = World.StartDedicated();
                Raw a = new Raw(server, 1003), b = new Raw(server, 1004);
                // Six echoes on one connection and two on another within the same tenth of a
                // second.
                for (int i = 0; i < 6; i++) a.Rpc.Invoke("OBBERIO_Echo", 1f);
                for (int i = 0; i < 2; i++) b.Rpc.Invoke("OBBERIO_Echo", 1f);
                Run(0.1f, a, b);
                // The cap of four applies per connection: a gets four replies and b gets both of
                // its own.
                Assert.Equal((4, 2), (a.Answers, b.Answers));
                // After a second the allowance is back, so one more echo is answered, making five.
                Run(1f, a, b);
                a.Rpc.Invoke("OBBERIO_Echo", 1f);
                Run(0.1f, a, b);
                Assert.Equal(5, a.Answers);
            }, (HandshakeSafety.ConfigOn, true));
        }

        [Fact]
        public void SecondJoinMessageFromAReadyPeerIsRefused()
        {
            With(() =>
            {
                World server = World.StartDedicated();
                Raw raw = new Raw(server, 1005);
                raw.Join("first", 1005);
                Run(0.1f, raw);
                // A second PeerInfo on a connection that already joined, with a new name and uid.
                raw.Join("second", 1006);
                Run(0.1f, raw);
                ZNetPeer peer = OnlyPeer(server);
                // The peer keeps the first name and uid; the second message changed nothing.
                Assert.Equal(("first", 1005L), (peer.m_playerName, peer.m_uid));
                Assert.Single(LogLines("a second join message from player first"));
            }, (HandshakeSafety.ConfigOn, true));
        }

        [Fact]
        public void FarIdleChangeIsHeldForTheFarPlayerOnlyAndSentWithinMaxDelay()
        {
            With(() =>
            {
                World server = World.StartDedicated();
                World far = World.StartClient(server, "far"), near = World.StartClient(server, "near");
                // Only near is moved beside the floor; far stays where it started.
                near.LocalPlayer.transform.position = new Vector3(100f, 0f, 10f);
                ZDO floor = Spawn(server, "wood_floor", new Vector3(100f, 0f, 0f));
                World.Run(2f);
                // Both clients hold the floor before the change, so the loop times an update, not
                // a first send.
                Assert.True(Has(far, floor) && Has(near, floor));
                server.Activate();
                // The change is made on the server's copy while the server world is active.
                floor.Set("n", 7);
                float? farAt = null, nearAt = null;
                // Each 20 ms frame, both clients' copies are checked, and the first time each sees
                // the new value is recorded.
                for (float t = 0.02f; t < 1f; t += 0.02f)
                {
                    World.Frame();
                    far.Activate();
                    if (farAt == null && ZDOMan.instance.GetZDO(floor.m_uid).GetInt("n") == 7) farAt = t;
                    near.Activate();
                    if (nearAt == null && ZDOMan.instance.GetZDO(floor.m_uid).GetInt("n") == 7) nearAt = t;
                }
                // The near client gets the change within 0.15 s. The far one gets it no earlier
                // than 0.3 s and by 0.5 s, the held delay.
                Assert.InRange(nearAt.Value, 0f, 0.15f);
                Assert.InRange(farAt.Value, 0.3f, 0.5f);
            }, (SendLater.ConfigEnabled, true));
        }

        // A server and a client standing at portal A, linked to portal B four zones away (seen from afar, so
        // the client can travel to it) with two pieces around it that the client is too far to get.
        private static (World Server, World Client, ZDO[] FarEnd) PortalPair()
        {
            World server = World.StartDedicated();
            World client = World.StartClient(server);
            ZDO a = Spawn(server, "Portal", new Vector3(5f, 0f, 5f)), b = Spawn(server, "Portal", new Vector3(256f, 0f, 0f));
            b.SetDistant(true);
            // The connection is set on both portals, so each names the other as its target.
            a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
            b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
            // The floor and wall lie about 10 and 8 units from portal b, far outside the client's
            // reach while it stands at a.
            ZDO[] farEnd = { Spawn(server, "wood_floor", new Vector3(266f, 0f, 0f), ZDO.ObjectType.Solid), Spawn(server, "wood_wall", new Vector3(250f, 0f, 5f), ZDO.ObjectType.Solid) };
            return (server, client, farEnd);
        }

        /// <summary>
        /// Bumps n on the server every 20 ms frame, so the object never settles.
        /// </summary>
        private static void Churn(World server, ZDO zdo, float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                server.Activate();
                zdo.Set("n", zdo.GetInt("n") + 1);
                World.Frame();
            }
        }

        [Fact]
        public void StandingAtAPortalSendsItsDestinationEarly()
        {
            With(() =>
            {
                var (server, client, farEnd) = PortalPair();
                World.Run(4f);
                // After 4 s of standing at portal a, both far-end pieces are on the client
                // although it never moved.
                Assert.All(farEnd, z => Assert.True(Has(client, z)));
            }, (PortalAhead.ConfigEnabled, true));
        }

        [Fact]
        public void PortalUseSendsItsDestinationAndEndsOnArrival()
        {
            With(() =>
            {
                var (server, client, farEnd) = PortalPair();
                World.Run(2f);
                // Before the portal is used, the far floor has not reached the client.
                Assert.False(Has(client, farEnd[0]));
                client.Activate();
                // Portal a is the only one with x under 100, so Single picks it, and the client's
                // player is teleported through it.
                UnityEngine.Object.FindObjectsOfType<TeleportWorld>().Single(p => p.transform.position.x < 100f).Teleport(client.LocalPlayer);
                // The far end keeps changing, so only the arrival ends the promise.
                Churn(server, farEnd[0], 0.3f);
                // Within 0.3 s of using the portal, while the player is still travelling, the far
                // end has already been sent.
                Assert.All(farEnd, z => Assert.True(Has(client, z)));
                Churn(server, farEnd[0], 3f);
                client.Activate();
                // After 3.3 s the player is past x 250 and no longer teleporting, so it has
                // arrived.
                Assert.True(client.LocalPlayer.transform.position.x > 250f && !client.LocalPlayer.IsTeleporting());
                // The player goes back to the origin, and a new piece is then placed beside portal
                // b.
                client.LocalPlayer.transform.position = Vector3.zero;
                Churn(server, farEnd[0], 1f);
                ZDO late = Spawn(server, "wood_floor", new Vector3(260f, 0f, 5f), ZDO.ObjectType.Solid);
                Churn(server, farEnd[0], 2f);
                // The new piece is not sent, although the far end kept changing, so arrival ended
                // the early sending.
                Assert.False(Has(client, late));
            }, (PortalAhead.ConfigOnUse, true));
        }
    }
}
