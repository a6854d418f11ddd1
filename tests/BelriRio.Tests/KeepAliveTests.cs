/*
 * Exercises the keep-alive registry on a dedicated server. Plain areas have a cap and an idle
 * timeout, homesteads are counted in zones with per-owner and total limits, and a load guard holds
 * new areas while frames are slow. The registry also reports coverage and creature skips through
 * FixesApi. Rules applies the settings for one test and restores the defaults in finally, so a
 * failing assertion can't leave the limits changed.
 */
using System;
using FiresFixes.Api;
using UnityEngine;
using Xunit;

namespace BelriRio.Tests
{
    public class KeepAliveTests : PluginTest
    {
        /// <summary>
        /// Every area reports (10, 0, 10), and the position never changes, so areas can go idle.
        /// </summary>
        private static readonly Func<Vector3?> Here = () => new Vector3(10f, 0f, 10f);

        // Rules for one test on a dedicated server; the defaults come back at the end.
        private static void Rules(Action test, int maxAreas = 8, int idleMinutes = 10, float holdMs = 0f, int homeMax = 4, int perOwner = 1)
        {
            World.StartDedicated();
            // Besides the limits under test, the settle time is 20 ms and the three memory values
            // are 0.
            CompanionKeepAlive.ApplySettings(true, maxAreas, idleMinutes, holdMs, 20f, 0f, 0f, 0f, true, homeMax, perOwner);
            try { test(); }
            finally
            {
                CompanionKeepAlive.ApplySettings(true, CompanionKeepAlive.DefaultMaxAreas, CompanionKeepAlive.DefaultIdleMinutes,
                    CompanionKeepAlive.DefaultHoldMs, CompanionKeepAlive.DefaultSettleMs, CompanionKeepAlive.DefaultMemHoldPercent,
                    CompanionKeepAlive.DefaultMemHoldMinGB, CompanionKeepAlive.DefaultMemSettlePercent, true,
                    CompanionKeepAlive.DefaultHomeMax, CompanionKeepAlive.DefaultHomesPerOwner);
            }
        }

        [Fact]
        public void AreaIsCappedGoesIdleAndIsRemoved()
        {
            Rules(() =>
            {
                Assert.True(CompanionKeepAlive.Add("a", Here, ZDOID.None));
                // Pinned "b" is registered but waits, because "a" already takes the cap of 1.
                Assert.True(CompanionKeepAlive.Add("b", Here, ZDOID.None, pinned: true));
                Assert.Equal("active", CompanionKeepAlive.StateOf("a"));
                Assert.Equal("over the cap", CompanionKeepAlive.StateOf("b"));
                // Unmoved for a minute: "a" goes idle and frees the cap for the pinned "b".
                World.Run(61f, 0.5f);
                Assert.Equal("idle", CompanionKeepAlive.StateOf("a"));
                Assert.Equal("active", CompanionKeepAlive.StateOf("b"));
                // Only "b" is still kept alive; idle "a" no longer counts.
                Assert.Single(CompanionKeepAlive.Points);
                Assert.True(CompanionKeepAlive.Remove("a"));
                Assert.True(CompanionKeepAlive.Remove("b"));
                // A second removal of the same id returns false.
                Assert.False(CompanionKeepAlive.Remove("b"));
                Assert.Equal("not registered", CompanionKeepAlive.StateOf("a"));
                Assert.Empty(CompanionKeepAlive.Points);
            }, maxAreas: 1, idleMinutes: 1);
        }

        [Fact]
        public void HomesteadCountsZonesAndKeepsThePerOwnerLimit()
        {
            Rules(() =>
            {
                Vector3 home = new Vector3(130f, 0f, 0f);
                // The third argument is the radius; owner 7 may hold one homestead.
                Assert.Equal("active", CompanionKeepAlive.AddHome(home, 7L, 1, out bool added));
                Assert.True(added);
                // Owner 7 already has one, so a second homestead elsewhere is refused and added
                // stays false.
                Assert.StartsWith("refused: owner 7 already has 1 of 1", CompanionKeepAlive.AddHome(new Vector3(600f, 0f, 0f), 7L, 1, out added));
                Assert.False(added);
                // Radius 1 covers its own zone and the four beside it.
                CompanionKeepAlive.HomeCounts(out int active, out int registered, out int cap, out int zones);
                // cap is the homeMax default of 4 from Rules, and radius 1 covers 5 zones.
                Assert.Equal((1, 1, 4, 5), (active, registered, cap, zones));
                // One kept-alive point per covered zone.
                Assert.Equal(5, CompanionKeepAlive.Points.Count);
                Assert.True(CompanionKeepAlive.RemoveHome(home));
                Assert.Equal("not registered", CompanionKeepAlive.HomeState(home));
            });
        }

        [Fact]
        public void GuardHoldsNewAreasUnderLoad()
        {
            Rules(() =>
            {
                // A 0.2 s frame is 200 ms, past the 100 ms hold, so the guard starts holding.
                World.Frame(0.2f);
                Assert.StartsWith("holding new areas: frame 200 ms", CompanionKeepAlive.Guard);
                CompanionKeepAlive.Add("held", Here, ZDOID.None);
                // The fifth argument exempts this area from the guard, so it turns active at once.
                CompanionKeepAlive.Add("exempt", Here, ZDOID.None, false, true);
                Assert.Equal("held by the guard", CompanionKeepAlive.StateOf("held"));
                Assert.Equal("active", CompanionKeepAlive.StateOf("exempt"));
                // A 10 ms frame is under the hold; the guard opens, and the held area turns active
                // without being added again.
                World.Frame(0.01f);
                Assert.Equal("open", CompanionKeepAlive.Guard);
                Assert.Equal("active", CompanionKeepAlive.StateOf("held"));
                CompanionKeepAlive.Remove("held");
                CompanionKeepAlive.Remove("exempt");
            }, holdMs: 100f);
        }

        [Fact]
        public void FarIdleHandoffRegistersWithTheOtherModAndForwardsSkips()
        {
            Rules(() =>
            {
                // Registered at the first world load with the API's stand-in.
                Func<Vector3, bool> covers = FixesApi.KeepAlives["ValleNia"];
                // With no area registered, the point is not covered.
                Assert.False(covers(new Vector3(10f, 0f, 10f)));
                CompanionKeepAlive.Add("pet", Here, ZDOID.None);
                // With "pet" at (10, 0, 10), a point 60 m away is covered and one about 990 m away
                // is not.
                Assert.True(covers(new Vector3(70f, 0f, 10f)));
                Assert.False(covers(new Vector3(1000f, 0f, 10f)));
                CompanionKeepAlive.Remove("pet");

                // ForwardSkip mirrors the skip into FixesApi.CreatureSkips under the same id, and
                // ForwardRemove takes it out again.
                Assert.True(FarIdleHandoff.ForwardSkip("other.mod", c => true));
                Assert.True(FixesApi.CreatureSkips.ContainsKey("other.mod"));
                Assert.True(FarIdleHandoff.ForwardRemove("other.mod"));
                Assert.False(FixesApi.CreatureSkips.ContainsKey("other.mod"));
            });
        }

        [Fact]
        public void BadInputIsRefusedWithItsReason()
        {
            Rules(() =>
            {
                Assert.False(CompanionKeepAlive.Add("", Here, ZDOID.None));
                Assert.True(CompanionKeepAlive.Add("dup", Here, ZDOID.None));
                Assert.False(CompanionKeepAlive.Add("dup", Here, ZDOID.None));
                CompanionKeepAlive.Remove("dup");
                // Each refusal logs exactly one line giving its reason.
                Assert.Single(LogLines("keep-alive area refused: the id is empty"));
                Assert.Single(LogLines("keep-alive area refused: 'dup' is already registered"));

                CompanionKeepAlive.AddHome(Vector3.zero, 1L, 0, out bool added);
                // The radius-0 homestead of owner 1 fills the total cap of 1, so owner 2 is
                // refused on that cap, not on a per-owner limit.
                Assert.Equal("refused: the cap of 1 homestead(s) is reached", CompanionKeepAlive.AddHome(new Vector3(300f, 0f, 0f), 2L, 0, out added));
                Assert.False(added);
                CompanionKeepAlive.RemoveHome(Vector3.zero);
            }, homeMax: 1);
        }
    }
}
