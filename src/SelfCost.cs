/*
 * Times the mod's own Harmony hook methods and MonoBehaviour update loops by patching each with a
 * prefix and finalizer owned by a second Harmony instance. Installation goes through StartInstall,
 * from the ZNetScene.Awake postfix or from a live config switch; it either runs at once or leaves
 * a temporary ArrivalWait object that installs once the local player stands in a loaded area. Pre
 * records a start timestamp and allocation reading, and Fin adds the differences to that method's
 * Row. The first finalizer to run in each new frame counts the frame and lets Report log the top
 * ten by time and by allocation every 30 s, then clear all rows. All state is static, and
 * s_installed is never reset, so installing happens at most once per session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;

namespace BelriRio
{
    // This installs a small timing hook in front of every hook and update loop the mod defines; an every 30 s
    // report at Debug says which cost the most time per frame. Each loop is timed on its own, so a loop that stops
    // does not hide inside the hook around it. Off unless the box is ticked.
    internal static class SelfCost
    {
        internal static ConfigEntry<bool> ConfigEnabled;
        private const float ReportSeconds = 30f;
        /// <summary>
        /// Owner of the timing patches only; created by TryInstall.
        /// </summary>
        private static Harmony s_timer;
        private static bool s_installed;
        /// <summary>
        /// Number of distinct frames in which at least one timed method finished since the last
        /// report; frames with no timed call are not counted, so per-frame figures are averages
        /// over active frames.
        /// </summary>
        private static int s_frames;
        private static int s_lastFrame;
        /// <summary>
        /// Realtime of the next report; zero until the first Report call, which only sets it, so
        /// the first window is discarded.
        /// </summary>
        private static float s_next;

        // Allocations are counted with whichever counter passes the self-test below; if nothing passes, the table
        // says n/a.
        internal static string AllocCounter = "n/a";
        /// <summary>
        /// Static initializers run in textual order, so AllocCounter already holds "n/a" when
        /// BindAlloc overwrites it here; declared after this line, its initializer would replace
        /// the self-test result.
        /// </summary>
        private static readonly Func<long> s_alloc = BindAlloc();
        /// <summary>
        /// Keyed by the patch method itself, so a hook attached to several game methods adds up in
        /// one row.
        /// </summary>
        private static readonly Dictionary<MethodBase, Row> s_rows = new Dictionary<MethodBase, Row>();
        private static readonly List<Row> s_sort = new List<Row>();

        // With this on, the clock starts once the world is loaded and the player has arrived, so the report is
        // about play and not about loading. Off, the census starts at world load, and a dedicated server never
        // waits. Default: on.
        internal static ConfigEntry<bool> ConfigAfterArrival;
        private static ArrivalWait s_wait;

        /// <summary>
        /// One window's totals for one timed method: Stopwatch ticks, finished calls and bytes
        /// allocated; Report clears all three.
        /// </summary>
        private sealed class Row
        {
            public string Name;
            public long Ticks;
            public long Calls;
            public long Bytes;
        }

        private static Func<long> BindAlloc()
        {
            try
            {
                MethodInfo m = typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread", BindingFlags.Public | BindingFlags.Static);
                if (m != null)
                {
                    Func<long> f = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), m);
                    // Self-test: allocating 64 KB between two readings must raise a per-thread
                    // counter by at least that much, or the counter is not trusted.
                    long a = f();
                    byte[] probe = new byte[65536];
                    long b = f();
                    // Keeps the probe reachable until after the second reading.
                    GC.KeepAlive(probe);
                    if (b - a >= 65536)
                    {
                        AllocCounter = "GC.GetAllocatedBytesForCurrentThread (self-test passed)";
                        return f;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Fallback reading of the whole Mono heap size, not per thread; a 1 MB probe only
                // has to make it rise at all.
                MethodInfo m = typeof(Profiler).GetMethod("GetMonoUsedSizeLong", BindingFlags.Public | BindingFlags.Static);
                if (m != null)
                {
                    Func<long> f = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), m);
                    long a = f();
                    byte[] probe = new byte[1048576];
                    long b = f();
                    GC.KeepAlive(probe);
                    if (b - a > 0)
                    {
                        AllocCounter = "Profiler.GetMonoUsedSizeLong (per-thread counter unsupported here; self-test passed)";
                        return f;
                    }
                }
            }
            catch
            {
            }

            AllocCounter = "n/a (no allocation counter on this runtime passed the self-test)";
            return null;
        }

        internal static void InitConfig(ConfigFile config)
        {
            ConfigAfterArrival = config.Bind("12 - Advanced", "Self Cost Census Starts After Arrival", true,
                "With the census on, its timers start once you are in the world and the area has loaded, so the report is about play and world loading does not pay for them. Off: they start before the world loads.");
            ConfigEnabled = config.Bind("12 - Advanced", "Self Cost Census", false,
                "Measuring aid: times every hook and update loop of this mod and logs the 10 most expensive (Debug, every 30 s). Costs a little itself; leave off in play.");
        }

        internal static void TryInstall(Harmony mine)
        {
            // s_installed is set before any patching, so a second call returns at once even if
            // some targets fail below.
            if (s_installed || ConfigEnabled == null || !ConfigEnabled.Value || mine == null)
                return;
            s_installed = true;

            // A separate Id, so unpatching the mod's own patches leaves the timers alone.
            s_timer = new Harmony(mine.Id + ".selfcost");
            HarmonyMethod pre = new HarmonyMethod(AccessTools.Method(typeof(SelfCost), "Pre"));
            HarmonyMethod fin = new HarmonyMethod(AccessTools.Method(typeof(SelfCost), "Fin"));

            HashSet<MethodBase> targets = new HashSet<MethodBase>();
            foreach (MethodBase m in mine.GetPatchedMethods())
            {
                Patches p = Harmony.GetPatchInfo(m);
                if (p == null)
                    continue;
                // Only prefixes, postfixes and finalizers are collected; transpilers run once when
                // patched, not per call. The set merges a patch method used on several game
                // methods.
                foreach (Patch patch in p.Prefixes)
                    if (patch.owner == mine.Id && patch.PatchMethod != null)
                        targets.Add(patch.PatchMethod);
                foreach (Patch patch in p.Postfixes)
                    if (patch.owner == mine.Id && patch.PatchMethod != null)
                        targets.Add(patch.PatchMethod);
                foreach (Patch patch in p.Finalizers)
                    if (patch.owner == mine.Id && patch.PatchMethod != null)
                        targets.Add(patch.PatchMethod);
            }

            // The update loops of the mod's own MonoBehaviours are found by name in this assembly.
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(SelfCost).Assembly))
            {
                if (t == null || !typeof(MonoBehaviour).IsAssignableFrom(t))
                    continue;
                foreach (string loop in new string[] { "Update", "LateUpdate", "FixedUpdate" })
                {
                    // DeclaredOnly with no parameters: each loop is taken only from the type that
                    // declares it, so a subclass does not add its base's loop again.
                    MethodInfo lm = t.GetMethod(loop, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (lm != null)
                        targets.Add(lm);
                }
            }

            int installed = 0, failed = 0;
            foreach (MethodBase m in targets)
            {
                // Skips the timer's own code, notably ArrivalWait.Update, which the MonoBehaviour
                // scan above would otherwise pick up.
                if (m.DeclaringType == typeof(SelfCost) || m.DeclaringType == typeof(ArrivalWait))
                    continue;
                try
                {
                    // The row exists before patching, so the first timed call finds it; a failed
                    // patch removes it again so it never appears as an idle entry.
                    s_rows[m] = new Row { Name = m.DeclaringType.Name + "." + m.Name };
                    s_timer.Patch(m, prefix: pre, finalizer: fin);
                    installed++;
                }
                catch
                {
                    s_rows.Remove(m);
                    failed++;
                }
            }

            LoggerOptions.LogInfo($"[SelfCost] timing {installed} hook(s) / update loop(s) of this mod ({failed} could not be timed); top 10 at Debug every {ReportSeconds:0} s");
        }

        // Switching the census on while playing installs the timers now, or at the next world load.
        internal static void ApplyLive(bool on)
        {
            if (!on)
            {
                LoggerOptions.LogLive("Self Cost Census", false, s_installed ? "timers stay attached and idle" : "nothing was installed");
                return;
            }
            if (s_installed)
            {
                LoggerOptions.LogLive("Self Cost Census", true, "timers already installed, reporting again");
                return;
            }
            // No world is loaded yet; the InstallOnWorldLoad postfix will call StartInstall then.
            if (ZNetScene.instance == null)
            {
                LoggerOptions.LogLive("Self Cost Census", true, "timers install at the next world load");
                return;
            }
            StartInstall(BelriRio.Harmony);
            // StartInstall either installs at once, setting s_installed, or only spawns the
            // arrival waiter, so the message is chosen after it returns.
            LoggerOptions.LogLive("Self Cost Census", true, s_installed ? "timers installed now" : "timers install once the player has arrived");
        }

        // One place for both paths below, so the arrival switch cannot be answered twice.
        private static void StartInstall(Harmony mine)
        {
            if (s_installed || ConfigEnabled == null || !ConfigEnabled.Value)
                return;
            // ArrivalWait waits for Player.m_localPlayer, which a dedicated server does not have,
            // so it installs straight away.
            if (ConfigAfterArrival == null || !ConfigAfterArrival.Value || ServerClientUtils.ZNetIsDedicated())
            {
                TryInstall(mine);
                return;
            }
            if (s_wait != null)   // a ZNetScene can wake twice in one load; only one of them may install, once
                return;
            s_wait = new GameObject("OBBERIO SelfCost wait").AddComponent<ArrivalWait>();
            s_wait.Mine = mine;
            LoggerOptions.LogInfo("[SelfCost] timers start once the player has arrived and the area has loaded");
        }

        // Handed from the prefix to the finalizer. The prefix returns nothing, so it never skips the timed method,
        // and the counting is done in the finalizer.
        internal struct St
        {
            public long T;
            public long B;
        }

        /// <summary>
        /// The allocation counter is read before the timestamp here, and Fin reads the time before
        /// the counter, so the counter's own cost stays outside the timed span.
        /// </summary>
        private static void Pre(out St __state)
        {
            __state = new St();
            // With the census switched off live the patches stay attached, but T stays zero and
            // Fin returns early.
            if (!ConfigEnabled.Value)
                return;
            __state.B = s_alloc != null ? s_alloc() : 0;
            __state.T = Stopwatch.GetTimestamp();
        }

        private static Exception Fin(MethodBase __originalMethod, St __state, Exception __exception)
        {
            // A zero start time means Pre found the census off, so nothing is counted.
            if (__state.T == 0)
                return __exception;
            long ticks = Stopwatch.GetTimestamp() - __state.T;
            // A collection inside a timed span can make the reading drop below the start value; such a span adds
            // no bytes.
            long bytes = s_alloc != null && __state.B != 0 ? s_alloc() - __state.B : 0;
            if (__originalMethod != null && s_rows.TryGetValue(__originalMethod, out Row row))
            {
                row.Ticks += ticks;
                row.Calls++;
                if (bytes > 0)
                    row.Bytes += bytes;
            }

            // Report is only consulted on the first finalizer of each new frame, so the real-time
            // clock is read at most once per frame.
            int f = Time.frameCount;
            if (f != s_lastFrame)
            {
                s_lastFrame = f;
                s_frames++;
                Report();
            }

            // Returning the exception it received leaves the timed method's own exception
            // unchanged for its callers.
            return __exception;
        }

        private static void Report()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_next)
                return;
            // Windows where Debug logging is off are still cleared below, so they are dropped
            // rather than added to the next report.
            if (s_next > 0f && s_frames > 0 && LoggerOptions.DebugEnabled)
            {
                s_sort.Clear();
                s_sort.AddRange(s_rows.Values);
                s_sort.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
                // Example: 3,000,000 ticks at a Frequency of 10,000,000 is 300 ms; over 1,800
                // frames that prints 0.167 ms per frame.
                double toMs = 1000.0 / Stopwatch.Frequency;

                long total = 0;
                foreach (Row r in s_sort)
                    total += r.Ticks;
                StringBuilder sb = new StringBuilder();
                sb.Append($"[SelfCost] last {ReportSeconds:0} s: this mod {total * toMs / s_frames:0.000} ms per frame over {s_frames} frame(s); top: ");
                for (int i = 0; i < s_sort.Count && i < 10; i++)
                {
                    Row r = s_sort[i];
                    // A row with no calls has no ticks, so it sorts after every row that ran;
                    // stopping here leaves idle hooks out.
                    if (r.Calls == 0)
                        break;
                    if (i > 0) sb.Append(", ");
                    // Calls per frame: 3,600 calls over 1,800 frames prints 2/frame.
                    sb.Append(r.Name).Append(' ').Append((r.Ticks * toMs / s_frames).ToString("0.000")).Append(" ms (").Append((r.Calls / (double)s_frames).ToString("0.#")).Append("/frame)");
                }
                LoggerOptions.LogDebug(sb.ToString());

                if (s_alloc == null)
                {
                    LoggerOptions.LogDebug("[SelfCost] allocations: n/a (this runtime has no per-thread allocation counter)");
                }
                else
                {
                    List<Row> byBytes = new List<Row>(s_rows.Values);
                    byBytes.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
                    long totalB = 0;
                    foreach (Row r in byBytes)
                        totalB += r.Bytes;
                    StringBuilder ab = new StringBuilder();
                    // Bytes are divided by the fixed 30 s window: 3,072,000 bytes gives 100.0
                    // KB/s.
                    ab.Append($"[SelfCost] allocations, last {ReportSeconds:0} s: this mod {totalB / 1024.0 / ReportSeconds:0.0} KB/s ({AllocCounter}); top: ");
                    for (int i = 0; i < byBytes.Count && i < 10; i++)
                    {
                        Row r = byBytes[i];
                        if (r.Bytes <= 0)
                            break;
                        if (i > 0) ab.Append(", ");
                        // Integer division: 4,096 bytes over 3 calls prints 1365 B/call.
                        ab.Append(r.Name).Append(' ').Append((r.Bytes / 1024.0 / ReportSeconds).ToString("0.0")).Append(" KB/s (").Append(r.Calls > 0 ? (r.Bytes / r.Calls).ToString() : "0").Append(" B/call)");
                    }
                    LoggerOptions.LogDebug(ab.ToString());
                }
            }
            // Clearing happens on every due report, logged or not, so each window starts from
            // zero.
            foreach (Row r in s_rows.Values)
            {
                r.Ticks = 0;
                r.Calls = 0;
                r.Bytes = 0;
            }
            s_frames = 0;
            s_next = now + ReportSeconds;
        }

        // Starts the census when a world loads, after the other postfixes on the same method.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class InstallOnWorldLoad
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                // Catching here keeps any installation error from escaping the postfix into
                // ZNetScene.Awake.
                try
                {
                    StartInstall(BelriRio.Harmony);
                }
                catch (Exception e)
                {
                    LoggerOptions.LogDebug("[SelfCost] not installed: " + e.Message);
                }
            }
        }

        private sealed class ArrivalWait : MonoBehaviour
        {
            internal Harmony Mine;

            private void Update()
            {
                Player p = Player.m_localPlayer;
                // Waits until a local player exists, is not teleporting, and the zone system
                // reports its active area loaded.
                if (p == null || p.IsTeleporting() || ZNet.instance == null || ZoneSystem.instance == null ||
                    !ZoneSystem.instance.IsActiveAreaLoaded())
                    return;
                // Destroyed before installing, so a throwing TryInstall is not retried every
                // frame; Unity defers the destruction to the end of the frame.
                UnityEngine.Object.Destroy(gameObject);
                try
                {
                    TryInstall(Mine);
                }
                catch (Exception e)
                {
                    LoggerOptions.LogDebug("[SelfCost] not installed: " + e.Message);
                }
            }
        }
    }
}
