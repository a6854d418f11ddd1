/*
 * Tests Server-Side Simulation. The server builds instances around each peer and removes them when
 * the peer leaves. It queues creation nearest-first within a time budget. It loads out to the
 * ceiling, keep-alive areas and homesteads. It honours removal keeps, builds pieces only beside
 * simulated objects, and skips excluded prefabs. Sim turns the setting on in front of each test's
 * own settings, and With restores them all. Has checks the active world's ZNetScene, so it reports
 * whether an instance was built, not only whether the data exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    public class ServerSimTests : PluginTest
    {
        // Runs the body with Server-Side Simulation on and the given settings, then puts them back.
        private static void Sim(Action body, params (ConfigEntryBase Entry, object Value)[] set)
        {
            // Prepend places the authority entry ahead of the test's own entries in the list
            // passed to With.
            With(body, set.Prepend((BelriRio.ConfigEnableServerAuthority, (object)true)).ToArray());
        }


        private static ZDO Spawn(World server, string prefab, float x, float z)
        {
            server.Activate();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
            zdo.Persistent = true;
            return zdo;
        }

        private static bool Has(World w, ZDO zdo)
        {
            w.Activate();
            // m_instances is keyed by the ZDO, so this holds only while the active world has a
            // built instance of it.
            return ZNetScene.instance.m_instances.ContainsKey(zdo);
        }

        [Fact]
        public void FullPassCreatesAroundEachPeerAndRemovesWhenItLeaves()
        {
            Sim(() =>
            {
                // w[0] is the server; each position gives a client standing there, one at the
                // origin and one 640 units east.
                World[] w = Start(Vector3.zero, new Vector3(640f, 0f, 0f));
                // nearA and nearB lie within about 30 units of one player each; far is 640 units
                // from the origin client and 1280 from the other.
                ZDO nearA = Spawn(w[0], "Beast", 20f, 20f), nearB = Spawn(w[0], "Beast", 650f, 0f), far = Spawn(w[0], "Beast", -640f, 0f);
                World.Run(1f);
                Assert.True(Has(w[0], nearA) && Has(w[0], nearB));
                Assert.False(Has(w[0], far));
                // When the east client shuts down, its creature is removed and the one by the
                // remaining player stays.
                w[2].Shutdown();
                World.Run(1f);
                Assert.True(Has(w[0], nearA));
                Assert.False(Has(w[0], nearB));
                // The dry-run tally of the passes is the server's shutdown summary.
                w[0].Shutdown();
                Assert.Matches(@"\[SSS\] quiet pass: \d+ of \d+ passes", LogLines("[SSS] quiet pass").Single());
            }, (LoggerOptions.ConfigLogLevel, LoggerOptions.Level.Debug));
        }

        [Fact]
        public void EventQueueCreatesTheSameSetNearestFirstWithinItsBudget()
        {
            Sim(() =>
            {
                World[] w = Start(Vector3.zero);
                // Ring 0 is the player's zone, ring 1 the next one.
                ZDO[] ring0 = Enumerable.Range(0, 60).Select(i => Spawn(w[0], "Beast", i % 30 - 15f, i / 30 * 4f)).ToArray();
                // Both rings are 30 by 2 grids; ring 1 is shifted 64 units east into the next
                // zone.
                ZDO[] ring1 = Enumerable.Range(0, 60).Select(i => Spawn(w[0], "Beast", 64f + i % 30 - 15f, i / 30 * 4f)).ToArray();
                // In a single 0.1 s frame all of ring 0 is built but only 1 to 40 of ring 1, since
                // the 50 ms budget caps the work.
                World.Frame(0.1f);
                int created0 = ring0.Count(z => Has(w[0], z)), created1 = ring1.Count(z => Has(w[0], z));
                Assert.Equal(60, created0);
                Assert.InRange(created1, 1, 40);
                // After 61 s every creature is built, and the self-check report finds no uncreated
                // object left out of the queue.
                World.Run(61f, 0.2f);
                Assert.All(ring0.Concat(ring1), z => Assert.True(Has(w[0], z)));
                string report = LogLines("[SSS] server queue, last 60 s").Last();
                Assert.Matches(@"self-check: 0 of \d+ uncreated area object\(s\) not queued, 0 instance\(s\) where", report);
            }, (BelriRio.ConfigServerEventQueue, true), (BelriRio.ConfigServerInstantiationBudgetMs, 50),
               (BelriRio.ConfigEventQueueSelfCheck, true), (LoggerOptions.ConfigLogLevel, LoggerOptions.Level.Debug));
        }

        [Fact]
        public void ServerLoadsAndRunsWhatItsCeilingLetsPlayersLoad()
        {
            Sim(() =>
            {
                World[] w = Start(Vector3.zero);
                // Level 10 grants 6 zones; the server loads only 2 around a player of its own accord.
                ZDO beast = Spawn(w[0], "Beast", 320f, 0f);
                World.Run(2f);
                Assert.True(Has(w[0], beast));
                // Ownership is on, so the server also owns the creature it runs.
                Assert.Equal(Uid(w[0]), beast.GetOwner());
            }, (BelriRio.ConfigEnableServerOwnership, true), (ServerSimCeiling.ConfigLevel, 10));
        }

        [Fact]
        public void KeepAliveAreasAndHomesteadsAreLoadedUntilRemoved()
        {
            Sim(() =>
            {
                World[] w = Start(Vector3.zero);
                Vector3 pet = new Vector3(-640f, 0f, 0f), home = new Vector3(0f, 0f, 640f);
                // The keep-alive area follows whatever position its delegate returns; the
                // homestead's out string is not used.
                Assert.True(Api.ObberioApi.AddKeepAlive("test.pet", () => pet));
                Assert.True(Api.ObberioApi.AddHomestead(home, 7L, 1, out string _));
                World.Run(1f);
                // Spawned after the areas exist: 10 units from the pet and 70 from the homestead.
                ZDO byPet = Spawn(w[0], "Beast", pet.x + 10f, 0f), atHome = Spawn(w[0], "Beast", 0f, home.z + 70f);
                World.Run(2f);
                Assert.True(Has(w[0], byPet) && Has(w[0], atHome));
                Assert.Equal(Uid(w[0]), byPet.GetOwner());
                Assert.Equal(Uid(w[0]), atHome.GetOwner());
                Api.ObberioApi.RemoveKeepAlive("test.pet");
                Api.ObberioApi.RemoveHomestead(home);
                // One second after both are removed, neither creature has an instance on the
                // server.
                World.Run(1f);
                Assert.False(Has(w[0], byPet) || Has(w[0], atHome));
            }, (BelriRio.ConfigEnableServerOwnership, true));
        }

        [Fact]
        public void SlicedRemovalHonoursARegisteredKeep()
        {
            Sim(() =>
            {
                World[] w = Start(Vector3.zero);
                ZDO kept = Spawn(w[0], "Beast", 20f, 20f), gone = Spawn(w[0], "Beast", 25f, 20f);
                World.Run(1f);
                // The keep's predicate matches only the kept creature.
                Assert.True(ServerStream.AddRemovalKeep("test.keep", () => 1, z => z == kept));
                try
                {
                    // At 1280 units both creatures are outside the player's area, so the sliced
                    // removal runs.
                    w[1].LocalPlayer.transform.position = new Vector3(1280f, 0f, 0f);
                    World.Run(2f);
                    Assert.True(Has(w[0], kept));
                    Assert.False(Has(w[0], gone));
                    // The log line shows the removal ran sliced and consulted the keep registered
                    // as test.keep.
                    Assert.NotEmpty(LogLines("server removal: sliced, at most 1.5 ms a pass (keeps honoured from test.keep"));
                }
                finally { ServerStream.RemoveRemovalKeep("test.keep"); }
            }, (BelriRio.ConfigServerEventQueue, true));
        }

        [Fact]
        public void PiecesAreBuiltOnlyWhereTheServerSimulates()
        {
            Sim(() =>
            {
                World[] w = Start(Vector3.zero);
                // The floor 4 units from the creature is built because the creature simulates
                // there; the lone floor at (-50, -50) has no simulated area.
                ZDO beast = Spawn(w[0], "Beast", 40f, 40f), byBeast = Spawn(w[0], "wood_floor", 44f, 40f), alone = Spawn(w[0], "wood_floor", -50f, -50f);
                World.Run(1f);
                Assert.True(Has(w[0], beast) && Has(w[0], byBeast));
                Assert.False(Has(w[0], alone));
            }, (BelriRio.ConfigServerPiecesOnlyWhereSimulated, true));
        }

        [Fact]
        public void ExcludedPrefabIsNotSimulated()
        {
            Sim(() =>
            {
                World[] w = Start(Vector3.zero);
                ZDO cart = Spawn(w[0], "Cart", 40f, 40f), byCart = Spawn(w[0], "wood_floor", 44f, 40f);
                World.Run(1f);
                Assert.True(Has(w[0], byCart));
                // Exclude returns true on success; the next second of run time applies it.
                Assert.True(ServerSimulatedPrefabs.Exclude("Cart"));
                World.Run(1f);
                // The cart is still created; the piece beside it no longer has a simulated area.
                Assert.True(Has(w[0], cart));
                Assert.False(Has(w[0], byCart));
            }, (BelriRio.ConfigServerPiecesOnlyWhereSimulated, true));
        }

        [Fact]
        public void NoSimulationOnAClientOrWithTheSettingOff()
        {
            Sim(() =>
            {
                World[] w = Start(Vector3.zero);
                w[1].Activate();
                // On a client world SimulationActive is false even with the setting on.
                Assert.False(ServerAuthorityPatches.SimulationActive);
                w[0].Activate();
                Assert.True(ServerAuthorityPatches.SimulationActive);
                // The setting is turned off inside the body; Sim's With puts it back afterwards.
                BelriRio.ConfigEnableServerAuthority.Value = false;
                ZDO beast = Spawn(w[0], "Beast", 20f, 20f);
                World.Run(1f);
                // With the setting off, a creature spawned beside the player is not built on the
                // server.
                Assert.False(Has(w[0], beast));
                Assert.False(ServerAuthorityPatches.SimulationActive);
            });
        }
    }
}
