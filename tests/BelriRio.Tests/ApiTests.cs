/*
 * Drives the public ObberioApi as another mod would, and checks each answer against the simulated
 * worlds it affects: setting overrides and their policy, ownership hand-off, routed-RPC filters,
 * status and traffic reporting, exclusions, keep-alives, homesteads, removal keeps and the JSON
 * net views. Start builds one world per position given plus a server world at index 0. Activate
 * picks which world the static singletons such as ZDOMan.instance and ZRoutedRpc.instance answer
 * for, so each call runs as that machine. Outcomes that need network or game time are asserted
 * only after World.Run. Every registration is undone in a finally block because the API's
 * registries and config entries are static and shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BelriRio.Api;
using Ebm;
using FiresFixes.Api;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    // Each test calls ObberioApi as another mod would, under this mod's GUID.
    public class ApiTests : PluginTest
    {
        /// <summary>
        /// Owner name for every override, filter and registration made here; refusal messages quote
        /// it back, as in "already overridden by " + Mod.
        /// </summary>
        private const string Mod = "test.othermod";

        /// <summary>
        /// Runs body with ConfigEnableServerAuthority switched on, for tests that need the server
        /// to simulate.
        /// </summary>
        private static void WithSim(Action body) => With(body, (BelriRio.ConfigEnableServerAuthority, true));

        [Fact]
        public void OverrideBeforeTheWorldIsSeenByEveryReaderAndReleasedToTheUsersEntry()
        {
            var user = BelriRio.ConfigEnableServerAuthority;
            string file = user.ConfigFile.ConfigFilePath, before = File.ReadAllText(file);
            Assert.Contains("server.simulation", ObberioApi.GetSettingKeys());
            Assert.False(ObberioApi.GetSetting("server.simulation"));
            try
            {
                Assert.True(ObberioApi.RequestOverride("server.simulation", true, Mod, "needs it"));
                Assert.True(ObberioApi.IsOverridden("server.simulation", out string by, out string why));
                Assert.Equal((Mod, "needs it"), (by, why));
                Assert.True(ObberioApi.GetSetting("server.simulation"));
                // The world starts after the override, and the simulation runs although the user's
                // entry below stays false, so startup reads the overridden value rather than the
                // entry.
                Start();
                Assert.True(ServerAuthorityPatches.SimulationActive);
                Assert.False(user.Value);
            }
            finally { ObberioApi.ReleaseOverride("server.simulation", Mod); }
            // Releasing leaves the same config entry object in place, and the file comparison
            // below shows the override was never written to disk.
            Assert.Same(user, BelriRio.ConfigEnableServerAuthority);
            Assert.False(ObberioApi.IsOverridden("server.simulation", out _, out _));
            Assert.False(ServerAuthorityPatches.SimulationActive);
            Assert.Equal(before, File.ReadAllText(file));
        }

        /// <summary>
        /// Checks the newest refusal line, so each call must log its own reason for the assertion
        /// to see it.
        /// </summary>
        private static void Refused(bool accepted, string why)
        {
            Assert.False(accepted);
            Assert.Contains(why, LogLines("[ObberioApi] refused:").Last());
        }

        [Fact]
        public void OverrideIsRefusedAfterStartByPolicyForReadOnlyUnknownOrHeldKeys()
        {
            var policy = ObberioApi.ConfigAllowOverrides;
            try
            {
                // The policy lists the keys that may be overridden; "Creatures.Ownership" still
                // admits "creatures.ownership" below, so the match ignores case.
                policy.Value = "Creatures.Ownership";
                Refused(ObberioApi.RequestOverride("server.ownership", true, Mod, null), "Allow Overrides refuses it");
                Assert.True(ObberioApi.RequestOverride("creatures.ownership", true, Mod, null));
                // A second mod cannot take a key that is already held, and the message names the
                // holder.
                Refused(ObberioApi.RequestOverride("creatures.ownership", false, "another.mod", null), "already overridden by " + Mod);
                Refused(ObberioApi.RequestOverride("ships.serverOwns", true, Mod, null), "read-only");
                Refused(ObberioApi.RequestOverride("no.such.key", true, Mod, null), "unknown key");
                policy.Value = "none";
                // The key is still held by Mod at this point, yet the reason given is the policy,
                // so the policy check comes before the held-key check.
                Refused(ObberioApi.RequestOverride("creatures.ownership", true, Mod, null), "Allow Overrides refuses it");
                policy.Value = "all";
                Start();
                // With every key allowed again, the only reason left to refuse is that the world
                // has started.
                Refused(ObberioApi.RequestOverride("server.ownership", true, Mod, null), "after the world started");
            }
            finally
            {
                // Restores the permissive policy so later tests can request overrides.
                policy.Value = "all";
                ObberioApi.ReleaseOverride("creatures.ownership", Mod);
            }
        }

        [Fact]
        public void HandOffOnTheServerIsReportedOnceWithItsOutcome()
        {
            // Two positions give w[1] and w[2] as clients, with the server at w[0].
            World[] w = Start(Vector3.zero, Vector3.zero);
            long ua = Uid(w[1]), ub = Uid(w[2]);
            w[0].Activate();
            ZDO beast = ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), "Beast".GetStableHashCode());
            beast.Persistent = true;
            beast.SetOwner(ua);
            var results = new List<(ZDOID, long, bool, string)>();
            Action<ZDOID, long, bool, string> seen = (id, to, ok, why) => results.Add((id, to, ok, why));
            ObberioApi.OnHandOffResult += seen;
            try
            {
                // Handing off to the current owner is refused with its reason before anything is
                // sent.
                Assert.False(ObberioApi.CanHandOff(beast.m_uid, ua, out string reason));
                Assert.Equal("target owns it already", reason);
                w[1].Activate();
                // Only the server accepts a hand-off request; the same call from a client returns
                // false.
                Assert.False(ObberioApi.RequestHandOff(beast.m_uid, ub, Mod));
                w[0].Activate();
                Assert.True(ObberioApi.RequestHandOff(beast.m_uid, ub, Mod));
                World.Run(1f);
                // One second after the request nothing is reported yet: the outcome waits until
                // the new owner's data reaches the server.
                Assert.Empty(results);
                // The new owner's game runs it: its data reaches the server.
                w[2].Activate();
                ZDOMan.instance.GetZDO(beast.m_uid).SetPosition(new Vector3(6f, 0f, 5f));
                World.Run(12f);
                // A single "landed" entry after 12 s shows the result is raised once, not once per
                // update.
                Assert.Equal(new[] { (beast.m_uid, ub, true, "landed") }, results);
            }
            finally { ObberioApi.OnHandOffResult -= seen; }
        }

        [Fact]
        public void FiltersRunByPriorityWhereverARoutedCallArrives()
        {
            World[] w = Start(Vector3.zero, Vector3.zero);
            var handled = new List<string>();
            for (int i = 0; i < w.Length; i++)
            {
                int at = i;
                w[i].Activate();
                ZRoutedRpc.instance.Register<int>("ApiTest", (sender, v) => handled.Add(at + " " + v));
            }
            int hash = "ApiTest".GetStableHashCode();
            var ran = new List<string>();
            // A filter that returns false lets the call go on; returning true swallows it, as the
            // "stop" filter shows below.
            ObberioApi.RoutedRpcFilter Reads(string name) => (s, t, m, pkg) => { if (m == hash) ran.Add(name + " " + pkg.ReadInt()); return false; };
            ObberioApi.RegisterRoutedRpcFilter("low", Reads("low"), 1);
            ObberioApi.RegisterRoutedRpcFilter("high", Reads("high"), 9);
            // This filter throws on the first call it sees, so it is logged once and dropped
            // before any later call.
            ObberioApi.RegisterRoutedRpcFilter("bad", (s, t, m, pkg) => throw new InvalidOperationException("x"), 5);
            try
            {
                w[1].Activate();
                ZRoutedRpc.instance.InvokeRoutedRPC("ApiTest", 7);
                World.Run(0.5f);
                // The sender handles its own call at once ("1 7") without filters; the call then
                // arrives at the server and at client 2, and each runs high (priority 9) before
                // low (priority 1), giving two high/low pairs.
                Assert.Equal(new[] { "high 7", "low 7", "high 7", "low 7" }, ran);
                Assert.Equal(new[] { "1 7", "0 7", "2 7" }, handled);
                Assert.Single(LogLines("bad's routed-RPC filter threw InvalidOperationException: x; it is removed"));

                // A swallowing filter stops the call where it arrives: on the server it is neither
                // handled nor routed on; on a client it is not handled.
                ObberioApi.RegisterRoutedRpcFilter("stop", (s, t, m, pkg) => m == hash, 20);
                ran.Clear();
                handled.Clear();
                // Sent from client 1 with 8: only its own handler runs, because the server
                // swallows the call and never routes it to client 2.
                ZRoutedRpc.instance.InvokeRoutedRPC("ApiTest", 8);
                w[0].Activate();
                // Sent from the server with 9: the server handles it locally, and client 2
                // swallows it on arrival.
                ZRoutedRpc.instance.InvokeRoutedRPC("ApiTest", 9);
                World.Run(0.5f);
                Assert.Empty(ran);
                Assert.Equal(new[] { "1 8", "0 9" }, handled);
            }
            finally
            {
                foreach (string mod in new[] { "low", "high", "bad", "stop" })
                    ObberioApi.UnregisterRoutedRpcFilter(mod);
            }
        }

        [Fact]
        public void StatusReportsRoleTrafficAndHealth()
        {
            // With no world started the role is offline, there are no peers and no traffic to
            // read.
            Assert.Equal(("offline", 0), (ObberioApi.GetRole(), ObberioApi.GetPeerCount()));
            Assert.False(ObberioApi.GetTraffic(out _, out _, out _, out _));
            Assert.Contains(ObberioApi.GetStatsRows(), r => r[0] == "Traffic" && r[1] == "no peers" && r[2] == "muted");
            WithSim(() =>
            {
                // A host world is started apart from the dedicated server and its clients, so all
                // three roles can be read.
                World host = World.StartHost();
                World[] w = Start(Vector3.zero, Vector3.zero);
                host.Activate();
                Assert.Equal("host", ObberioApi.GetRole());
                w[1].Activate();
                Assert.Equal(("client", false), (ObberioApi.GetRole(), ObberioApi.IsSimulationActive()));
                w[0].Activate();
                Assert.Equal(("dedicated", 2, true), (ObberioApi.GetRole(), ObberioApi.GetPeerCount(), ObberioApi.IsSimulationActive()));
                // Client 2 is held at 10 ms, so the worst ping always equals client 1's value and
                // picks the state: 20 is good, 200 warn, 400 bad.
                foreach (var (ping, state) in new[] { (20, "good"), (200, "warn"), (400, "bad") })
                {
                    Ping(w[0], w[1], ping);
                    Ping(w[0], w[2], 10);
                    Assert.True(ObberioApi.GetTraffic(out float up, out float down, out int queue, out int worst));
                    Assert.Equal(ping, worst);
                    Assert.Contains(ObberioApi.GetStatsRows(), r => r[0] == "Worst ping" && r[1] == ping + " ms" && r[2] == state);
                }
                Assert.Contains(ObberioApi.GetStatsRows(), r => r[0] == "Server-side simulation" && r[1] == "running" && r[2] == "good");
            });
        }

        [Fact]
        public void ExclusionsKeepAlivesAndHomesteadsReachTheServerAndTheHelloTellsClients()
        {
            // The padded name is trimmed and the empty one dropped, which is why the log counts
            // one prefab.
            ObberioApi.ExcludeFromServerSimulation(Mod, " ApiTestCritter ", "");
            Assert.True(ObberioApi.IsExcludedFromServerSimulation("ApiTestCritter"));
            Assert.Single(LogLines(Mod + " left 1 prefab(s) out of server simulation"));
            WithSim(() =>
            {
                World[] w = Start(Vector3.zero);
                w[0].Activate();
                Vector3 home = new Vector3(130f, 0f, 0f);
                Assert.True(ObberioApi.AddKeepAlive("pet", () => new Vector3(10f, 0f, 10f), true));
                Assert.True(ObberioApi.AddHomestead(home, 7L, 1, out string state));
                try
                {
                    // Three seconds let the server take up the keep-alive and the homestead before
                    // their states are read.
                    World.Run(3f);
                    w[0].Activate();
                    Assert.Equal(("active", "active", "active"), (state, ObberioApi.GetKeepAliveState("pet"), ObberioApi.GetHomesteadState(home)));
                    ObberioApi.GetKeepAliveCounts(out int active, out int registered, out _, out _);
                    ObberioApi.GetHomesteadCounts(out int homes, out _, out _, out int zones);
                    Assert.Equal((1, 1, 1, 5), (active, registered, homes, zones));
                    w[1].Activate();
                    // A client does not simulate itself, yet learns from the server's hello that
                    // server simulation and homesteads are on.
                    Assert.False(ServerAuthorityPatches.SimulationActive);
                    Assert.True(ObberioApi.IsServerSimulationActiveForClient());
                    Assert.True(ObberioApi.IsHomesteadAvailable());
                }
                finally
                {
                    Assert.True(ObberioApi.RemoveKeepAlive("pet"));
                    Assert.True(ObberioApi.RemoveHomestead(home));
                }
            });
        }

        [Fact]
        public void RemovalKeepsFarIdleSkipsAndDistantPrefabsReachTheirClasses()
        {
            // EbmApi.Calls records every call forwarded to it; it is shared, so it is cleared
            // under its lock.
            lock (EbmApi.Calls) EbmApi.Calls.Clear();
            Assert.True(ObberioApi.RegisterServerRemovalKeep(Mod, () => 0, z => false));
            Assert.True(ObberioApi.RegisterFarIdleSkip(Mod, c => true));
            Assert.True(ObberioApi.RegisterDistantPrefab("Rock", 300f));
            try
            {
                Assert.Single(LogLines("server removal keep registered by " + Mod));
                Assert.True(FixesApi.CreatureSkips.ContainsKey(Mod));
                Assert.Equal(1, ObberioApi.DistantPrefabCount);
                ObberioApi.RefreshDistantPrefabs();
            }
            finally
            {
                Assert.True(ObberioApi.UnregisterServerRemovalKeep(Mod));
                Assert.True(ObberioApi.UnregisterFarIdleSkip(Mod));
                Assert.True(ObberioApi.UnregisterDistantPrefab("Rock"));
            }
            Assert.False(FixesApi.CreatureSkips.ContainsKey(Mod));
            Assert.Equal(0, ObberioApi.DistantPrefabCount);
            // The distant-prefab calls reach EbmApi in the order made, with 300f written as 300.
            Assert.Equal(new[] { "RegisterDistantPrefab Rock 300", "RefreshDistantPrefabs", "UnregisterDistantPrefab Rock" }, EbmApi.Calls);
        }

        [Fact]
        public void KinematicSweepAndAutoTuneReadTheirState()
        {
            Assert.True(ObberioApi.KinematicSweepEnabled);
            KinematicSweepOwner.Enabled.Value = false;
            try { Assert.False(ObberioApi.KinematicSweepEnabled); }
            finally { KinematicSweepOwner.Enabled.Value = true; }
            // This program has no probe: auto-tune is off, so it counts as settled.
            Assert.False(ObberioApi.IsAutoTuneEnabled);
            Assert.True(ObberioApi.IsAutoTuneSettled);
        }

        [Fact]
        public void NetViewReportsPeersZonesAndSimulationAsJson()
        {
            WithSim(() =>
            {
                World[] w = Start(Vector3.zero);
                long client = Uid(w[1]);
                // A 120 ms ping is expected to be rated "fair" in the peer row below.
                Ping(w[0], w[1], 120);
                // Past the 2 s the zone rows are cached.
                World.Run(2.5f);
                w[0].Activate();
                JsonElement peer = JsonDocument.Parse(ObberioApi.GetPeerNetStats()).RootElement.EnumerateArray().Single();
                Assert.Equal((client, 120, "fair", "Steam"), (peer.GetProperty("peerId").GetInt64(), peer.GetProperty("pingMs").GetInt32(),
                    peer.GetProperty("quality").GetString(), peer.GetProperty("platform").GetString()));
                // The server takes the zone east of the player's.
                ZDOMan.instance.m_objectsBySector[ZoneSystem.SectorToIndex(1, 0).Sector].First(z => z.GetPrefab() == "_ZoneCtrl".GetStableHashCode()).SetOwner(ZDOMan.GetSessionID());
                var zones = JsonDocument.Parse(ObberioApi.GetZoneOwners(0, 0, 1)).RootElement.EnumerateArray()
                    .ToDictionary(z => (z.GetProperty("x").GetInt32(), z.GetProperty("z").GetInt32()));
                // A radius of 1 around zone (0,0) covers the 3 by 3 block from (-1,-1) to (1,1),
                // so nine rows.
                Assert.Equal(9, zones.Count);
                Assert.Equal((client, "client", 2), (zones[(0, 0)].GetProperty("simulatedBy").GetInt64(), zones[(0, 0)].GetProperty("ownerName").GetString(),
                    zones[(0, 0)].GetProperty("zdoCountByPeer").GetProperty(client.ToString()).GetInt32()));
                Assert.Equal("server", zones[(1, 0)].GetProperty("simulatedBy").GetString());
                JsonElement sim = JsonDocument.Parse(ObberioApi.GetSimulationState()).RootElement;
                Assert.True(sim.GetProperty("sss").GetBoolean());
                // Only zone (1,0), whose zone controller the server took above, is listed as
                // server-simulated.
                Assert.Equal("[[1,0]]", sim.GetProperty("serverZones").GetRawText());
            });
        }

        [Fact]
        public void NetViewTestCommandPassesInTheWorldsConsole()
        {
            World[] w = Start(Vector3.zero);
            w[1].Activate();
            Console con = Console.instance;
            // Lines already in the console are skipped, so only what this command printed is
            // checked.
            int from = con.m_lines.Count;
            con.TryRunCommand("obberio_netview_test");
            string said = string.Join("\n", con.m_lines.Skip(from));
            // The command prints four checks, and all must report PASS.
            Assert.Equal(4, said.Split('\n').Count(l => l.Contains(" PASS - ")));
            Assert.Contains("[NetViewTest] END PASS: 4 pass, 0 fail", said);
        }
    }
}
