/*
 * Checks four things. A late block still parries a creature owned across the connection. The
 * verify and census log lines are written. A dedicated server marks and sends prefabs registered
 * as distant, and a client passes the registrations on to EbmApi. ObberioRing.Sector follows
 * FatApi.HaloZonesOn. Join builds the server and client worlds each test starts from. Beast makes
 * a creature in a chosen world and returns the client's copy. Parried calls the local player's
 * BlockAttack with a block timer the test sets. Each test puts the static settings it changed back
 * in finally, so an assertion failure does not leak them into later tests.
 */
using System.Threading;
using Ebm;
using HarmonyLib;
using UnityEngine;
using VerdantsAscent;
using Xunit;

namespace BelriRio.Tests
{
    public class ParryAndDistantTests : PluginTest
    {
        /// <summary>
        /// Gives by-reference access to Humanoid's private m_blockTimer, so a test can set how long
        /// the block has been raised instead of waiting in game time, and read the value back
        /// afterwards.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> s_blockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        /// <summary>
        /// Prefab hash used to create bare Rock objects straight in ZDOMan, without instantiating
        /// the prefab.
        /// </summary>
        private static readonly int s_rock = "Rock".GetStableHashCode();

        // A dedicated server and a client joined to it over a socket reporting pingMs.
        private static (World server, World client) Join(int pingMs)
        {
            World server = World.StartDedicated();
            World client = World.StartClient(server);
            ((ZSteamSocket)client.Net.GetServerPeer().m_socket).m_ping = pingMs;
            // One second of run time lets the client finish joining before a test uses its peer or
            // ping.
            World.Run(1f);
            return (server, client);
        }

        // A creature made in one world, as the client sees it.
        private static Character Beast(World owner, World client, float x)
        {
            owner.Activate();
            // The creature is made while the owner world is active, so that world owns it; only
            // its ZDOID is kept, because the instance here belongs to the owner's scene.
            ZDOID id = Object.Instantiate(ZNetScene.instance.GetPrefab("Beast"), new Vector3(x, 0f, 3f), Quaternion.identity).GetComponent<Character>().GetZDOID();
            // The second of run time lets the object reach the client, where FindInstance finds
            // the client's own instance under the same id.
            World.Run(1f);
            client.Activate();
            return ZNetScene.instance.FindInstance(id).GetComponent<Character>();
        }

        // The local player's block, raised that long ago, meets the attacker's hit: a parry staggers it.
        private static bool Parried(float blockSeconds, Character attacker)
        {
            s_blockTimer(Player.m_localPlayer) = blockSeconds;
            Player.m_localPlayer.BlockAttack(new HitData { m_dir = Vector3.forward }, attacker);
            // BlockAttack staggers the hitting creature only when the block counts as a parry, so
            // its stagger state is the answer.
            return attacker.IsStaggering();
        }

        [Fact]
        public void LateBlockParriesRemoteAttackerWithinTwicePing()
        {
            // The parry setting is static, so finally turns it off again even when an assertion
            // fails.
            LagFairParry.ConfigEnabled.Value = true;
            try
            {
                (World server, World client) = Join(60);
                // The first two creatures are made on the server and are remote to the client. The
                // third is made in the client world, so it is local and gets no ping allowance.
                Character remote1 = Beast(server, client, 2f), remote2 = Beast(server, client, 4f), local = Beast(client, client, 6f);
                // 2 × 60 ms come off: 360 ms counts as 240 ms, inside the 250 ms window; 380 ms does not.
                Assert.True(Parried(0.36f, remote1));
                // 380 ms less 120 ms is 260 ms, past the 250 ms window, so there is no stagger.
                Assert.False(Parried(0.38f, remote2));
                // Without the allowance, 360 ms is outside the 250 ms window.
                Assert.False(Parried(0.36f, local));
                // The timer still holds the value the test wrote, so any adjustment made for the
                // parry check is not left behind.
                Assert.Equal(0.36f, s_blockTimer(Player.m_localPlayer));
            }
            finally { LagFairParry.ConfigEnabled.Value = false; }
        }

        [Fact]
        public void VerifyLogsGrantedParryAndCensusLine()
        {
            LagFairParry.ConfigEnabled.Value = LagFairParry.ConfigVerify.Value = true;
            // The old log level is saved for finally. Debug is needed for both expected lines to
            // be written.
            LoggerOptions.Level level = LoggerOptions.ConfigLogLevel.Value;
            LoggerOptions.ConfigLogLevel.Value = LoggerOptions.Level.Debug;
            try
            {
                (World server, World client) = Join(60);
                Character remote = Beast(server, client, 2f);
                World.Run(31f); // the census reports at most once in 30 s
                Assert.True(Parried(0.36f, remote));
                // The verify line reports the granted parry and that the timer was put back to 360
                // ms after the check.
                Assert.Single(LogLines("verify: granted parry, BlockAttack returned True, timer restored to 360 ms"));
                // Single also proves the census line was written only once over the 31 s run.
                Assert.Single(LogLines("perfect only through the path delay (ping 60 ms), verify failures 0"));
            }
            finally
            {
                LagFairParry.ConfigEnabled.Value = LagFairParry.ConfigVerify.Value = false;
                LoggerOptions.ConfigLogLevel.Value = level;
            }
        }

        [Fact]
        public void DedicatedServerMarksRegisteredPrefabDistantAndSendsIt()
        {
            // Calls records every request passed to Ebm. It is cleared under its lock so the last
            // assertion sees only calls made by this test.
            lock (EbmApi.Calls) EbmApi.Calls.Clear();
            try
            {
                (World server, World client) = Join(0);
                server.Activate();
                // Created before the prefab is registered, so the scan must mark objects that
                // already exist, not only new ones.
                ZDO far = ZDOMan.instance.CreateNewZDO(new Vector3(5000f, 0f, 5000f), s_rock);
                // An empty name is refused: Register returns false and logs the reason instead of
                // registering anything.
                Assert.False(DistantPrefabs.Register("", 500f));
                Assert.Single(LogLines("RegisterDistantPrefab refused: empty prefab name"));
                Assert.True(DistantPrefabs.Register("Rock", 500f));
                World.Run(12f); // the server's scan runs at most 10 s apart
                Assert.True(far.Distant);
                client.Activate();
                // The client's copy carries the mark as well. ?. yields null if the object never
                // reached the client, and Assert.True fails on null.
                Assert.True(ZDOMan.instance.GetZDO(far.m_uid)?.Distant);

                server.Activate();
                Assert.True(DistantPrefabs.Unregister("Rock"));
                ZDO later = ZDOMan.instance.CreateNewZDO(new Vector3(-5000f, 0f, 5000f), s_rock);
                World.Run(12f);
                // After Unregister, a Rock created later stays unmarked through the next scans.
                Assert.False(later.Distant);
                client.Activate();
                // Without the mark, the rock 5000 units out never reaches the client.
                Assert.Null(ZDOMan.instance.GetZDO(later.m_uid));
                // No Ebm call was made, because this registration ran in the dedicated server
                // world.
                Assert.Empty(EbmApi.Calls);
            }
            finally { DistantPrefabs.Unregister("Rock"); }
        }

        [Fact]
        public void ClientPassesRegistrationsOnToEbm()
        {
            lock (EbmApi.Calls) EbmApi.Calls.Clear();
            try
            {
                // Registered before any world, as another mod's Awake would; each client world's
                // start passes it on again, the dedicated server's does not.
                Assert.True(DistantPrefabs.Register("Rock", 300f));
                (World server, World client) = Join(0);
                DistantPrefabs.Refresh();
                Assert.True(DistantPrefabs.Unregister("Rock"));
                // The first entry comes from Register, made before any world existed. The second
                // comes from the client world's start, and the server's start adds none. Refresh
                // and Unregister follow in call order.
                Assert.Equal(new[] { "RegisterDistantPrefab Rock 300", "RegisterDistantPrefab Rock 300", "RefreshDistantPrefabs", "UnregisterDistantPrefab Rock" }, EbmApi.Calls);
            }
            finally { DistantPrefabs.Unregister("Rock"); }
        }

        [Fact]
        public void RingSectorsComeFromFatApiWhileItsRingIsOn()
        {
            // The same point gets sector (98, 1) while FatApi's ring is on and (-2, 1) when it is
            // off.
            Vector3 p = new Vector3(-100f, 0f, 70f);
            try
            {
                FatApi.HaloZonesOn = true;
                Thread.Sleep(300); // ObberioRing.On keeps its answer for 250 ms
                Assert.Equal(new Vector2s(98, 1), ObberioRing.Sector(p));
                FatApi.HaloZonesOn = false;
                // Sleeping past the 250 ms cache again, so the next answer is computed with the
                // ring off.
                Thread.Sleep(300);
                Assert.Equal(new Vector2s(-2, 1), ObberioRing.Sector(p));
            }
            finally { FatApi.HaloZonesOn = false; }
        }
    }
}
