/*
 * Checks the transform sync hooks. It covers when the owner-sync and handoff prefixes attach and
 * detach, how the write-rate limit and the idle deadband change how often a position reaches its
 * ZDO, and whether the net census logs traffic and remote motion. Writes moves objects by a step
 * before each frame and counts, per object, the frames in which its ZDO position changed.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    public class OwnerSyncTests : PluginTest
    {

        // A creature the host spawns and so runs.
        private static Transform Spawn(string prefab, float x) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, 5f), Quaternion.identity).transform;

        // Frames whose transform write reached the ZDO, the objects moved by step before each frame.
        private static int[] Writes(float seconds, Transform[] objects, Func<int, Vector3> step)
        {
            int[] writes = new int[objects.Length];
            ZDO[] zdos = objects.Select(o => o.GetComponent<ZNetView>().GetZDO()).ToArray();
            // One frame per 0.02 s, so 2 s gives 100 frames.
            for (int f = 0; f < seconds / 0.02f; f++)
            {
                // Positions are taken before the move, so a change after the frame means that
                // frame wrote the transform.
                Vector3[] before = zdos.Select(z => z.GetPosition()).ToArray();
                foreach (Transform o in objects) o.position += step(f);
                World.Frame();
                for (int i = 0; i < zdos.Length; i++)
                    if (zdos[i].GetPosition() != before[i]) writes[i]++;
            }
            return writes;
        }

        [Fact]
        public void OwnerSyncPrefixFollowsItsRoles()
        {
            World.StartDedicated();
            World.Run(0.2f);
            // Detached at first, it follows the deadband setting and then server authority.
            Assert.False(ZSyncHookGate.OwnerSyncAttached);
            IdleCreatureDeadband.ConfigOn.Value = true;
            Assert.True(ZSyncHookGate.OwnerSyncAttached);
            IdleCreatureDeadband.ConfigOn.Value = false;
            Assert.False(ZSyncHookGate.OwnerSyncAttached);
            With(() =>
            {
                World.Run(0.2f);
                Assert.True(ZSyncHookGate.OwnerSyncAttached);
            }, (BelriRio.ConfigEnableServerAuthority, true));
            World.Run(0.2f);
            Assert.False(ZSyncHookGate.OwnerSyncAttached);
            // Each attach or detach is logged once with its reason.
            Assert.Single(LogLines("[ZSyncHooks] OwnerSync attached (Idle Creature Deadband changed;"));
            Assert.Single(LogLines("[ZSyncHooks] OwnerSync attached (Server-Side Simulation on;"));
            Assert.Single(LogLines("[ZSyncHooks] OwnerSync detached (Server-Side Simulation off;"));
        }

        [Fact]
        public void WriteRateHoldsAListedObjectToItsRate()
        {
            With(() =>
            {
                World.StartHost();
                // Both objects move 0.05 m every frame for 100 frames, but only Beast is on the
                // list.
                int[] writes = Writes(2f, new[] { Spawn("Beast", 3f), Spawn("Brute", -3f) }, f => new Vector3(0.05f, 0f, 0f));
                // Held to 5 writes a second for 2 s gives about 10; the unlisted Brute is written
                // every frame, 100 times.
                Assert.InRange(writes[0], 9, 11);
                Assert.Equal(100, writes[1]);
            }, (TransformWriteRate.ConfigEnabled, true), (TransformWriteRate.ConfigPrefabs, "Boat, Beast"), (TransformWriteRate.ConfigWritesPerSecond, 5f));
        }

        [Fact]
        public void IdleDeadbandSkipsJitterAndSendsAMove()
        {
            With(() =>
            {
                World.StartHost();
                Transform beast = Spawn("Beast", 3f);
                World.Frame();
                ZDO zdo = beast.GetComponent<ZNetView>().GetZDO();
                Vector3 at = zdo.GetPosition();
                // Alternating ±(0.003, 0, 0.001) each frame keeps the beast where it was, so the
                // deadband lets no write through.
                Assert.Equal(0, Writes(1f, new[] { beast }, f => (f % 2 == 0 ? 1f : -1f) * new Vector3(0.003f, 0f, 0.001f))[0]);
                Assert.Equal(at, zdo.GetPosition());
                // A 0.5 m step is a real move and is written on the next frame.
                beast.position += new Vector3(0.5f, 0f, 0f);
                World.Frame();
                Assert.Equal(beast.position, zdo.GetPosition());
            }, (IdleCreatureDeadband.ConfigOn, true));
        }

        [Fact]
        public void HandoffPrefixFollowsPeersOfAHost()
        {
            World host = World.StartHost();
            World.Run(0.2f);
            // Alone, the host has no peers and so no handoff prefix.
            Assert.False(ZSyncHookGate.HandoffAttached);
            World client = World.StartClient(host);
            World.Run(0.5f);
            Assert.True(ZSyncHookGate.HandoffAttached);
            client.Shutdown();
            World.Run(0.5f);
            Assert.False(ZSyncHookGate.HandoffAttached);
            Assert.NotEmpty(LogLines("[ZSyncHooks] handoff prefix attached (a peer connected; 1 peer(s))"));
            Assert.NotEmpty(LogLines("[ZSyncHooks] handoff prefix detached (a peer left; 0 peer(s))"));
        }

        [Fact]
        public void NetLegCensusLogsTrafficAndRemoteMotion()
        {
            With(() =>
            {
                World host = World.StartHost();
                World.StartClient(host);
                // 21 s covers two 10 s census windows; Last reads the newest.
                World.Run(21f);
                Assert.Contains("ZDO packages", LogLines("[NetTraffic] last 10 s per peer:").Last());
                Assert.Contains("1 remote player(s)", LogLines("[RemoteMotion] last 10 s:").Last());
            }, (LoggerOptions.ConfigLogLevel, LoggerOptions.Level.Debug));
        }
    }
}
