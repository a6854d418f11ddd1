/*
 * Accumulates a call count, total ticks and worst ticks for each timed point, and reports them
 * every 60 s while debug logging is enabled. Callers wrap a section in Begin and End. Tick, called
 * periodically, copies the debug setting into On, opens a fresh window when timing starts, and
 * clears the counters after each report.
 */
using System.Diagnostics;
using HarmonyLib;
using Stopwatch = System.Diagnostics.Stopwatch;
using UnityEngine;

namespace BelriRio
{
    // A stopwatch around OBBERIO's own hook code at named points. While debug
    // logging is on, a line every 60 s gives calls, average and worst
    // microseconds and total milliseconds per point.
    internal static class ObberioPerf
    {
        /// <summary>
        /// Count is not a point: it sizes the three counter arrays, and the order of the points
        /// must match Names.
        /// </summary>
        internal enum Point
        {
            ReleaseNearby, SyncList, CharacterFixed, SyncTransformFixed, ShipFixed,
            CreatureDamage, CreatureBalance, ZdoDeserialize,
            Count
        }

        private const float ReportSeconds = 60f;

        internal static bool On;

        // Begin returns 0 while timing is off, and End ignores a start of 0.

        internal static long Begin() => On ? Stopwatch.GetTimestamp() : 0;

        internal static void End(Point point, long start)
        {
            if (start == 0) return;
            long e = Stopwatch.GetTimestamp() - start;
            int i = (int)point;
            s_calls[i]++;
            s_ticks[i] += e;
            // The worst value is kept per point and reset only by Clear.
            if (e > s_worst[i]) s_worst[i] = e;
        }

        internal static void Tick()
        {
            bool was = On;
            On = LoggerOptions.DebugEnabled;
            if (!On)
            {
                // Switching off clears the counters once and marks the window unset, so switching
                // back on starts a full new 60 s window instead of reporting stale counts.
                if (was) Clear();
                s_nextReport = -1f;
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (s_nextReport < 0f) { s_nextReport = now + ReportSeconds; Clear(); return; }
            if (now < s_nextReport) return;
            s_nextReport = now + ReportSeconds;
            var sb = new System.Text.StringBuilder($"[OBBERIO perf] last {ReportSeconds:F0} s, OBBERIO's own hook code (calls, average / worst us, total ms):");
            bool any = false;
            for (int i = 0; i < (int)Point.Count; i++)
            {
                if (s_calls[i] == 0) continue;
                // With a Stopwatch frequency of 10,000,000, MicrosPerTick is 0.1; 500 calls
                // totalling 2,000,000 ticks print an average of 400 us and a total of 200 ms.
                sb.Append(any ? "; " : " ").Append(Names[i]).Append(' ').Append(s_calls[i]).Append(", ")
                  .Append((s_ticks[i] * MicrosPerTick / s_calls[i]).ToString("F1")).Append(" / ")
                  .Append((s_worst[i] * MicrosPerTick).ToString("F0")).Append(" us, ")
                  .Append((s_ticks[i] * MicrosPerTick / 1000).ToString("F1")).Append(" ms");
                any = true;
            }
            if (!any) sb.Append(" no timed hook ran.");
            LoggerOptions.LogDebug(sb.ToString());
            // Other mods' routed-RPC filters since the last report, and the direct calls while they are on.
            string filters = Api.ObberioApi.TakeFilterReport();
            if (filters != null) LoggerOptions.LogDebug(filters);
            if (RpcTypedInvoke.ConfigEnabled.Value) LoggerOptions.LogDebug("[RpcTypedInvoke] " + RpcTypedInvoke.Census());
            Clear();
        }

        private static void Clear()
        {
            for (int i = 0; i < (int)Point.Count; i++)
                s_calls[i] = s_ticks[i] = s_worst[i] = 0;
        }

        private static readonly string[] Names =
        {
            "release-nearby", "sync-list", "character-fixed", "synctransform-fixed", "ship-fixed",
            "creature-damage", "creature-balance", "zdo-deserialize"
        };

        /// <summary>
        /// Converts Stopwatch ticks to microseconds whatever the timer's resolution.
        /// </summary>
        private static readonly double MicrosPerTick = 1e6 / Stopwatch.Frequency;
        private static readonly long[] s_calls = new long[(int)Point.Count];
        private static readonly long[] s_ticks = new long[(int)Point.Count];
        private static readonly long[] s_worst = new long[(int)Point.Count];
        private static float s_nextReport = -1f;
    }
}
