using System;
using BepInEx.Configuration;

namespace BelriRio.AutoTune
{
    // This program has no client auto-tune: the entry stays unbound, which reads as off.
    internal static class AutoTuneConfig
    {
        internal static ConfigEntry<bool> EnableClientAutoTune;
    }

    // Nor its probe: it never completes, and Completed is never raised.
    internal static class AutoTuneProbe
    {
        internal static bool ProbeCompletedThisSession => false;
        internal static event Action Completed;
    }
}
