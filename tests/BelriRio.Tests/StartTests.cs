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
            // FightNet's keys are read at start and are off by default, so it is not attached.
            int classes = typeof(BelriRio).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false) && t != typeof(FightNet));
            Assert.Contains(classes + " OBBERIO patch class(es) attached", summary);
            Assert.Contains("none failed", summary);
        }
    }
}
