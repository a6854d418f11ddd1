/*
 * Measures each frame's spare time and rations it among time-sliced workers. The first call into
 * any public member on a new frame runs Roll. Roll closes the previous frame's statistics,
 * recomputes the target and the averaged cost of everything else, and refills the pool. Within the
 * frame, Take and Used draw that pool down, and MayRun thins deferrable work on tight frames. Used
 * adds tracked ticks that the next Roll subtracts from the measured frame, so workers must report
 * their time through Used for it to be left out of others' load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Frame headroom for the whole stack, shared by the suite's time-sliced workers.
    ///
    /// Once per frame it answers two questions:
    ///
    ///  How long may the frame be?
    ///  The target frame time: the vsync interval, the frame-rate cap, the monitor's
    ///  refresh rate, or the server's tick.
    ///
    ///  How much of it do the others take on an ordinary frame?
    ///  An exponential average of (own frame time) - (own tracked work).
    ///
    /// The headroom left under the target is split into a per-frame pool between the
    /// sibling plugins that are loaded.
    ///
    /// Parity mode (A/B key): on a frame where the game is already tight, workers
    /// flagged deferrable run only every third frame, on this plugin's slot.
    /// </summary>
    internal static class FrameHeadroom
    {
        public const int Version = 2;

        /// <summary>
        /// Defaults until Configure runs: a 0.5 ms floor and every switch returning false, so the
        /// pool, parity and busy measure stay off.
        /// </summary>
        static string s_mod = "?";
        static float s_floorMs = 0.5f;
        static Func<bool> s_poolOn = () => false;
        static Func<bool> s_parityOn = () => false;
        static Func<bool> s_busyOn = () => false;
        static Action<string> s_debug = _ => { };
        static Action<string> s_info = _ => { };
        /// <summary>
        /// Each loaded plugin with one of these GUIDs counts as a sibling, and Roll divides the
        /// pool by that count.
        /// </summary>
        static readonly string[] Guids = { "renmeRel.BelriNia", "renmeRel.OblaLin", "renmeRel.BelriRio" };

        /// <summary>
        /// Slot is clamped to 0..2 and the floor to at least 0.1 ms. A null callback keeps the one
        /// already set, so the defaults survive a partial call. The switches are read on every use,
        /// so toggling a setting takes effect on the next frame.
        /// </summary>
        public static void Configure(string mod, int slot, float floorMs, Func<bool> poolOn,
            Func<bool> parityOn, Func<bool> busyOn, Action<string> debug, Action<string> info)
        {
            s_mod = mod;
            s_slot = Mathf.Clamp(slot, 0, Slots - 1);
            s_floorMs = Mathf.Max(0.1f, floorMs);
            s_poolOn = poolOn ?? s_poolOn;
            s_parityOn = parityOn ?? s_parityOn;
            s_busyOn = busyOn ?? s_busyOn;
            s_debug = debug ?? s_debug;
            s_info = info ?? s_info;
        }

        /// <summary>The frame's target length: the server's tick, else the vsync
        /// interval, else the frame-rate cap, else the monitor's refresh rate
        /// (at least 30 Hz).</summary>
        public static float TargetMs()
        {
            // A dedicated server is paced by its fixed 20 ms tick, so display settings are ignored
            // there.
            if (s_server) return ServerTickMs;
            // Worked: vsync 1 at 144 Hz gives 6.9 ms, and vsync 2 at 60 Hz gives 33.3 ms. An
            // unknown refresh rate falls through to the cap.
            if (QualitySettings.vSyncCount > 0)
            {
                int hz = Screen.currentResolution.refreshRate;
                if (hz > 0) return 1000f * QualitySettings.vSyncCount / hz;
            }
            int cap = Application.targetFrameRate;
            if (cap > 0) return 1000f / cap;
            // With neither vsync nor cap, a 24 Hz monitor is raised to 30 Hz (33.3 ms), and an
            // unknown rate falls back to 16.7 ms.
            int refresh = Screen.currentResolution.refreshRate;
            return refresh > 0 ? 1000f / Mathf.Max(30, refresh) : 16.7f;
        }

        /// <summary>
        /// Each property runs Roll first, so reading it on a new frame rolls the accounting over
        /// before answering.
        /// </summary>
        public static bool Tight { get { Roll(); return s_tight; } }

        public static float HeadroomMs { get { Roll(); return s_headroom; } }

        public static float PoolLeftMs
        {
            get
            {
                Roll();
                // With the pool off, callers see an unlimited pool. The stored value goes below
                // zero when Used overdraws it, so it is clamped to 0.
                if (!s_poolOn()) return float.MaxValue;
                return Mathf.Max(0f, s_poolLeft);
            }
        }

        /// <summary>
        /// -1 means no frame yet, so the first Roll skips CloseFrame. The averages start at -1 so
        /// that their first sample seeds them directly.
        /// </summary>
        static int s_frame = -1;
        static float s_target = 16.7f;
        static float s_otherAvg = -1f; // exponential average of the unmeasured part of the frame.
        static float s_frameAvg = -1f;
        static float s_pool = float.MaxValue; // this frame's pool, per plugin.
        static float s_poolLeft = float.MaxValue;
        /// <summary>
        /// 0 means not yet counted; Roll counts siblings in a one-time block and stores at least 1.
        /// </summary>
        static int s_siblings = 0;
        static int s_backoff = 0;   // frames left without headroom after a spike.
        static float s_headroom;
        static long s_ownTicks = 0;
        static bool s_tight = false;
        static bool s_server = false;
        /// <summary>
        /// A spike must exceed 8 ms and twice the average frame, so small absolute jumps on a fast
        /// frame cause no backoff.
        /// </summary>
        const float SpikeMinMs = 8f;

        const float ShareTotal = 0.9f;   // siblings together take at most this share of the headroom.
        const float CapShare = 0.5f;     // and none more than half the whole frame.
        const float ServerTickMs = 20f;
        const float ReportSeconds = 30f;

        const float DeferrableShare = 0.5f;
        const int BackoffFrames = 3;
        /// <summary>
        /// Parity divides frames into three slots; s_slot picks the one on which this plugin's
        /// deferrable work runs.
        /// </summary>
        const int Slots = 3;
        static int s_slot;

        // The busy span: started by BusyHost at the frame's first FixedUpdate / Update
        // and ended at the end of the frame (on a server, at the last LateUpdate).
        static long s_busyStart = 0;
        // The previous frame's start: Roll measures the previous frame after this frame's Stamp.
        static long s_busyPrevStart = 0;
        static long s_busyEnd = 0;
        static int s_busyFrame = -1;
        static int s_busyDoneFrame = -1;
        static BusyHost s_host;
        static bool s_saidBusy = false;
        static bool s_saidTight = false;

        /// <summary>
        /// Ticks, WorstMs, Cuts and Skipped cover the report window, while FrameTicks covers only
        /// the current frame and is zeroed by CloseFrame.
        /// </summary>
        sealed class Stat { public long Ticks, FrameTicks; public double WorstMs; public int Cuts, Skipped; }
        static readonly Dictionary<string, Stat> s_stats = new Dictionary<string, Stat>();

        // Report window totals.
        static int r_frames, r_tight, r_skipped, r_spikes, r_worstFrame;
        static double r_other, r_headroom, r_pool, r_used, r_worstMs;
        static double r_headroomMin = double.MaxValue;
        static string r_worstSplit = "";
        static float r_next;

        /// <summary>
        /// Returns the ms a worker may spend: its own budget keyMs, cut to what is left of the
        /// pool, with deferrable work seeing only half. Worked: keyMs 3 with 2 ms left and
        /// deferrable gives min(3, 1) = 1 and counts a cut. Nothing is reserved here; the pool
        /// shrinks only when Used reports time spent.
        /// </summary>
        public static float Take(string worker, float keyMs, bool essential = true)
        {
            Roll();
            if (!s_poolOn()) return keyMs;
            float left = Mathf.Max(0f, s_poolLeft);
            if (!essential) left *= DeferrableShare; // deferrable work may never take the whole pool.
            float t = Mathf.Min(keyMs, left);
            if (t < keyMs) StatOf(worker).Cuts++;
            return t;
        }

        /// <summary>Worker done: its share leaves the pool.</summary>
        public static void Used(string worker, long ticks)
        {
            Roll();
            // Zero or negative durations are ignored. The pool may go negative here; readers clamp
            // it.
            if (ticks <= 0) return;
            // Summed for the next Roll, which subtracts it from the frame so the suite's own work
            // is not counted as others' load.
            s_ownTicks += ticks;
            float ms = (float)(ticks * 1000.0 / Stopwatch.Frequency);
            s_poolLeft -= ms;
            Stat s = StatOf(worker);
            s.Ticks += ticks;
            s.FrameTicks += ticks; // read by CloseFrame: did this worker make the frame slow?
            if (ms > s.WorstMs) s.WorstMs = ms;
        }

        /// <summary>Parity mode's spacing gate for deferrable work: on a frame where
        /// this client is already tight, only slot #N's workers run, on every third
        /// frame.</summary>
        public static bool MayRun(string worker)
        {
            Roll();
            // Runs freely unless parity is on and the frame is tight. In that case only frames
            // where frameCount mod 3 equals the slot pass; slot 2 passes frames 2, 5, 8.
            if (!s_parityOn() || !s_tight || Time.frameCount % Slots == s_slot) return true;
            StatOf(worker).Skipped++;
            r_skipped++;
            return false;
        }

        static Stat StatOf(string worker)
        {
            Stat s;
            if (!s_stats.TryGetValue(worker, out s)) s_stats[worker] = s = new Stat();
            return s;
        }

        static void Roll()
        {
            int frame = Time.frameCount;
            // Only the first call in a frame does the work, so the order of callers within a frame
            // does not matter.
            if (frame == s_frame) return;
            // CloseFrame must run before s_ownTicks is reset below, because it reads the ticks of
            // the frame that just ended.
            if (s_frame >= 0) CloseFrame();
            s_frame = frame;
            // Each sibling plugin that is loaded takes a slice of the headroom.
            if (s_siblings == 0)
            {
                foreach (string guid in Guids)
                    if (Chainloader.PluginInfos.ContainsKey(guid)) s_siblings++;
                // At least 1, so the pool division never divides by zero.
                if (s_siblings == 0) s_siblings = 1;
                s_server = ZNet.instance != null && ZNet.instance.IsDedicated();
            }
            s_target = TargetMs();

            // other = the whole frame, minus the suite's own tracked work.
            float m = Time.unscaledDeltaTime * 1000f;
            float subtracted = (float)(s_ownTicks * 1000.0 / Stopwatch.Frequency);
            s_ownTicks = 0;
            // BusyWindow measure: the main thread's busy span of the last frame instead of
            // Time.unscaledDeltaTime, so a vsync / frame-rate cap does not hide the headroom.
            if (s_busyOn())
            {
                if (s_host == null)
                {
                    // Created lazily on the first frame with the busy measure on. HideAndDontSave
                    // and DontDestroyOnLoad keep it hidden and alive across scene loads. A server
                    // gets the LateUpdate end stamp instead of the end-of-frame coroutine.
                    var host = new GameObject("FrameHeadroom_" + s_mod);
                    host.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    s_host = host.AddComponent<BusyHost>();
                    if (s_server) host.AddComponent<BusyEndHost>();
                }
                // Used only when the end stamp belongs to the previous frame and lies after that
                // frame's start; otherwise m stays the delta time. The span runs from the previous
                // frame's first FixedUpdate/Update to its end stamp, so waiting on vsync or a cap
                // is left out.
                if (s_busyDoneFrame == frame - 1 && s_busyEnd > s_busyPrevStart)
                {
                    m = (float)((s_busyEnd - s_busyPrevStart) * 1000.0 / Stopwatch.Frequency);
                    if (!s_saidBusy)
                    {
                        s_saidBusy = true;
                        s_info($"[Budget] {s_mod}: frame measure = BusyWindow (main-thread span; vsync / frame-cap wait excluded{(s_server ? ", server: ends at the last LateUpdate" : "")}); target {s_target:0.0} ms");
                    }
                }
            }
            // Worked: m 12 ms with 3 ms tracked gives other 9 ms; a negative result clamps to 0.
            float other = Mathf.Max(0f, m - subtracted);
            // Compares against the average before this frame updates it. Worked: average 10 ms and
            // a 25 ms frame set backoff 3, decremented below to 2. This frame and the next get
            // zero headroom, and the third recovers.
            if (s_frameAvg > 0 && m > SpikeMinMs && m > 2 * s_frameAvg) { r_spikes++; s_backoff = BackoffFrames; }
            // The other-work average moves 20% toward each sample. The frame average moves 10%,
            // with the sample capped at four times the average: average 10 and sample 100 use 40,
            // giving 13.
            s_otherAvg = s_otherAvg < 0 ? other : s_otherAvg + 0.2f * (other - s_otherAvg);
            s_frameAvg = s_frameAvg < 0 ? m : s_frameAvg + 0.1f * (Mathf.Min(m, 4 * s_frameAvg) - s_frameAvg);
            if (s_backoff > 0) s_backoff--;
            s_headroom = s_backoff > 0 ? 0f : Mathf.Max(0f, s_target - s_otherAvg);
            // Tight means headroom under 2 ms or a quarter of the target. Worked: target 16.7 ms
            // and other 10 ms give 6.7 ms headroom against a 4.2 ms threshold, so the frame is not
            // tight.
            s_tight = s_headroom < Mathf.Max(2f, 0.25f * s_target);
            // 90% of headroom is split among siblings and kept between the floor and half the
            // target. Worked: 6.7 × 0.9 / 3 = 2.0 ms, inside 0.5..8.35. Zero headroom still yields
            // the floor.
            s_pool = s_poolOn() ? Mathf.Clamp(s_headroom * ShareTotal / s_siblings, s_floorMs, CapShare * s_target) : float.MaxValue;
            s_poolLeft = s_pool;
            if (s_tight && !s_saidTight) // once per run.
            {
                s_saidTight = true;
                s_info($"[Budget] {s_mod}: first tight frame (headroom {s_headroom:0.0} ms under target {s_target:0.0} ms; other work {s_otherAvg:0.0} ms); parity slot {s_slot} {(s_parityOn() ? "on" : "off")}, pool {(s_poolOn() ? s_pool.ToString("0.0") + " ms" : "off")}");
            }
            // Window sums of per-frame values, divided by r_frames in Report.
            r_frames++; r_other += s_otherAvg; r_headroom += s_headroom;
            if (s_headroom < r_headroomMin) r_headroomMin = s_headroom;
            if (s_poolOn()) r_pool += s_pool;
            if (s_tight) r_tight++;
            float now = Time.realtimeSinceStartup;
            // The first rolled frame only schedules the first report 30 s ahead.
            if (r_next == 0f) { r_next = now + ReportSeconds; return; }
            if (now >= r_next) Report(now);
        }

        // The frame just ended: its tracked work counts toward the window, and the
        // slowest frame keeps its per-worker split.
        static void CloseFrame()
        {
            // The worst frame is chosen by the suite's tracked work, not by frame length.
            double used = s_ownTicks * 1000.0 / Stopwatch.Frequency;
            r_used += used;
            if (used > r_worstMs)
            {
                r_worstMs = used;
                r_worstFrame = s_frame;
                StringBuilder split = new StringBuilder();
                foreach (var p in s_stats)
                {
                    if (p.Value.FrameTicks <= 0) continue;
                    split.Append(split.Length > 0 ? ", " : "").Append(p.Key).Append(' ')
                        .Append((p.Value.FrameTicks * 1000.0 / Stopwatch.Frequency).ToString("0.00"));
                }
                r_worstSplit = split.ToString();
            }
            // Cleared for every worker so the next frame's split starts from zero.
            foreach (var p in s_stats) p.Value.FrameTicks = 0;
        }

        static void Report(float now)
        {
            // The next report is scheduled even when there is nothing to print.
            r_next = now + ReportSeconds;
            if (r_frames == 0) return;
            StringBuilder sb = new StringBuilder();
            foreach (var p in s_stats)
            {
                Stat s = p.Value;
                if (s.Ticks <= 0 && s.Cuts <= 0 && s.Skipped <= 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                // A worker's average is spread over all frames in the window, including frames
                // where it did not run.
                sb.Append(p.Key).Append(' ')
                    .Append((s.Ticks * 1000.0 / Stopwatch.Frequency / r_frames).ToString("0.00")).Append(" avg / ")
                    .Append(s.WorstMs.ToString("0.0")).Append(" worst");
                if (s.Cuts > 0) sb.Append($" ({s.Cuts} cut)");
                if (s.Skipped > 0) sb.Append($" ({s.Skipped} parity-skipped)");
            }
            string pool = s_poolOn() ? (r_pool / r_frames).ToString("0.0") + " ms avg" : "off";
            s_debug($"[Budget] {s_mod} last {ReportSeconds:0} s: frames {r_frames}, target {s_target:0.0} ms, other avg {r_other / r_frames:0.0} ms, headroom avg {r_headroom / r_frames:0.0} ms (min {r_headroomMin:0.0}), "
                + $"pool {pool}, used avg {r_used / r_frames:0.00} ms / worst {r_worstMs:0.0} ms at frame {r_worstFrame} ({r_worstSplit}); "
                + $"tight frames {r_tight} (parity skipped {r_skipped}), spikes {r_spikes}, measure {(s_busyOn() ? "BusyWindow" : "DeltaTime")}, share 1/{s_siblings}, slot {s_slot}; workers: {sb}");
            // Every window total and per-worker counter is reset; FrameTicks is left to
            // CloseFrame.
            r_spikes = r_skipped = r_tight = r_frames = 0;
            r_worstMs = r_used = r_pool = r_headroom = r_other = 0; r_headroomMin = double.MaxValue; r_worstSplit = "";
            foreach (var p in s_stats) { p.Value.Ticks = 0; p.Value.WorstMs = 0; p.Value.Cuts = p.Value.Skipped = 0; }
        }

        /// <summary>Stamps the busy span's start at the frame's first FixedUpdate /
        /// Update and, on a client, its end at the end of the frame.</summary>
        [DefaultExecutionOrder(int.MinValue)]
        sealed class BusyHost : MonoBehaviour
        {
            void OnEnable()
            {
                // On a client the coroutine stamps the end after rendering each frame; on a server
                // BusyEndHost does that instead.
                if (!s_server) StartCoroutine(EndOfFrame());
            }

            /// <summary>
            /// The lowest execution order runs this ahead of other scripts, and whichever of
            /// FixedUpdate or Update comes first in a frame stamps it.
            /// </summary>
            void FixedUpdate() { Stamp(); }

            void Update() { Stamp(); }

            void Stamp()
            {
                int frame = Time.frameCount;
                // Only the first stamp per frame counts. The old start moves to s_busyPrevStart so
                // Roll can measure the frame that just finished.
                if (frame == s_busyFrame) return;
                s_busyFrame = frame;
                s_busyPrevStart = s_busyStart;
                s_busyStart = Stopwatch.GetTimestamp();
            }

            IEnumerator EndOfFrame()
            {
                // One WaitForEndOfFrame instance is reused for every iteration.
                var wait = new WaitForEndOfFrame();
                while (true)
                {
                    yield return wait;
                    s_busyEnd = Stopwatch.GetTimestamp();
                    s_busyDoneFrame = Time.frameCount;
                }
            }
        }

        /// <summary>Server: the busy span ends at the last LateUpdate.</summary>
        [DefaultExecutionOrder(32000)]
        sealed class BusyEndHost : MonoBehaviour
        {
            /// <summary>
            /// Execution order 32000 puts this LateUpdate after most others, so the span ends near
            /// the end of the frame's scripts.
            /// </summary>
            void LateUpdate()
            {
                s_busyEnd = Stopwatch.GetTimestamp();
                s_busyDoneFrame = Time.frameCount;
            }
        }
    }
}
