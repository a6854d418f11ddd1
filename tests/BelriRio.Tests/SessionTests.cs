/*
 * Runs several networked worlds in one process and checks what the plug-in's options change: the
 * frame budget, sync paths, ownership, cleanup, RPC handling and the periodic log reports.
 * SessionTest supplies helpers that call Activate on a world before touching ZNetScene.instance or
 * ZDOMan.instance, so each lookup reads that world's objects. A test starts worlds, advances them
 * with World.Run or World.Frame, and then asserts on object state or on log lines read through
 * LogLines. Options a test changes are set back in a finally block or scoped with With, so later
 * tests start from a known setting.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using PlayFab.MultiplayerModels;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    // Helpers for tests that play a session on stand-in worlds.
    public abstract class SessionTest : PluginTest
    {
        /// <summary>
        /// Activates w first so that GetPrefab and Instantiate work in w's scene, then returns
        /// component T from the new instance; Unity's GetComponent gives null when the prefab has
        /// no T.
        /// </summary>
        protected static T Spawn<T>(World w, string prefab, Vector3 at) where T : Component
        {
            w.Activate();
            return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();
        }

        /// <summary>
        /// The network id read from the object's ZDO is the key that Find and Zdo use to reach the
        /// same object in another world.
        /// </summary>
        protected static ZDOID Id(Component c) => c.GetComponent<ZNetView>().GetZDO().m_uid;

        // The world's copy of the object, with that world active.
        protected static T Find<T>(World w, ZDOID id) where T : Component
        {
            w.Activate();
            return ZNetScene.instance.FindInstance(id).GetComponent<T>();
        }

        /// <summary>
        /// Returns the world's record for id; a test checks for null here to show that a world has
        /// dropped the object.
        /// </summary>
        protected static ZDO Zdo(World w, ZDOID id)
        {
            w.Activate();
            return ZDOMan.instance.GetZDO(id);
        }

        /// <summary>
        /// Hands one entry and value pair to the With overload that takes the body first and then
        /// entry-value tuples, as used with two pairs in PatchTimerTimesTheOtherPatchesOfAMethod.
        /// </summary>
        protected static void With<T>(ConfigEntry<T> entry, T value, Action body) => With(body, (entry, value));

        /// <summary>
        /// Reads a field by name through Harmony's AccessTools; when on is null, a static field is
        /// read, as with s_kept.
        /// </summary>
        protected static object Private(Type t, string field, object on = null) => AccessTools.Field(t, field).GetValue(on);

        // Moves the world's player a little each frame, so its object goes out on every send.
        protected static void Walk(World w, float seconds, float dt = 0.1f)
        {
            for (float t = 0f; t < seconds; t += dt)
            {
                w.LocalPlayer.transform.position += new Vector3(0.01f, 0f, 0f);
                World.Frame(dt);
            }
        }
    }

    public class SessionTests : SessionTest
    {
        // A worker in the frame, as the plug-in's time-sliced work asks the budget.
        private sealed class Worker : MonoBehaviour
        {
            /// <summary>
            /// Got holds what the budget granted for this frame's 100 ms request; Ran counts frames
            /// in which MayRun allowed the work.
            /// </summary>
            public float Got;
            public int Ran;

            private void Update()
            {
                Got = FrameHeadroom.Take("test", 100f);
                if (FrameHeadroom.MayRun("test")) Ran++;
            }
        }

        /// <summary>
        /// The frames here are 20 ms, so each 0.6 s window is 30 frames and Ran counts how many of
        /// those let the worker run.
        /// </summary>
        [Fact]
        public void BudgetPoolCapsWorkParitySpacesItAndBusyWindowMeasuresTheRealFrame()
        {
            try
            {
                ObberioBudget.ConfigBudgetPool.Value = true;
                ObberioBudget.ConfigBudgetParity.Value = true;
                World.StartHost();
                Worker w = new GameObject("worker").AddComponent<Worker>();
                // 20 ms frames over a 16.7 ms target: every frame is tight.
                World.Run(1f);
                // Getting less than the 100 ms asked for shows that the pool capped the request on
                // a tight frame.
                Assert.True(w.Got < 100f);
                // The counter is cleared after a warm-up second, so it counts only the window that
                // follows.
                w.Ran = 0;
                World.Run(0.6f);
                // Nine to eleven runs out of 30 frames means that parity let the work run about
                // one frame in three.
                Assert.InRange(w.Ran, 9, 11);
                // The busy span of a stand-in frame is far below the target.
                ObberioBudget.ConfigBudgetBusy.Value = true;
                // One more second passes after the switch before the counter is cleared, so the
                // count covers only frames under the busy-window measure.
                World.Run(1f);
                w.Ran = 0;
                World.Run(0.6f);
                // More than 20 of 30 frames running shows that the measured busy span leaves room
                // on most frames.
                Assert.True(w.Ran > 20);
                Assert.Single(LogLines("frame measure = BusyWindow"));
            }
            finally
            {
                // The chained assignment sets all three options to false even when an assertion
                // above has failed.
                ObberioBudget.ConfigBudgetPool.Value = ObberioBudget.ConfigBudgetParity.Value = ObberioBudget.ConfigBudgetBusy.Value = false;
            }
        }

        [Fact]
        public void KinematicSyncSwitchesLiveBetweenPerCallCheckAndSweep()
        {
            World host = World.StartHost();
            World client = World.StartClient(host);
            ZDOID id = Id(Spawn<ItemDrop>(host, "Stone", new Vector3(20f, 0f, 0f)));
            World.Run(1f);
            ZSyncTransform sync = Find<ZSyncTransform>(client, id);
            Rigidbody body = sync.GetComponent<Rigidbody>();
            // Reads the private kinematic flag of the client's ZSyncTransform on each call, so
            // every assertion sees its current value.
            bool Flag() => (bool)Private(typeof(ZSyncTransform), "m_isKinematicBody", sync);
            try
            {
                // With the sweep off, the per-call check notices that the body turned kinematic
                // within 0.3 s.
                KinematicSweepOwner.Enabled.Value = false;
                body.isKinematic = true;
                World.Run(0.3f);
                Assert.True(Flag());
                // Switching the sweep on while frames are running is the live switch; the clearing
                // of the flag is then given 2.5 s to show up.
                KinematicSweepOwner.Enabled.Value = true;
                body.isKinematic = false;
                World.Run(2.5f);
                Assert.False(Flag());
                Assert.Single(LogLines("[Live] 'Kinematic sync sweep' switched on: ClientSync prefix removed"));
            }
            finally
            {
                // The sweep is left on afterward, whatever the assertions did.
                KinematicSweepOwner.Enabled.Value = true;
            }
        }

        [Fact]
        public void OwnerSafeServerWritesHoldTheRevisionAndKeepTheServerValue()
        {
            World s = World.StartDedicated();
            World c = World.StartClient(s);
            // The client spawns the stone, so the client owns it and the server's copy receives
            // only the server-side writes.
            ZDOID id = Id(Spawn<ItemDrop>(c, "Stone", new Vector3(10f, 0f, 0f)));
            Zdo(c, id).Set("text", "a");
            World.Run(1f, 0.05f);
            ZDO theirs = Zdo(s, id);
            // The revision from before the server's writes is the base for the count at the next
            // assertion.
            uint held = theirs.DataRevision;
            // A server-side script writes five times while the owner changes something else.
            for (int i = 1; i <= 5; i++)
                theirs.Set("text", "b" + i);
            Zdo(c, id).Set("x", 1);
            World.Frame(0.05f);
            // Five writes in one frame raise the revision only once, from held to held + 1.
            Assert.Equal(held + 1, theirs.DataRevision);
            // The owner's next update still carries its old text.
            Zdo(c, id).Set("x", 2);
            World.Run(1f, 0.05f);
            // The owner's later update still carries the text "a", yet both worlds end with the
            // server's "b5".
            Assert.Equal("b5", theirs.GetString("text"));
            Assert.Equal("b5", Zdo(c, id).GetString("text"));
        }

        [Fact]
        public void TerrainRebuildAwayFromThePlayerWaitsForTheNextFrame()
        {
            World.StartHost();
            World.Run(0.5f);
            GameObject go = new GameObject("tile");
            // The tile is placed at x = 128, two zones out, and the zone is taken from that
            // position so its readiness can be checked.
            go.transform.position = new Vector3(128f, 0f, 0f);
            Heightmap tile = go.AddComponent<Heightmap>();
            Vector2s zone = ZoneSystem.GetZone(go.transform.position);
            tile.m_regenRequest = Heightmap.RegenRequest.Rebuild;
            tile.Regenerate();
            // Regenerate leaves the request pending, and the zone is not reported ready until the
            // next frame has run.
            Assert.Equal(Heightmap.RegenRequest.Rebuild, tile.m_regenRequest);
            Assert.False(ZoneSystem.instance.IsZoneReadyForType(zone, ZDO.ObjectType.Default));
            World.Frame();
            Assert.Equal(Heightmap.RegenRequest.None, tile.m_regenRequest);
            Assert.True(ZoneSystem.instance.IsZoneReadyForType(zone, ZDO.ObjectType.Default));
        }

        [Fact]
        public void PatchTimerTimesTheOtherPatchesOfAMethod()
        {
            With(() =>
            {
                World.StartHost();
                // 21 s at 0.1 s steps gives the timer long enough to log its report for
                // ZNet.Update.
                World.Run(21f, 0.1f);
                Assert.Single(LogLines("[PatchTimer] timing 1 method(s): ZNet.Update"));
                // The report for ZNet.Update is expected to list the NetUpdate.Postfix patch among
                // the timed patches.
                Assert.Contains(LogLines("[PatchTimer] ZNet.Update"), l => l.Contains("NetUpdate.Postfix"));
            }, (PatchTimer.ConfigMethods, "ZNet.Update"), (PatchTimer.ConfigEnabled, true));
        }

        [Fact]
        public void SelfCostSwitchedOnLiveReportsTheModsCost()
        {
            try
            {
                World.StartHost();
                World.Run(0.5f);
                // The option is turned on after the host has already run 0.5 s, which exercises
                // the live switch path.
                SelfCost.ConfigEnabled.Value = true;
                // 32 s covers the 30 s window named in the report line.
                World.Run(32f, 0.1f);
                Assert.Single(LogLines("[Live] 'Self Cost Census' switched on"));
                Assert.NotEmpty(LogLines("[SelfCost] last 30 s: this mod"));
            }
            finally
            {
                SelfCost.ConfigEnabled.Value = false;
            }
        }

        [Fact]
        public void AllocationSiteCensusCountsTheNetworkPaths()
        {
            World s = World.StartDedicated();
            World c = World.StartClient(s);
            // The client walks for 31 s so its player object goes out on every send and the 30 s
            // census has deserializations to count.
            Walk(c, 31f);
            // A line reading "Deserialize 0," would mean nothing was counted, so at least one line
            // must have a different count.
            Assert.Contains(LogLines("[AllocSites] last 30 s: ZDO.Deserialize "), l => !l.Contains("Deserialize 0,"));
        }

        [Fact]
        public void PerfLineComesEveryMinuteWithTheFilterReportAndTheDirectCallCensus()
        {
            Start(Vector3.zero);
            // The filter returns false for every call it sees; the test checks only that it was
            // called.
            Api.ObberioApi.RegisterRoutedRpcFilter("perf", (s, t, m, pkg) => false, 0);
            try
            {
                With(RpcTypedInvoke.ConfigEnabled, true, () =>
                {
                    // A single invoke is sent, which matches the "perf 1 calls" line in the filter
                    // report.
                    ZRoutedRpc.instance.InvokeRoutedRPC("Test_Perf");
                    // 61 s at 0.5 s steps covers the 60 s perf window.
                    World.Run(61f, 0.5f);
                });
            }
            finally { Api.ObberioApi.UnregisterRoutedRpcFilter("perf"); }
            Assert.NotEmpty(LogLines("[OBBERIO perf] last 60 s"));
            Assert.Single(LogLines("[ObberioApi] routed-RPC filters: perf 1 calls"));
            Assert.Contains(LogLines("[RpcTypedInvoke] RPC direct calls "), l => !l.Contains("direct calls 0,"));
        }

        [Fact]
        public void EnteringANewZoneLogsItsSlowestFrameOnce()
        {
            World[] w = Start(Vector3.zero);
            // Three zones out, past the near area until the player steps into zone 1.
            w[0].Activate();
            // At 64 units a zone, x = 192 is zone 3; the record is persistent, so it stays while
            // no player is near.
            ZDOMan.instance.CreateNewZDO(new Vector3(192f, 0f, 0f), "Beast".GetStableHashCode()).Persistent = true;
            World.Run(1f);
            // Moving to x = 70 puts the player in zone 1, since 70 / 64 is about 1.09, and that
            // brings the Beast's zone into range.
            w[1].LocalPlayer.transform.position = new Vector3(70f, 0f, 0f);
            // The record of the frame that builds the Beast, read as that frame ends.
            double createMs = 0, prefabMs = -1;
            // At 20 ms a frame, 95 frames are 1.9 s; the last frame that created something leaves
            // its create and prefab times here.
            for (int i = 0; i < 95; i++)
            {
                World.Frame();
                ZoneLoadFrames.Frame f = ZoneLoadFrames.Current;
                if (f.Created > 0) { createMs = f.CreateMs; prefabMs = f.PrefabMs.Values.Sum(); }
            }
            // The create time includes the time spent on prefabs, so it can never be below their
            // sum.
            Assert.True(createMs > 0 && createMs >= prefabMs, createMs + " ms, prefabs " + prefabMs + " ms");
            // At 1.9 s the 2 s window after entering has not closed yet, so no line should have
            // been written.
            Assert.Empty(LogLines("[ZoneLoad]"));
            // The extra 0.5 s closes the window, and the entry is logged once with the slowest
            // frame.
            World.Run(0.5f);
            Assert.Single(LogLines("[ZoneLoad] entered zone 1,0: slowest frame of the next 2 s took 20.0 ms, frame "));
        }

        [Fact]
        public void NetSplitAndRpcCensusLinesComeEveryFiveSeconds()
        {
            World h = World.StartHost();
            World c = World.StartClient(h);
            h.Activate();
            ZRoutedRpc.instance.Register("Test_Ping", _ => { });
            // 60 frames of 0.2 s are 12 s, two full 5 s windows, with a ping sent from the client
            // on every frame.
            for (int i = 0; i < 60; i++)
            {
                c.Activate();
                ZRoutedRpc.instance.InvokeRoutedRPC(h.Net.GetUID(), "Test_Ping");
                World.Frame(0.2f);
            }
            Assert.NotEmpty(LogLines("[NetSplit] last 5 s: ZNet.Update"));
            // ": 0 routed" would mean an empty window, so at least one census line must count
            // routed calls.
            Assert.Contains(LogLines("[RpcCensus] last 5 s: "), l => !l.Contains(": 0 routed"));
        }

        [Fact]
        public void FastLeaveCleanupSwitchedOnLiveCleansUpAfterALeavingPlayer()
        {
            World s = World.StartDedicated();
            World c = World.StartClient(s);
            World.Run(1f);
            ZDOID player = c.LocalPlayer.GetZDOID();
            s.Activate();
            // Turning the option off and then on while the server runs takes the live path that
            // builds the cleanup list.
            DisconnectSweep.ConfigEnabled.Value = false;
            DisconnectSweep.ConfigEnabled.Value = true;
            Assert.NotNull(Zdo(s, player));
            // The player's connection ends (a world shut down here would empty the shared pool).
            c.Activate();
            // The client ends its own connection instead of shutting its world down, which would
            // empty the shared pool.
            ZNet.instance.Disconnect(ZNet.instance.GetServerPeer());
            World.Run(0.5f);
            // Within 0.5 s the server has destroyed the leaving player's record.
            Assert.Null(Zdo(s, player));
            Assert.Single(LogLines("[Live] 'Fast Leave Cleanup' switched on: leave cleanup list built now"));
            Assert.Single(LogLines("[DisconnectSweep] leave cleanup: 1 destroyed"));
        }

        [Fact]
        public void MapIconJumpsWithATeleport()
        {
            World s = World.StartDedicated();
            World a = World.StartClient(s, "a");
            World b = World.StartClient(s, "b");
            // Only b publishes its position, so a's map shows a pin for b.
            b.Net.m_publicReferencePosition = true;
            World.Run(3f);
            Vector3 to = b.LocalPlayer.transform.position + new Vector3(300f, 0f, 0f);
            b.LocalPlayer.transform.position = to;
            // After a 300-unit jump, 0.6 s is allowed for a's pin to come within 1 unit of the new
            // spot.
            World.Run(0.6f);
            a.Activate();
            Assert.True(Vector3.Distance(to, Minimap.instance.m_playerPins.Single(p => p.m_name == "b").m_pos) < 1f);
        }

        [Fact]
        public void OwnedPositionIsPutBackAfterArrivingData()
        {
            World s = World.StartDedicated();
            World c = World.StartClient(s);
            Transform stone = Spawn<Transform>(c, "Stone", new Vector3(10f, 0f, 0f));
            ZDOID id = Id(stone);
            World.Run(1f);
            // Restored counts put-back positions; the value before is the base for the increase of
            // exactly one.
            long before = OwnedPositionEcho.Restored;
            // The server moves its copy 5 units away from where the owning client holds the stone.
            Zdo(s, id).SetPosition(stone.position + new Vector3(5f, 0f, 0f));
            World.Run(0.5f);
            // When the data arrives, the client's record is set back to the client's own transform
            // position.
            Assert.Equal(stone.position, Zdo(c, id).GetPosition());
            Assert.Equal(before + 1, OwnedPositionEcho.Restored);
        }

        [Fact]
        public void OwnershipClaimProbeLogsAClientTakingACreature()
        {
            World h = World.StartHost();
            World c = World.StartClient(h);
            ZDOID id = Id(Spawn<Character>(h, "Brute", new Vector3(4f, 0f, 4f)));
            World.Run(1f);
            // The client claims a creature that the host spawned and owns, which should produce
            // exactly one probe line.
            Find<ZNetView>(c, id).ClaimOwnership();
            Assert.Single(LogLines("[OwnerClaim] this game took Brute (owner was the server)"));
        }

        [Fact]
        public void PeerStallsFlagsAClientThatKeepsPausing() => With(PeerStalls.ConfigEnabled, true, () =>
        {
            World s = World.StartDedicated();
            World a = World.StartClient(s, "a");
            World.StartClient(s, "b");
            // 62 s of walking gives a baseline before any pause.
            Walk(a, 62f);
            for (int i = 0; i < 6; i++)
            {
                // Turning a's network off for 0.5 s makes one pause; there are six, each followed
                // by 1.5 s of walking.
                a.Net.enabled = false;
                World.Run(0.5f, 0.1f);
                a.Net.enabled = true;
                Walk(a, 1.5f);
            }
            // Six pauses still flag a only once.
            Assert.Single(LogLines("[PeerStalls] a flagged as struggling"));
        });

        [Fact]
        public void AutoPickupLeavesADropItCannotCarry()
        {
            World h = World.StartHost();
            World c = World.StartClient(h);
            // The host's pickup range is zero so it doesn't take the stone itself, and the client
            // can carry only 1 unit of weight.
            h.LocalPlayer.m_autoPickupRange = 0f;
            c.LocalPlayer.m_maxCarryWeight = 1f;
            ZDOID id = Id(Spawn<ItemDrop>(h, "Stone", h.LocalPlayer.transform.position + Vector3.right));
            World.Run(1f);
            // The host still owns the stone, so the client did not pick it up.
            Assert.Equal(h.Net.GetUID(), Zdo(h, id).GetOwner());
        }

        // A routed call with three values from a client to the server, as the handler gets it.
        private static void CallAndCheck()
        {
            World s = World.StartDedicated();
            World c = World.StartClient(s);
            World.Run(0.5f);
            (long, int, string, Vector3) got = default;
            s.Activate();
            ZRoutedRpc.instance.Register<int, string, Vector3>("Test_Values", (from, i, t, v) => got = (from, i, t, v));
            c.Activate();
            ZRoutedRpc.instance.InvokeRoutedRPC(s.Net.GetUID(), "Test_Values", 7, "seven", new Vector3(1f, 2f, 3f));
            World.Run(0.2f);
            // Comparing whole tuples also checks that the handler's sender is the client's id.
            Assert.Equal((c.Net.GetUID(), 7, "seven", new Vector3(1f, 2f, 3f)), got);
        }

        [Fact]
        public void RpcArgumentListReadsTheSameValuesWithLessGarbage()
        {
            CallAndCheck();
            // The parameters of an Action<long> lambda give a list with a single long, the shape
            // Deserialize reads.
            ParameterInfo[] ps = ((Action<long>)(_ => { })).Method.GetParameters();
            long Garbage()
            {
                ZPackage pkg = new ZPackage();
                // Counts the bytes allocated on this thread across 100 Deserialize calls on an
                // empty package.
                long at = GC.GetAllocatedBytesForCurrentThread();
                for (int i = 0; i < 100; i++)
                    ZNetView.Deserialize(1L, ps, pkg);
                return GC.GetAllocatedBytesForCurrentThread() - at;
            }
            long reused = Garbage(), fresh = 0;
            // The same measure with the argument list off must allocate more than with the test's
            // current setting.
            With(RpcArgumentList.ConfigEnabled, false, () => fresh = Garbage());
            Assert.True(reused < fresh);
        }

        [Fact]
        public void RpcHandlersAreCalledDirectly() => With(RpcTypedInvoke.ConfigEnabled, true, () =>
        {
            // Expects the direct-call count as the fourth space-separated word with a trailing
            // comma, as in "RPC direct calls 5,", which gives 5.
            int Direct() => int.Parse(RpcTypedInvoke.Census().Split(' ')[3].TrimEnd(','));
            int before = Direct();
            CallAndCheck();
            Assert.True(Direct() > before);
        });

        [Fact]
        public void ZdoSendPackagesAreReusedAndCarryTheSameData()
        {
            World h = World.StartHost();
            World c = World.StartClient(h);
            ZDOID id = Id(Spawn<ItemDrop>(h, "Stone", new Vector3(9f, 0f, 9f)));
            Zdo(h, id).Set("mark", 12345);
            World.Run(1f);
            Assert.Equal(12345, Zdo(c, id).GetInt("mark"));
            // A non-empty first kept package shows that the send went through the pool.
            Assert.True(((ZPackage[])Private(typeof(SendZdoPackagePool), "s_kept"))[0].Size() > 0);
            // The pool logged nothing at startup.
            Assert.DoesNotContain(StartLog, l => l.Contains("[SendZdoPackagePool]"));
        }

        [Fact]
        public void ServerSimulationCeilingCapsAJoiningPlayer() => With(ServerSimCeiling.ConfigLevel, 0, () =>
        {
            World s = World.StartDedicated();
            World c = World.StartClient(s);
            World.Run(0.5f);
            // With the ceiling at level 0, the joining client gets the level 0 near distance,
            // while the server keeps the default level.
            Assert.Equal(SimulationDistance.GetSimulationDistance(0).NearSimulationDistance, c.Net.GetSimulationDistance().NearSimulationDistance);
            Assert.Equal(SimulationDistance.GetSimulationDistance(SimulationDistance.DefaultLevel).NearSimulationDistance, s.Net.GetSimulationDistance().NearSimulationDistance);
        });

        [Fact]
        public void StaleOwnerGuardKeepsTheServersOwner() => With(StaleOwnerGuard.ConfigOn, true, () =>
        {
            World s = World.StartDedicated();
            World c = World.StartClient(s);
            ZDOID id = Id(Spawn<ItemDrop>(c, "Stone", new Vector3(10f, 0f, 0f)));
            World.Run(1f, 0.05f);
            // The client's update leaves in this frame; the server takes the stone before it arrives.
            Zdo(c, id).Set("x", 1);
            World.Frame(0.05f);
            Zdo(s, id).SetOwner(s.Net.GetUID());
            World.Run(0.5f, 0.05f);
            Assert.Equal(s.Net.GetUID(), Zdo(s, id).GetOwner());
            // The stale claim is dropped, so both worlds agree that the server is the owner.
            Assert.Equal(s.Net.GetUID(), Zdo(c, id).GetOwner());
        });

        [Fact]
        public void DedicatedServerSkipsWearOnPiecesNothingCanHurt()
        {
            World s = World.StartDedicated();
            ZDOID marker = Id(Spawn<WearNTear>(s, "Marker", new Vector3(5f, 0f, 5f)));
            ZDOID wall = Id(Spawn<WearNTear>(s, "wood_wall", new Vector3(8f, 0f, 5f)));
            World.Run(2.5f, 0.1f);
            // A -1 default shows that no health was ever written for the marker, while the wall's
            // health was written as 100.
            Assert.Equal(-1f, Zdo(s, marker).GetFloat("health", -1f));
            Assert.Equal(100f, Zdo(s, wall).GetFloat("health", -1f));
        }

        [Fact]
        public void ServerCorrectsAForgedRoutedSender()
        {
            World s = World.StartDedicated();
            World c = World.StartClient(s);
            World.Run(0.5f);
            long from = 0;
            s.Activate();
            ZRoutedRpc.instance.Register<int>("Test_Sender", (sender, v) => from = sender);
            // The message is built by hand so the sender field can carry 4242, an id that doesn't
            // match the client.
            var data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = 4242, m_targetPeerID = s.Net.GetUID(), m_methodHash = "Test_Sender".GetStableHashCode() };
            data.m_parameters.Write(1);
            ZPackage pkg = new ZPackage();
            data.Serialize(pkg);
            c.Activate();
            ZNet.instance.GetServerPeer().m_rpc.Invoke("RoutedRPC", pkg);
            World.Run(0.2f);
            // The handler sees the client's real id, not the forged one.
            Assert.Equal(c.Net.GetUID(), from);
        }

        [Fact]
        public void JoinCodeCheckWithNoLobbyListIsRetried()
        {
            ZPlayFabMatchmaking m = new ZPlayFabMatchmaking();
            // A result without a lobby list is passed to the success handler.
            m.OnCheckJoinCodeSuccess(new FindLobbiesResult());
            // After the handler, the retry count reads 2 and one more check has been scheduled.
            Assert.Equal(2, m.m_retries);
            Assert.Equal(1, m.m_scheduledChecks);
        }
    }
}
