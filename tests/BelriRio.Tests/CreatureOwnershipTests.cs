/*
 * Checks how ownership of creatures, ships and resources moves between peers when the related
 * features are switched on. Most tests build a dedicated server and two clients whose links report
 * set pings, create a persistent object on the server with a chosen owner, run simulated time and
 * then read the owner from the server's ZDO. With applies the given config values for one test
 * body, and Balance and Debug are the common ones.
 */
using System;
using System.IO;
using System.Linq;
using BelriRio.Api;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    public class CreatureOwnershipTests : PluginTest
    {
        /// <summary>
        /// Turns creature ownership on; passed to With by every creature test.
        /// </summary>
        private static readonly (ConfigEntryBase, object) Balance = (CreatureOwnership.ConfigEnabled, true);
        /// <summary>
        /// Debug logging, needed where a test reads the plugin's periodic summary lines.
        /// </summary>
        private static readonly (ConfigEntryBase, object) Debug = (LoggerOptions.ConfigLogLevel, LoggerOptions.Level.Debug);


        // A dedicated server and two clients at the given places, whose links report the given pings.
        private static (World server, World a, World b) Two(int pingA, int pingB, Vector3 atA, Vector3 atB)
        {
            World server = World.StartDedicated();
            World a = World.StartClient(server, "a"), b = World.StartClient(server, "b");
            a.LocalPlayer.transform.position = atA;
            b.LocalPlayer.transform.position = atB;
            // The players are placed before the run, so the server sees them there before the
            // pings are set.
            World.Run(1f);
            Ping(server, a, pingA);
            Ping(server, b, pingB);
            return (server, a, b);
        }

        private static ZDO Spawn(World server, string prefab, float x, float z, long owner)
        {
            server.Activate();
            // Created directly in the server's ZDO manager, so the object exists with exactly the
            // owner given.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());
            zdo.Persistent = true;
            zdo.SetOwner(owner);
            return zdo;
        }

        [Fact]
        public void IdleCreatureMovesToTheLowerPingPeer()
        {
            With(() =>
            {
                var (server, a, b) = Two(200, 20, Vector3.zero, Vector3.zero);
                // Owned by the 200 ms peer; within 3 s it should belong to the 20 ms peer.
                ZDO beast = Spawn(server, "Beast", 10f, 10f, Uid(a));
                World.Run(3f);
                Assert.Equal(Uid(b), beast.GetOwner());
            }, Balance);
        }

        [Fact]
        public void HysteresisWaitsTheConfirmWindowAndDoublesTheHoldOnARepeatMove()
        {
            With(() =>
            {
                var (server, a, b) = Two(200, 20, Vector3.zero, Vector3.zero);
                long ua = Uid(a), ub = Uid(b);
                ZDO beast = Spawn(server, "Beast", 10f, 10f, ua);
                World.Run(3f);
                // With a 4 s confirm window, 3 s is too early for the move; by 6 s it has
                // happened.
                Assert.Equal(ua, beast.GetOwner());
                World.Run(3f);
                Assert.Equal(ub, beast.GetOwner());
                // Back to A after the 30 s hold and the confirm window.
                Ping(server, a, 20);
                Ping(server, b, 200);
                // 40 s in 0.1 s steps passes the 30 s hold plus the 4 s confirm.
                World.Run(40f, 0.1f);
                Assert.Equal(ua, beast.GetOwner());
                // A repeat move within 2 min doubles the hold to 60 s.
                Ping(server, a, 200);
                Ping(server, b, 20);
                World.Run(40f, 0.1f);
                // 40 s is still inside the doubled 60 s hold, so A keeps it; 30 s more, 70 s in
                // all, lets B take it.
                Assert.Equal(ua, beast.GetOwner());
                World.Run(30f, 0.1f);
                Assert.Equal(ub, beast.GetOwner());
            }, Balance, (OwnershipSteady.ConfigHysteresis, true), (OwnershipSteady.ConfigConfirmSeconds, 4f));
        }

        [Fact]
        public void IdleGateSkipsThePassWhenNoTwoPeersShareAnArea()
        {
            With(() =>
            {
                // Zones 0 and 4: both active areas cover zone 2, but the players are 4 zones apart.
                var (server, a, b) = Two(200, 20, Vector3.zero, new Vector3(256f, 0f, 0f));
                // The beast sits at 128 m, in zone 2, and is owned by the slower peer.
                ZDO beast = Spawn(server, "Beast", 128f, 0f, Uid(a));
                World.Run(21f, 0.1f);
                Assert.Equal(Uid(a), beast.GetOwner());
                // The regex needs a non-zero skipped count equal to the pass count, so every pass
                // in the last window was skipped.
                Assert.Matches(@"passes skipped \(no shared area\) ([1-9]\d*) of \1;", LogLines("[OwnershipSteady] last 10 s").Last());
            }, Balance, Debug, (OwnershipSteady.ConfigIdleGate, true));
        }

        [Fact]
        public void CreatureGoesToThePlayerTouchingIt()
        {
            With(() =>
            {
                // The owner is a bare peer far from it; the client, which runs OBBERIO, stands next to it.
                World server = World.StartDedicated();
                long owner = ServerOwnershipTests.BarePeer(server, 4444L);
                World b = World.StartClient(server, "b");
                b.LocalPlayer.transform.position = new Vector3(30f, 0f, 0f);
                World.Run(4f);
                // Spawned 1 m from the client, so 1.5 s is enough for the touch rule to hand it
                // over.
                ZDO beast = Spawn(server, "Beast", 31f, 0f, owner);
                World.Run(1.5f);
                Assert.Equal(Uid(b), beast.GetOwner());
            }, Balance, (GhostOwner.ConfigTouchOwner, true));
        }

        [Fact]
        public void StallingOwnerLosesItsCreatureAtOnce()
        {
            With(() =>
            {
                var (server, a, b) = Two(20, 100, Vector3.zero, Vector3.zero);
                ZDO beast = Spawn(server, "Beast", 10f, 10f, Uid(a));
                a.Activate();
                ZSteamSocket link = (ZSteamSocket)ZNet.instance.GetServerPeer().m_socket;
                // A steady stream of updates for the join grace, then seven half-second pauses.
                for (int i = 0; i < 1240 + 140; i++)
                {
                    // 1240 frames of 0.05 s make 62 s of steady sends; after that each 20-frame
                    // block stalls its first 10 frames, so the last 140 frames give seven 0.5 s
                    // pauses.
                    link.m_stalled = i >= 1240 && (i - 1240) % 20 < 10;
                    // The player shifts 1 m every frame, so there is always an update to send.
                    a.LocalPlayer.transform.position = new Vector3(i % 2, 0f, 0f);
                    World.Frame(0.05f);
                    // Checked on the last steady frame: before any pause, a still holds the beast.
                    if (i == 1239) Assert.Equal(Uid(a), beast.GetOwner());
                }
                Assert.Single(LogLines("flagged as struggling"));
                World.Run(1.5f);
                server.Activate();
                Assert.Equal(Uid(b), beast.GetOwner());
            }, Balance, (PeerStalls.ConfigEnabled, true));
        }

        [Fact]
        public void HelmFallbackHandsTheShipToTheRequesterAboard()
        {
            // The owner's hello never reaches the server, so to the server the owner runs no OBBERIO.
            long owner = 0L;
            // The hash that the filter compares routed RPC method ids against.
            int hello = "OBBERIO_VersionHello".GetStableHashCode();
            // The lambda reads owner each time it runs, so once owner is set to a's id it drops
            // a's hello.
            ObberioApi.RegisterRoutedRpcFilter("no-obberio", (s, t, m, pkg) => s == owner && m == hello, 0);
            try
            {
                World server = World.StartDedicated();
                World a = World.StartClient(server, "a");
                owner = Uid(a);
                World b = World.StartClient(server, "b");
                World.Run(1f);
                ZDO boat = Spawn(server, "Boat", 5f, 5f, owner);
                World.Run(1f);
                b.Activate();
                // Client b asks for the helm through its own copy of the boat.
                ZNetScene.instance.FindInstance(boat.m_uid).GetComponent<Ship>().RequestControl(b.LocalPlayer);
                World.Run(1f);
                server.Activate();
                Assert.Equal(Uid(b), boat.GetOwner());
            }
            finally
            {
                // Unregistered in finally so the filter can't reach later tests.
                ObberioApi.UnregisterRoutedRpcFilter("no-obberio");
            }
        }

        [Fact]
        public void ResourceGoesToThePlayerHittingIt()
        {
            With(() =>
            {
                // Both pings are 0, so ping can't decide the owner; only the hit can move the
                // tree.
                var (server, a, b) = Two(0, 0, Vector3.zero, Vector3.zero);
                ZDO tree = Spawn(server, "Tree", 5f, 5f, Uid(a));
                World.Run(1f);
                b.Activate();
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, tree.m_uid, "RPC_Damage");
                World.Run(1f);
                Assert.Equal(Uid(b), tree.GetOwner());
            }, (ResourceOwnership.ConfigEnabled, true));
        }

        [Fact]
        public void TooManyLagsWarningListsTheEntriesItReplaced()
        {
            ConfigEntry<bool> ours = CreatureOwnership.ConfigEnabled;
            // An empty PluginInfo under the guard's id makes that plugin look loaded.
            Chainloader.PluginInfos[TmlGuard.TmlGuid] = new PluginInfo();
            // Swapped for an entry bound in a temp config file whose name carries the process id,
            // so separate test processes don't share the file.
            CreatureOwnership.ConfigEnabled = new ConfigFile(Path.Combine(Path.GetTempPath(), "tml-" + Environment.ProcessId + ".cfg"), false).Bind("TML", "Creatures", true);
            try
            {
                // Reset so the guard warns again in this test.
                TmlGuard.Warned = false;
                Plugin.StartCoroutine(TmlGuard.Run(Plugin));
                World.Run(0.1f);
                Assert.Contains("Overridden now: Creature ownership (your setting False, active True)", LogLines("TooManyLags OBBERIO Addon").Single());
            }
            finally
            {
                // Restored together with the plugin list, so later tests see the real entry.
                CreatureOwnership.ConfigEnabled = ours;
                Chainloader.PluginInfos.Remove(TmlGuard.TmlGuid);
            }
        }
    }
}
