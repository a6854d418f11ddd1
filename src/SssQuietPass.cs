using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Dry-run instrumentation: before walking the area around each sync, ask
    /// whether anything happened since the walk before it, looking only at
    /// memory that is already there.
    ///
    /// The answer to "nothing has changed" is a few integers and a watch list:
    /// every sector add and remove that ZDOMan performs flags the state as
    /// touched, and the zone count, the previous pass's created/removed counts
    /// and the source positions must all match the pass before.
    /// </summary>
    [HarmonyPatch]
    internal static class SssQuietPass
    {
        /// <summary>Saw a sector add or remove since the last pass.</summary>
        private static bool s_touched = true;
        private static int s_lastZoneCount = -1;
        /// <summary>
        /// The -1 start values keep the first pass from ever counting as quiet, because no PassDone
        /// has reported zero yet.
        /// </summary>
        private static int s_lastCreated = -1;
        private static int s_lastRemoved = -1;
        private static readonly List<Vector2s> s_lastSources = new List<Vector2s>(8);
        private static int s_quiet;
        private static int s_passes;

        [HarmonyPatch(typeof(ZDOMan), "AddToSector")]
        [HarmonyPostfix]
        private static void Added() => s_touched = true;

        [HarmonyPatch(typeof(ZDOMan), "RemoveFromSector")]
        [HarmonyPostfix]
        private static void Removed() => s_touched = true;

        /// <summary>Ask before walking: is everything already known to be unchanged since the pass before?</summary>
        internal static bool WasQuiet(List<Vector2s> sources)
        {
            int zones = ZoneSystem.instance != null ? ZoneSystem.instance.m_zones.Count : -1;
            bool quiet = !s_touched && zones == s_lastZoneCount
                && s_lastCreated == 0 && s_lastRemoved == 0
                && sources.Count == s_lastSources.Count;
            // Order matters: the same positions in a different order count as a change.
            for (int i = 0; quiet && i < sources.Count; i++)
                quiet = sources[i].x == s_lastSources[i].x && sources[i].y == s_lastSources[i].y;
            // The snapshot is always replaced, even when the pass was not quiet, so the next call
            // compares against this pass.
            s_lastSources.Clear();
            s_lastSources.AddRange(sources);
            s_lastZoneCount = zones;
            return quiet;
        }

        /// <summary>Record how the walk came out.</summary>
        internal static void PassDone(bool quiet, int created, int removed)
        {
            s_passes++;
            if (quiet) s_quiet++;
            s_lastCreated = created;
            s_lastRemoved = removed;
            // Sector changes made during the walk itself are cleared here, so the created and
            // removed counts of this walk must be zero for the next pass to count as quiet.
            s_touched = false;
        }

        /// <summary>Dry-run tally for the shutdown summary, reset as it is read.</summary>
        internal static string TakeSummary()
        {
            string text = s_passes > 0
                ? string.Format("{0} of {1} passes found nothing changed since the one before (dry run: skippable)", s_quiet, s_passes)
                : "no passes";
            s_quiet = s_passes = 0;
            return text;
        }
    }
}
