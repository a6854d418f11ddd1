/*
 * Tests how the server takes and gives back ownership. It keeps creatures it simulates and gives
 * possessed ones to their possessor. The rest go to nearby peers, with the sweep spread over
 * frames. Outer zones wait while a peer's send queue is full, and the probe and census lines are
 * logged. Sim, Owns and Debug are config pairs that With sets for a test body and restores
 * afterwards. BarePeer adds a connection that has only joined, so the server has a peer whose
 * client world does not exist in this process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    public class ServerOwnershipTests : PluginTest
    {
        /// <summary>
        /// Each pair is a config entry and the value With sets while the body runs.
        /// </summary>
        private static readonly (ConfigEntryBase, object) Sim = (BelriRio.ConfigEnableServerAuthority, true);
        private static readonly (ConfigEntryBase, object) Owns = (BelriRio.ConfigEnableServerOwnership, true);
        private static readonly (ConfigEntryBase, object) Debug = (LoggerOptions.ConfigLogLevel, LoggerOptions.Level.Debug);



        // A player whose game runs elsewhere: the server hears only its identity. Unlike a client
        // world, it runs no ZDOMan of its own in this process to drain the server's static queue.
        internal static long BarePeer(World server, long uid)
        {
            // The server accepts one end of an in-memory pair, and a PeerInfo named bare with the
            // caller's uid is sent over the other end.
            ZSteamSocket.CreatePair(out ZSteamSocket mine, out ZSteamSocket theirs);
            server.Accept(theirs);
            ZPackage info = new ZPackage();
            info.Write(uid);
            info.Write("bare");
            info.Write(Vector3.zero);
            info.Write(ZDOID.None);
            new ZRpc(mine).Invoke("PeerInfo", info);
            // A tenth of a second lets the server process the join before the uid is returned.
            World.Run(0.1f);
            return uid;
        }

        // A persistent object on the server with the given owner (the server's own when -1).
        private static ZDO Spawn(World server, string prefab, float x, float z, long owner = -1L)
        {
            server.Activate();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
            zdo.Persistent = true;
            // -1 leaves the owner CreateNewZDO set; any other value, 0 included, is written as the
            // owner.
            if (owner != -1L) zdo.SetOwner(owner);
            return zdo;
        }

        private static bool ZoneGenerated(World server, int x, int y)
        {
            server.Activate();
            List<ZDO> found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(new Vector2s(x, y), new SimulationDistance(0), found);
            // The test treats a _ZoneCtrl object in sector (x, y) as proof that the zone was
            // generated.
            return found.Any(z => z.GetPrefab() == "_ZoneCtrl".GetStableHashCode());
        }

        [Fact]
        public void ServerKeepsSimulatedCreatureAndGivesTheRestToThePeer()
        {
            With(() =>
            {
                World[] w = Start(Vector3.zero);
                long peer = Uid(w[1]), server = Uid(w[0]);
                // The peer owns the creature at first and owner 0 holds the floor.
                ZDO beast = Spawn(w[0], "Beast", 10f, 10f, peer), floor = Spawn(w[0], "wood_floor", 12f, 10f, 0L);
                World.Run(2.5f);
                // After 2.5 s the server has taken the creature it simulates and marked it kept,
                // while the floor went to the peer.
                Assert.Equal(server, beast.GetOwner());
                Assert.True(beast.GetBool("obberio_server_keeps"));
                Assert.Equal(peer, floor.GetOwner());
            }, Sim, Owns);
        }

        [Fact]
        public void PossessedObjectGoesToItsPossessorUntilItLeaves()
        {
            With(() =>
            {
                World[] w = Start(Vector3.zero, Vector3.zero);
                long possessor = Uid(w[1]), server = Uid(w[0]);
                w[1].Activate();
                long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
                ZDO beast = Spawn(w[0], "Beast", 10f, 10f);
                // The possession value is the player id from the client's profile, not its peer
                // uid. The server must map the id to the peer's connection.
                beast.Set("valcast_possessed", playerId);
                World.Run(2.5f);
                Assert.Equal(possessor, beast.GetOwner());
                // Once that client shuts down, the possession value is reset to 0 and the server
                // owns the creature again.
                w[1].Shutdown();
                World.Run(2.5f);
                Assert.Equal(0L, beast.GetLong("valcast_possessed"));
                Assert.Equal(server, beast.GetOwner());
            }, Sim, Owns);
        }

        [Fact]
        public void VanillaPassHandsBackServerOwnedUnbuiltCreatures()
        {
            // Neither setting is on here: a server-owned creature near the player goes to the
            // peer, and one 400 units away stays with the server.
            World[] w = Start(Vector3.zero);
            long peer = Uid(w[1]), server = Uid(w[0]);
            ZDO lost = Spawn(w[0], "Beast", 10f, 10f), far = Spawn(w[0], "Beast", 400f, 0f);
            World.Run(2.5f);
            Assert.Equal(peer, lost.GetOwner());
            Assert.Equal(server, far.GetOwner());
        }

        [Fact]
        public void ServerOwnershipHandsBackWhatTheServerDoesNotSimulate()
        {
            With(() =>
            {
                World[] w = Start(Vector3.zero);
                // Without Server-Side Simulation the server builds nothing, so it keeps nothing.
                ZDO beast = Spawn(w[0], "Beast", 10f, 10f), tamed = Spawn(w[0], "Beast", 12f, 10f);
                tamed.Set(ZDOVars.s_tamed, true);
                World.Run(2.5f);
                Assert.Equal(Uid(w[1]), beast.GetOwner());
                Assert.False(beast.GetBool("obberio_server_keeps"));
                Assert.Equal(Uid(w[0]), tamed.GetOwner());
            }, Owns);
        }

        [Fact]
        public void KeepMarkIsClearedOnceServerOwnershipIsOff()
        {
            // The creature is spawned before With, and the last part runs after With has restored
            // both settings to off.
            World[] w = Start(Vector3.zero);
            ZDO beast = Spawn(w[0], "Beast", 10f, 10f);
            With(() =>
            {
                World.Run(2.5f);
                Assert.True(beast.GetBool("obberio_server_keeps"));
                // The player walks away: the server drops the instance, the mark stays.
                w[1].LocalPlayer.transform.position = new Vector3(640f, 0f, 0f);
                World.Run(2.5f);
                // Created false shows the server has dropped its instance while the keep mark is
                // still set.
                Assert.False(beast.Created);
            }, Sim, Owns);
            w[1].LocalPlayer.transform.position = Vector3.zero;
            World.Run(2.5f);
            // With the settings off and the player back, the leftover mark is cleared and the
            // creature goes to the peer.
            Assert.False(beast.GetBool("obberio_server_keeps"));
            Assert.Equal(Uid(w[1]), beast.GetOwner());
        }

        [Fact]
        public void FrozenMobProbeReportsACreatureLeftWithTheServer()
        {
            With(() =>
            {
                World[] w = Start(Vector3.zero);
                // A tamed creature is not handed back, so it stays server-owned and unbuilt.
                Spawn(w[0], "Beast", 10f, 10f).Set(ZDOVars.s_tamed, true);
                // 25 s is well past the 10 s a creature must stay frozen before the probe reports
                // it.
                World.Run(25f, 0.1f);
                Assert.Contains("FROZEN: 1 creature(s) server-owned, not built, in a player's active area for 10 s or more (last Beast at", LogLines("[ServerOwnership] FROZEN").Last());
            }, Debug);
        }

        [Fact]
        public void SpreadSweepRunsAPassOverLaterFramesWithinMaxDelay()
        {
            With(() =>
            {
                World server = World.StartDedicated();
                long peer = BarePeer(server, 4242L);
                // 4000 floors in a grid 64 wide starting at -32, all with owner 0, so every one is
                // due to go to the bare peer.
                ZDO[] floors = Enumerable.Range(0, 4000).Select(i => Spawn(server, "wood_floor", i % 64 - 32f, i / 64 - 32f, 0L)).ToArray();
                int Given() => floors.Count(z => z.GetOwner() == peer);
                // Frames are stepped one by one, at most 200, until the first floor has been
                // handed over.
                for (int i = 0; i < 200 && Given() == 0; i++) World.Frame();
                // Some floors but not all shows that the 0.25 ms budget split the pass over
                // frames.
                Assert.InRange(Given(), 1, floors.Length - 1);
                World.Run(0.12f);
                // 0.12 s later, past the 0.1 s max delay, every floor belongs to the peer.
                Assert.Equal(floors.Length, Given());
            }, Owns, (ServerSweep.ConfigSpread, true), (ServerSweep.ConfigBudgetMs, 0.25f), (ServerSweep.ConfigMaxDelay, 0.1f));
        }

        [Fact]
        public void OuterGhostZonesWaitWhileThePeersQueueIsFull()
        {
            With(() =>
            {
                World[] w = Start(Vector3.zero);
                w[0].Activate();
                ZNetPeer peer = ZNet.instance.GetPeers()[0];
                ((ZSteamSocket)peer.m_socket).m_stalled = true;
                // With the socket stalled, a 12000-byte filler leaves the peer's send queue full.
                peer.m_rpc.Invoke("Filler", new ZPackage(new byte[12000]));
                // At 64 units a zone, x 640 puts the player in zone 10.
                w[1].LocalPlayer.transform.position = new Vector3(640f, 0f, 0f);
                World.Run(1f);
                // Zone 13 is within the near area + 1 ring of the player in zone 10; zone 14 is not.
                Assert.True(ZoneGenerated(w[0], 13, 0));
                Assert.False(ZoneGenerated(w[0], 14, 0));
                // At most 2 s per full-queue episode.
                World.Run(2f);
                // After the 2 s cap on a full-queue episode, zone 14 is generated as well.
                Assert.True(ZoneGenerated(w[0], 14, 0));
            }, (ServerSweep.ConfigZoneGate, true));
        }

        [Fact]
        public void CensusLineReportsFramesAndSweepPasses()
        {
            With(() =>
            {
                BarePeer(World.StartDedicated(), 4242L);
                // Over 62 s at least one 60 s census line is written, and the regex requires it to
                // count one or more spread passes.
                World.Run(62f, 0.2f);
                string line = LogLines("[ServerSweep] last 60 s: server frame avg").Last();
                Assert.Matches(@"ms over \d+ frames \| ownership sweep spread: [1-9]\d* pass\(es\)", line);
            }, Owns, Debug, (ServerSweep.ConfigSpread, true));
        }
    }
}
