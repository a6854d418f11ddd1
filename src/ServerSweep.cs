using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelriRio
{
    // Both parts run only on a dedicated server, and with their keys off their code
    // does nothing.
    //
    // 1) SPREAD SERVER OWNERSHIP SWEEP (default off)
    //    The objects captured by the 2-second ownership pass are queued and processed
    //    over the following frames within a per-frame budget. No object waits longer
    //    than the max delay; then the rest runs in that frame.
    //
    // 2) OUTER GHOST ZONE GATE (default off)
    //    While a player's send queue is over its limit, ghost zones beyond the near
    //    area + 1 ring around every player are skipped during generation, at most
    //    2 s per queue episode.
    //
    // 3) CENSUS (default off)
    //    One debug line a minute with server frame times, the sweep's counters and
    //    the gate's holds.
    [HarmonyPatch]
    public static class ServerSweep
    {
        public static ConfigEntry<bool> ConfigSpread;
        public static ConfigEntry<float> ConfigBudgetMs;
        public static ConfigEntry<float> ConfigMaxDelay;
        public static ConfigEntry<bool> ConfigZoneGate;
        public static ConfigEntry<bool> ConfigCensus;

        private const float VanillaReleaseIntervalSeconds = 2f;
        private const float MaxDelayCeilingSeconds = 1.5f;
        private const int VanillaQueueGateBytes = 10 * 1024;
        private const float MaxHoldSeconds = 2f;
        private const int CheckClockEvery = 32;
        private const float ReportSeconds = 60f;
        private const int HistBuckets = 1001;  // 0.5 ms frame-time buckets, the last one catches everything above

        // ----- spread sweep -----
        private struct Segment
        {
            /// <summary>
            /// When Uid equals ServerUid, the pass belongs to the server itself and is never
            /// dropped.
            /// </summary>
            public long Uid;            // the pass's owner uid
            public long ServerUid;      // the server itself
            public Vector2s Zone;
            /// <summary>
            /// Segments are appended in queue order, so the End values only grow. For example,
            /// passes of 30 and 20 items give End 30 and 50.
            /// </summary>
            public int End;             // exclusive index into the shared arrays
            public float QueuedAt;
            /// <summary>
            /// Used to tell items that ran in their own frame from deferred ones.
            /// </summary>
            public int Frame;
        }

        private static readonly List<ZDO> s_items = new List<ZDO>(16384);
        private static readonly List<ZDOID> s_ids = new List<ZDOID>(16384);   // the uid each ZDO carried when captured
        private static readonly List<Segment> s_segments = new List<Segment>(16);
        private static bool s_attached;
        private static int s_head;       // next item to process
        private static int s_segment;    // segment containing s_head

        private static ProfilerMarker s_pm_SweepZdoUpdate; private static bool s_pm_SweepZdoUpdate_ok;
        // ----- outer ghost zone gate -----
        private static ZNetPeer s_ctxPeer;
        private static ProfilerMarker s_pm_GhostZonesPre; private static bool s_pm_GhostZonesPre_ok;
        private static ProfilerMarker s_pm_GhostZonesFin; private static bool s_pm_GhostZonesFin_ok;
        private static readonly Dictionary<ZNetPeer, float> s_holdSince = new Dictionary<ZNetPeer, float>();
        private static readonly HashSet<ZNetPeer> s_holdExpired = new HashSet<ZNetPeer>();
        private static ProfilerMarker s_pm_SpawnZonePre; private static bool s_pm_SpawnZonePre_ok;

        // ----- census -----
        private static readonly int[] s_hist = new int[HistBuckets];
        private static int s_frames;
        private static double s_frameMsSum;
        private static float s_frameMsWorst;
        private static int s_passes, s_queued, s_processed, s_deferred, s_stale,
            s_dropped, s_forced, s_holds, s_holdTimeouts, s_holdQueueMax, s_holdQueueLast, s_holdLimitLast;
        private static float s_maxWait, s_maxHold;
        private static float s_nextReport = -1f;
        private static long s_drainTicks, s_drainWorstTicks;

        internal static bool AnyKeyOn
        {
            get { return (ConfigSpread != null && ConfigSpread.Value)
                || (ConfigZoneGate != null && ConfigZoneGate.Value)
                || (ConfigCensus != null && ConfigCensus.Value); }
        }

        public static void InitConfig(ConfigFile config)
        {
            ConfigSpread = config.Bind("10 - Server Authority", "Spread Server Ownership Sweep", false,
                Cfg.Adv("Dedicated server, broad server ownership: the 2-second ownership pass is spread over the next frames within 'Server Sweep Budget Ms' instead of one long frame. No object waits more than 'Server Sweep Max Delay'. Restart to turn on."));
            ConfigBudgetMs = config.Bind("10 - Server Authority", "Server Sweep Budget Ms", 1f,
                Cfg.Adv("Milliseconds per server frame for the spread ownership pass.",
                new AcceptableValueRange<float>(0.25f, 8f)));
            ConfigMaxDelay = config.Bind("10 - Server Authority", "Server Sweep Max Delay", 0.5f,
                Cfg.Adv("Seconds: the longest any object of a pass may wait; then the rest runs in that frame. Kept under vanilla's 2 s pass interval.",
                new AcceptableValueRange<float>(0.1f, MaxDelayCeilingSeconds)));
            ConfigZoneGate = config.Bind("04 - Networking", "Hold Outer Ghost Zones On Full Queue", false,
                Cfg.Adv("Dedicated server: while a player's send queue is full, zones beyond their near area + 1 ring are generated a little later (at most 2 s). Zones a player is in or entering are never held. Restart to turn on."));
            ConfigCensus = config.Bind("14 - Diagnostics", "Server Sweep Census", false,
                Cfg.Adv("Dedicated server, Log Level Debug: one [ServerSweep] line a minute with server frame ms (average, p99, worst), the spread sweep's deferrals and longest wait, and outer-zone holds with the queue size. Restart to turn on."));
        }

        // ---------- shared attach state ----------
        // Only a headless process (no graphics device) attaches.
        internal static bool ShouldAttach()
        {
            return AnyKeyOn && SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }
        internal static bool ShouldAttachHeadless()
        {
            return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        }

        internal static void NoteAttached()
        {
            // The sweep counts as attached only if our postfix is really on ZDOMan.Update.
            s_attached = false;
            // Any failure leaves s_attached false, so the ownership pass stays as the game runs
            // it.
            try
            {
                var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.Update)));
                if (info != null)
                    foreach (var p in info.Postfixes)
                        if (p.PatchMethod != null && p.PatchMethod.DeclaringType == typeof(ServerSweep)) { s_attached = true; break; }
            }
            catch { s_attached = false; }
            LoggerOptions.LogDebug(s_attached
                ? $"[ServerSweep] attached: spread ownership sweep {ConfigSpread.Value} (budget {ConfigBudgetMs.Value:F2} ms, max delay {MaxDelay():F2} s, vanilla pass every {VanillaReleaseIntervalSeconds:F0} s), outer ghost zone hold {ConfigZoneGate.Value}, census {ConfigCensus.Value}."
                : "[ServerSweep] drain hook not found on ZDOMan.Update: the ownership pass stays in one frame (as without the key).");
        }

        // ==================================================================
        // spread sweep
        // ==================================================================

        private static bool IsDedi => ZNet.instance != null && ZNet.instance.IsDedicated();

        internal static bool SpreadActive => s_attached && ConfigSpread != null && ConfigSpread.Value;

        // Borrows the list: items/ids are copied into the shared arrays right
        // away, the caller clears and reuses the list when this returns.
        internal static void Enqueue(List<ZDO> near, long uid, long serverUid, Vector2s zone)
        {
            var zdoMan = ZDOMan.instance;
            float now = Time.realtimeSinceStartup;
            // s_segment is the oldest unfinished pass, so its age decides whether the whole queue
            // is due. For example, a pass queued at 10.0 s with a 0.5 s max delay makes the queue
            // due at 10.5 s. Finished passes before it are stepped over first.
            while (s_head < s_items.Count && s_head >= s_segments[s_segment].End) s_segment++;
            if (s_head < s_items.Count && now - s_segments[s_segment].QueuedAt >= MaxDelay())
            {
                // the queue is already due: finish it before the new pass joins
                Drain(zdoMan, true);
            }
            int added = 0;
            for (int i = 0; i < near.Count; i++)
            {
                var e = near[i];
                // Null and non-persistent objects are not queued, so they never take part in the
                // spread pass.
                if (e == null || !e.Persistent) continue;
                s_items.Add(e);
                s_ids.Add(e.m_uid);
                added++;
            }
            // An empty pass still gets a segment, ending where the previous one ended.
            s_segments.Add(new Segment { Uid = uid, ServerUid = serverUid, Zone = zone,
                End = s_items.Count, QueuedAt = now, Frame = Time.frameCount });
            s_passes++;
            s_queued += added;
        }

        private static float MaxDelay()
        {
            // Falls back to 0.5 s when the key is not bound, and stays within 0.1 to 1.5 s.
            return Mathf.Clamp(ConfigMaxDelay?.Value ?? 0.5f, 0.1f, MaxDelayCeilingSeconds);
        }

        // One drain step: budget-bound, with one hard rule -- nothing waits
        // longer than MaxDelay. force drains what is left in this frame.
        private static void Drain(ZDOMan zdoMan, bool force)
        {
            // An empty queue is reset so the shared lists and indices start from zero again.
            if (s_head >= s_items.Count) { ResetQueue(); return; }

            long tick0 = Stopwatch.GetTimestamp();
            float budgetMs = Mathf.Clamp(ConfigBudgetMs?.Value ?? 1f, 0.25f, 8f);
            // Shares the frame's headroom with other deferred work; a forced drain ignores it.
            if (!force && !FrameHeadroom.MayRun("sweep")) return;
            // Milliseconds are converted to Stopwatch ticks. For example, 1 ms at 10,000,000 ticks
            // per second is 10,000 ticks. A forced drain never checks this value.
            long budget = (long)((force ? budgetMs : FrameHeadroom.Take("sweep", budgetMs, false)) * Stopwatch.Frequency / 1000.0);
            float now = Time.realtimeSinceStartup;
            float cap = MaxDelay();
            int frame = Time.frameCount;
            int check = 0;
            for (;;)
            {
                if (s_head >= s_items.Count) break;
                var s = s_segments[s_segment];
                // Only moves to the next segment. s_head does not advance here.
                if (s_head >= s.End) { s_segment++; continue; }
                // Once any segment reaches the cap, force stays on for the rest of this drain,
                // including for younger segments.
                if (!force && now - s.QueuedAt >= cap) force = true;

                // When the owner peer is gone, the remainder of its pass is skipped in one step
                // rather than run item by item.
                if (s.Uid != s.ServerUid
                    && (ZNet.instance == null || ZNet.instance.GetPeer(s.Uid) == null))
                {
                    // the pass's owner left before its turn: skip the rest of that pass
                    s_dropped += s.End - s_head;
                    s_head = s.End;
                    continue;
                }

                var z = s_items[s_head];
                var id = s_ids[s_head];
                s_head++;
                if (z == null || z.m_uid != id)
                {
                    // removed, or reused for another object since it was captured
                    s_stale++;
                    continue;
                }

                // The pass's owner, server uid and zone are the ones captured at enqueue time, not
                // current values.
                ServerOwnershipPatches.ProcessOne(zdoMan, z, s.Uid, s.ServerUid, s.Zone);
                s_processed++;
                if (frame != s.Frame)
                {
                    s_deferred++;
                    float wait = now - s.QueuedAt;
                    if (wait > s_maxWait) s_maxWait = wait;
                }

                // A forced drain runs to the end of the queue without reading the clock.
                if (force) continue;
                // check the clock once per 32 items
                if (++check < CheckClockEvery) continue;
                check = 0;
                if (Stopwatch.GetTimestamp() - tick0 >= budget) break;
            }
            var tick1 = Stopwatch.GetTimestamp();
            // Elapsed ticks are reported even for a forced drain, so the shared headroom accounts
            // for them.
            FrameHeadroom.Used("sweep", tick1 - tick0);
            s_drainTicks += tick1 - tick0;
            if (tick1 - tick0 > s_drainWorstTicks) s_drainWorstTicks = tick1 - tick0;
            if (force) s_forced++;
            if (s_head >= s_items.Count) ResetQueue();
        }

        private static void ResetQueue()
        {
            s_items.Clear();
            s_ids.Clear();
            s_segments.Clear();
            s_head = 0;
            s_segment = 0;
        }

        internal static void OnShutdown()
        {
            ResetQueue();
            s_holdSince.Clear();
            s_holdExpired.Clear();
            s_ctxPeer = null;
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Update))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void ZDOMan_Update_Postfix(ZDOMan __instance)
        {
            using (ObberioPm.Auto(ref s_pm_SweepZdoUpdate, ref s_pm_SweepZdoUpdate_ok, "OBBERIO ServerSweep.ZDOMan_Update_Postfix"))
            {
                if (s_items.Count > 0)
                {
                    // Spread only on a dedicated server; anywhere else the queue runs out in this frame.
                    bool spread = ConfigSpread != null && ConfigSpread.Value && IsDedi;
                    // When the spread sweep is off or the process is not a dedicated server, the
                    // queue is forced to run out in this frame.
                    Drain(__instance, !spread);
                }
                if (ConfigCensus == null || !ConfigCensus.Value || !LoggerOptions.DebugEnabled || !IsDedi)
                {
                    // keep the counters from overflowing while nothing reports them
                    if (s_queued > 100000000)
                        ClearCensus();
                    return;
                }
                CensusTick();
            }
        }

        // ----- outer ghost zone gate, zone generation -----
        // The prefix finds the peer whose reference point the walk runs for; the
        // finalizer clears it whatever the walk throws.
        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateGhostZones))]
        [HarmonyPrefix]
        private static void CreateGhostZones_Prefix(Vector3 refPoint)
        {
            using (ObberioPm.Auto(ref s_pm_GhostZonesPre, ref s_pm_GhostZonesPre_ok, "OBBERIO ServerSweep.CreateGhostZones_Prefix"))
            {
                // Cleared first, so a peer from an earlier walk never gates this one.
                s_ctxPeer = null;
                if (ConfigZoneGate == null || !ConfigZoneGate.Value || !IsDedi)
                    return;
                var peers = ZNet.instance.GetPeers();
                // More entries than peers means some belong to peers that left. Clearing both
                // restarts every hold timer.
                if (s_holdSince.Count > peers.Count || s_holdExpired.Count > peers.Count)
                {
                    s_holdSince.Clear();
                    s_holdExpired.Clear();
                }
                for (int i = 0; i < peers.Count; i++)
                {
                    var p = peers[i];
                    // Matched by exact equality of the reference position, and the first match
                    // wins. With no match the gate stays off for this walk.
                    if (p != null && p.m_socket != null && p.GetRefPos() == refPoint)
                    {
                        s_ctxPeer = p;
                        return;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.CreateGhostZones))]
        [HarmonyFinalizer]
        private static void CreateGhostZones_Finalizer()
        {
            using (ObberioPm.Auto(ref s_pm_GhostZonesFin, ref s_pm_GhostZonesFin_ok, "OBBERIO ServerSweep.CreateGhostZones_Finalizer"))
            {
                s_ctxPeer = null;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnZone))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool SpawnZone_Prefix(Vector2s zoneID, ZoneSystem.SpawnMode mode, ref GameObject root, ref bool __result)
        {
            using (ObberioPm.Auto(ref s_pm_SpawnZonePre, ref s_pm_SpawnZonePre_ok, "OBBERIO ServerSweep.SpawnZone_Prefix"))
            {
                var peer = s_ctxPeer;
                // Only ghost spawns during a matched walk can be held.
                if (peer == null || mode != ZoneSystem.SpawnMode.Ghost)
                    return true;
                if (ConfigZoneGate == null || !ConfigZoneGate.Value)
                    return true;

                // zones near any player are never held
                int ring = SimDistance.Near() + 1;
                var peers = ZNet.instance.GetPeers();
                for (int i = 0; i < peers.Count; i++)
                {
                    var p = peers[i];
                    if (p != null && SimDistance.ZoneInRadius(ObberioRing.Sector(p.GetRefPos()), zoneID, ring, false))
                        return true;
                }

                int queue;
                // If the queue size cannot be read, the zone is spawned as usual.
                try { queue = peer.m_socket.GetSendQueueSize(); }
                catch { return true; }
                // The link controller's room limit is used when it has one. Otherwise the gate
                // falls back to 10 KiB.
                int limit = LinkController.TryRoomLimit(peer, out int room) ? room : VanillaQueueGateBytes;
                float now = Time.realtimeSinceStartup;
                // Once the queue is back under its limit, the episode ends. The next overflow then
                // gets a fresh 2 s.
                if (queue <= limit)
                {
                    s_holdSince.Remove(peer);
                    s_holdExpired.Remove(peer);
                    return true;
                }
                // After the cap is hit, this peer is not held again until its queue drops under
                // the limit.
                if (s_holdExpired.Contains(peer))
                    return true;

                float since;
                if (!s_holdSince.TryGetValue(peer, out since))
                {
                    since = now;
                    s_holdSince[peer] = now;
                }
                float held = now - since;
                // For example, a first hold at 5.0 s expires at 7.0 s.
                if (held >= MaxHoldSeconds)
                {
                    s_holdExpired.Add(peer);
                    s_holdTimeouts++;
                    return true;
                }

                s_holds++;
                if (held > s_maxHold) s_maxHold = held;
                if (queue > s_holdQueueMax) s_holdQueueMax = queue;
                s_holdQueueLast = queue;
                s_holdLimitLast = limit;
                // Skips the original spawn and reports it as not done, so the zone is tried again
                // on a later walk.
                root = null;
                __result = false;
                return false;
            }
        }

        // ----- census -----
        private static void CensusTick()
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            s_frames++;
            s_frameMsSum += frameMs;
            if (frameMs > s_frameMsWorst) s_frameMsWorst = frameMs;
            // Each bucket covers 0.5 ms. For example, 16.7 ms falls in bucket 33, and anything of
            // 500 ms or more falls in the last bucket.
            int bucket = (int)(frameMs * 2f);
            s_hist[bucket < 0 ? 0 : bucket >= HistBuckets ? HistBuckets - 1 : bucket]++;

            float now = Time.realtimeSinceStartup;
            // The first tick only starts the window and discards whatever was counted before it.
            if (s_nextReport < 0f)
            {
                s_nextReport = now + ReportSeconds;
                ClearCensus();
                return;
            }
            if (now < s_nextReport) return;
            s_nextReport = now + ReportSeconds;

            // For example, 3600 frames give a target of 3564. The reported value is the bucket's
            // upper edge, (bucket + 1) × 0.5 ms.
            int target = Mathf.CeilToInt(s_frames * 0.99f);
            int seen = 0;
            int p99Bucket = HistBuckets - 1;
            for (int i = 0; i < HistBuckets; i++)
            {
                seen += s_hist[i];
                if (seen >= target) { p99Bucket = i; break; }
            }
            double msPerTick = 1000.0 / Stopwatch.Frequency;

            LoggerOptions.LogDebug(
                $"[ServerSweep] last {ReportSeconds:F0} s: server frame avg {(s_frames > 0 ? s_frameMsSum / s_frames : 0.0):F2} ms, p99 {(p99Bucket + 1) * 0.5f:F1} ms, worst {s_frameMsWorst:F1} ms over {s_frames} frames"
                + $" | ownership sweep {(SpreadActive ? "spread" : "off")}: {s_passes} pass(es), {s_queued} object(s) queued, {s_processed} run, {s_deferred} on a later frame, "
                + $"{s_stale} gone before their turn, {s_dropped} dropped (caller left), {s_forced} deadline/catch-up frame(s); longest wait {s_maxWait * 1000f:F0} ms "
                + $"(cap {MaxDelay() * 1000f:F0} ms, vanilla interval {VanillaReleaseIntervalSeconds * 1000f:F0} ms); drain {s_drainTicks * msPerTick:F1} ms total, worst frame {s_drainWorstTicks * msPerTick:F2} ms"
                + $" | outer ghost zones {(ConfigZoneGate != null && ConfigZoneGate.Value ? "gated" : "off")}: {s_holds} hold(s), longest {s_maxHold * 1000f:F0} ms (cap {MaxHoldSeconds * 1000f:F0} ms), {s_holdTimeouts} cap hit(s); "
                + $"queue when held max {s_holdQueueMax} B, last {s_holdQueueLast} B against a {s_holdLimitLast} B limit; {s_items.Count - s_head} still queued.");
            ClearCensus();
        }

        private static void ClearCensus()
        {
            Array.Clear(s_hist, 0, HistBuckets);
            s_frames = 0;
            s_frameMsSum = 0.0;
            s_frameMsWorst = 0f;
            s_passes = s_queued = s_processed = s_deferred = s_stale
                = s_dropped = s_forced = s_holds = s_holdTimeouts = 0;
            s_holdQueueMax = s_holdQueueLast = s_holdLimitLast = 0;
            s_maxWait = s_maxHold = 0f;
            s_drainTicks = s_drainWorstTicks = 0;
        }
    }
}
