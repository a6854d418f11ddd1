/*
 * Keeps an ordinal table of prefab names and distances that any caller can fill through Register
 * and empty through Unregister. Off the dedicated server, each change is also relayed to EBM
 * through EbmBridge.Call. The first successful registration creates a persistent hidden GameObject
 * carrying Driver, and its Update does work only on a server that has ZDOMan, at least one
 * registration and at least one peer. A scan starts when the first peer appears, after Refresh, or
 * ten seconds after the previous scan finished. StepScan then walks a snapshot of the names in
 * time-boxed slices across frames, marking every valid matching ZDO distant and force-sending it,
 * with its cursor and counters kept in static fields that StartScan resets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace BelriRio
{
    // Prefabs any mod registers with a distance are marked distant and force-sent by the
    // server; one shared driver rescans every ten seconds while peers are connected.
    // Off the dedicated server, registrations are passed on to EBM.
    internal static class DistantPrefabs
    {
        /// <summary>
        /// Signatures handed to EbmBridge.Call; each must line up with the object array built
        /// beside it in Register, ForwardAll and Unregister.
        /// </summary>
        private static readonly Type[] s_registerTypes = { typeof(string), typeof(float) };
        private static readonly Type[] s_nameTypes = { typeof(string) };

        // Seconds between scans.
        private const float ServerScanSeconds = 10f;

        /// <summary>
        /// Ordinal comparison makes names case-sensitive, so "Rock" and "rock" are two entries. The
        /// distance is only relayed to EBM; the server scan reads the keys alone.
        /// </summary>
        private static readonly Dictionary<string, float> s_distance =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Filled by GetAllZDOsWithPrefabIterative across calls for the current prefab, and cleared
        /// once that prefab is handled and when a scan starts or ends.
        /// </summary>
        private static readonly List<ZDO> s_serverScan = new List<ZDO>();
        private static readonly List<string> s_scanPrefabs = new List<string>();
        private static GameObject? s_driver;
        // Time per frame a scan may use.
        private const double StepBudgetMs = 0.5;
        /// <summary>
        /// Set by Refresh and consumed by Driver.Update, which then calls StartScan even when a
        /// scan is in progress, so the scan begins again from the first name.
        /// </summary>
        private static bool s_restart;
        private static bool s_scanning;
        /// <summary>
        /// Scan cursor: the snapshot index, plus the sector position that the iterative ZDOMan call
        /// advances by ref and that drops back to 0 for each new prefab.
        /// </summary>
        private static int s_prefabIdx;
        private static int s_sectorIdx;
        /// <summary>
        /// These counters feed only the debug line written when a scan finishes.
        /// </summary>
        private static int s_matched;
        private static int s_frames;
        private static int s_steps;
        private static long s_scanTicks;
        private static long s_worstFrameTicks;

        internal static int Count => s_distance.Count;

        // True on the headless server, where nothing is passed on to EBM.
        private static bool OnDedicated => ZNet.instance != null && ZNet.instance.IsDedicated();

        /// <summary>
        /// A distance of zero or less means removal, so Register("x", 0) returns whatever
        /// Unregister returns: false when "x" was not registered. Registering a known name again
        /// overwrites its distance and relays it again, but logs nothing.
        /// </summary>
        internal static bool Register(string prefab, float maxMeters)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                LoggerOptions.LogWarning("[DistantPrefabs] RegisterDistantPrefab refused: empty prefab name");
                return false;
            }
            if (maxMeters <= 0f)
            {
                return Unregister(prefab);
            }

            // Computed before the indexer assignment, which would otherwise always make the key
            // present.
            bool added = !s_distance.ContainsKey(prefab);
            s_distance[prefab] = maxMeters;
            // The driver is created on clients too; there ServerReady stays false and Update
            // returns at once.
            EnsureDriver();

            if (!OnDedicated)
            {
                EbmBridge.Call("RegisterDistantPrefab", s_registerTypes, new object[] { prefab, maxMeters });
            }

            if (added)
            {
                LoggerOptions.LogDebug($"[DistantPrefabs] '{prefab}' registered to {maxMeters:0} m ({s_distance.Count} prefab(s))");
            }
            return true;
        }

        internal static bool Unregister(string prefab)
        {
            // Empty or unknown names return false without reaching EBM. Removing the last entry
            // leaves the driver alive, but it idles because ServerReady needs at least one entry.
            if (string.IsNullOrEmpty(prefab) || !s_distance.Remove(prefab))
            {
                return false;
            }
            if (!OnDedicated)
            {
                EbmBridge.Call("UnregisterDistantPrefab", s_nameTypes, new object[] { prefab });
            }
            return true;
        }

        internal static void Refresh()
        {
            // On the driver's next frame, any scan in progress is dropped and a fresh one starts
            // over a new snapshot.
            s_restart = true;
            if (!OnDedicated)
            {
                EbmBridge.Call("RefreshDistantPrefabs", Type.EmptyTypes, new object[0]);
            }
        }

        /// <summary>
        /// Relays every entry to EBM again, in dictionary order; on the dedicated server it does
        /// nothing.
        /// </summary>
        internal static void ForwardAll()
        {
            if (OnDedicated)
            {
                return;
            }
            foreach (KeyValuePair<string, float> kv in s_distance)
            {
                EbmBridge.Call("RegisterDistantPrefab", s_registerTypes, new object[] { kv.Key, kv.Value });
            }
        }

        private static void EnsureDriver()
        {
            if (s_driver != null)
            {
                return;
            }
            s_driver = new GameObject("OBBERIO DistantPrefabs");
            // Together with the hide flags, this lets the driver survive scene loads while keeping
            // it out of the hierarchy and out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(s_driver);
            s_driver.hideFlags = HideFlags.HideAndDontSave;
            s_driver.AddComponent<Driver>();
            LoggerOptions.LogInfo("[DistantPrefabs] first registration: distant prefab streaming on");
        }

        private static bool ServerReady => ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null
            && s_distance.Count > 0;

        // The prefab list is snapshotted so a mid-scan (de)registration cannot
        // shift the positions.
        private static void StartScan()
        {
            // The counters are reset as well, so the debug line describes this scan only.
            s_scanPrefabs.Clear();
            s_scanPrefabs.AddRange(s_distance.Keys);
            s_prefabIdx = 0;
            s_sectorIdx = 0;
            s_matched = 0;
            s_frames = 0;
            s_steps = 0;
            s_scanTicks = 0;
            s_worstFrameTicks = 0;
            s_serverScan.Clear();
            s_scanning = true;
        }

        // One time-boxed slice. True when the scan is finished (or abandoned).
        private static bool StepScan(int peers)
        {
            long frame = Stopwatch.GetTimestamp();
            // Converts the 0.5 ms budget to Stopwatch ticks; for example, a frequency of
            // 10,000,000 ticks per second gives 5,000 ticks.
            long budgetTicks = (long)(StepBudgetMs * Stopwatch.Frequency / 1000.0);
            bool completed = false;
            try
            {
                // The do-while runs at least one step even on a slow frame, so every frame moves
                // the scan forward.
                do
                {
                    if (s_prefabIdx >= s_scanPrefabs.Count)
                    {
                        completed = true;
                        break;
                    }
                    s_steps++;
                    // A true return means the prefab's sectors are exhausted and the collected
                    // ZDOs are ready. A false return leaves s_sectorIdx at the resume point for
                    // the next step or frame.
                    if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(s_scanPrefabs[s_prefabIdx], s_serverScan, ref s_sectorIdx))
                    {
                        foreach (ZDO zdo in s_serverScan)
                        {
                            if (zdo == null || !zdo.IsValid())
                            {
                                continue;
                            }
                            s_matched++;
                            // The flag is set only once, but every valid match is force-sent again
                            // on each scan.
                            if (!zdo.Distant)
                            {
                                zdo.SetDistant(true);
                            }
                            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                        }
                        s_serverScan.Clear();
                        s_prefabIdx++;
                        s_sectorIdx = 0;
                    }
                }
                while (Stopwatch.GetTimestamp() - frame < budgetTicks);
            }
            catch (Exception e)
            {
                // The scan is abandoned.
                LoggerOptions.LogDebug("[DistantPrefabs] server scan threw: " + e.Message);
                // Marking the scan complete tears down its state below, and the next scan then
                // waits for the ten-second timer.
                completed = true;
            }

            long spent = Stopwatch.GetTimestamp() - frame;
            s_scanTicks += spent;
            if (spent > s_worstFrameTicks)
            {
                s_worstFrameTicks = spent;
            }
            s_frames++;

            if (completed)
            {
                s_scanning = false;
                s_serverScan.Clear();
                // Milliseconds per tick, for converting the tick totals in the log.
                double ms = 1000.0 / Stopwatch.Frequency;
                LoggerOptions.LogDebug($"[DistantPrefabs] server scan: {s_scanPrefabs.Count} prefab(s), {s_matched} ZDO(s) matched, {peers} peer(s), {s_scanTicks * ms:0.0} ms over {s_frames} frame(s) ({s_steps} step(s)), worst frame {s_worstFrameTicks * ms:0.00} ms");
            }
            return completed;
        }

        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// _timer counts seconds since the last completed scan, and _first asks for an
            /// immediate scan.
            /// </summary>
            private float _timer;
            private bool _first = true;

            private void Update()
            {
                if (!ServerReady)
                {
                    // Losing readiness stops any scan in progress; the next one begins again
                    // through StartScan.
                    s_scanning = false;
                    return;
                }
                int peers = ZNet.instance.GetPeers().Count;
                if (peers == 0)
                {
                    _first = true; // scan again as soon as a peer connects
                    s_scanning = false;
                    return;
                }
                // For example, when a first peer joins an empty server, _first is true, so the
                // scan starts in that same frame instead of waiting ten seconds.
                if (s_restart || _first)
                {
                    s_restart = false;
                    _first = false;
                    StartScan();
                }

                if (s_scanning)
                {
                    if (StepScan(peers))
                    {
                        // The timer resets only on completion, so the ten seconds count from the
                        // end of a scan, not from its start.
                        _timer = 0f;
                    }
                    return;
                }

                // At 60 frames per second, deltaTime is about 0.0167, so a new scan begins roughly
                // 600 frames after the last one ended.
                _timer += Time.deltaTime;
                if (_timer < ServerScanSeconds)
                {
                    return;
                }
                _timer = 0f;
                StartScan();
            }
        }
    }
}
