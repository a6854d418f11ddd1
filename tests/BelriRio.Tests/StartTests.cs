using System;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BelriRio.Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void EveryPatchClassAttachesAtStart()
        {
            string summary = StartLog.Single(l => l.Contains("[PatchSafety]"));
            // The test run turns FightNet's and SendLater's start-time keys on, so every class attaches.
            int classes = typeof(BelriRio).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
            Assert.Contains(classes + " OBBERIO patch class(es) attached", summary);
            Assert.Contains("none failed", summary);
        }
    }
}
