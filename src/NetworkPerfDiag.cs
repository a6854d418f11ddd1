/*
 * Measures where client network time goes and which routed RPCs cost the most, and writes
 * debug-log summaries; it also decides which building pieces a server leaves as data. ZoneLoadDiag
 * wraps ZNet.Update and several calls inside it with Harmony prefix/postfix pairs that put
 * Stopwatch timestamps into static totals. It logs a split about every five seconds, and after the
 * local player enters a new zone it logs the slowest frame that follows. RpcCensus times each
 * outermost ZRoutedRpc.HandleRoutedRPC and groups the calls by method hash and target prefab. It
 * names them through the registered handler tables or from names seen in InvokeRoutedRPC and
 * Register calls, and logs the costliest twelve. ServerStaticPieces works per pass: BeginPass or
 * BeginCells rebuilds a set of 16 m cells around simulated points, LeaveOut is then asked for each
 * object and spends a per-pass release budget, and Report logs the counters once a minute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BelriRio
{
    [HarmonyPatch]
    internal static class ZoneLoadDiag
    {
        private const float CrossingWindowSeconds = 2f;
        private const float SplitSeconds = 5f;
        private static bool On
        {
            get { return LoggerOptions.DebugEnabled && !ServerClientUtils.ZNetIsDedicated(); }
        }
        /// <summary>
        /// A start stamp of zero means no interval is open, so a postfix whose prefix did not run
        /// adds nothing.
        /// </summary>
        private static long s_netStart;
        private static long s_sendStart;
        private static long s_recvStart;
        /// <summary>
        /// Counts nested HandlePackage calls so that only the outermost call is timed.
        /// </summary>
        private static int s_recvDepth;
        /// <summary>
        /// Negative means no split window is open; the next enabled NetPost opens one.
        /// </summary>
        private static float s_nextSplit = -1f;
        private static double s_netMs;
        private static double s_sendMs;
        private static double s_recvMs;
        /// <summary>
        /// Session compression counters taken at the start of the split; the log reports how much
        /// they have grown since.
        /// </summary>
        private static long s_encodeAt;
        private static long s_decodeAt;
        /// <summary>
        /// Indices: 0 ZDOMan.Update, 1 ZNet.UpdateSave, 2 ZNet.UpdatePeers, 3 Steam sockets, 4
        /// PlayFab sockets.
        /// </summary>
        private static readonly double[] s_subMs = new double[5];
        private static readonly long[] s_subStart = new long[5];

        /// <summary>
        /// Each marker has its own flag, and both are passed by ref to ObberioPm.Auto in the
        /// matching patch.
        /// </summary>
        static ProfilerMarker s_pm_ZldNetPre;
        static bool s_pm_ZldNetPre_ok;
        static ProfilerMarker s_pm_ZldNetPost;
        static bool s_pm_ZldNetPost_ok;
        static ProfilerMarker s_pm_ZldZdoManPre;
        static bool s_pm_ZldZdoManPre_ok;
        static ProfilerMarker s_pm_ZldZdoManPost;
        static bool s_pm_ZldZdoManPost_ok;
        static ProfilerMarker s_pm_ZldSendPre;
        static bool s_pm_ZldSendPre_ok;
        static ProfilerMarker s_pm_ZldSendPost;
        static bool s_pm_ZldSendPost_ok;

        /// <summary>
        /// Priority.First on the prefix and Priority.Last on the postfix put this timer outside
        /// other patches on ZNet.Update, so the total includes their time as well.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Update"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void NetPre()
        {
            using (ObberioPm.Auto(ref s_pm_ZldNetPre, ref s_pm_ZldNetPre_ok, "OBBERIO ZoneLoadDiag.NetPre")) {
            if (!On) return;
            s_netStart = Stopwatch.GetTimestamp();
            } // end OBBERIO PROFILER
        }

        [HarmonyPatch(typeof(ZNet), "Update"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void NetPost()
        {
            using (ObberioPm.Auto(ref s_pm_ZldNetPost, ref s_pm_ZldNetPost_ok, "OBBERIO ZoneLoadDiag.NetPost")) {
            // Dropping the deadline while timing is off makes the next enabled frame open a fresh
            // window instead of reporting totals from before.
            if (!On) { s_nextSplit = -1f; return; }

            // Ticks become milliseconds as ticks × 1000 / Frequency; 30,000 ticks at 10,000,000 Hz
            // give 3.0 ms. A zero start, when the prefix skipped, counts as 0.
            double netMs = s_netStart != 0 ? (Stopwatch.GetTimestamp() - s_netStart) * 1000.0 / Stopwatch.Frequency : 0;
            s_netMs += netMs;
            ZoneLoadFrames.AddNet(netMs);
            s_netStart = 0;

            float now = Time.realtimeSinceStartup;
            WatchCrossing(now);
            // The first enabled frame only opens the window and takes fresh baselines. A log comes
            // on the first frame at or after the deadline, so a split can run slightly over five
            // seconds.
            if (s_nextSplit < 0f) { s_nextSplit = now + SplitSeconds; ResetSplit(); return; }
            if (now < s_nextSplit) return;
            s_nextSplit = now + SplitSeconds;

            // Compression time is the growth of CompressionGroup's session tick counters since
            // ResetSplit, converted the same way.
            double encodeMs = (CompressionGroup.SessionEncodeTicks - s_encodeAt) * 1000.0 / Stopwatch.Frequency;
            double decodeMs = (CompressionGroup.SessionDecodeTicks - s_decodeAt) * 1000.0 / Stopwatch.Frequency;
            // "rest" subtracts only the five sub-timers from the whole; SendZDOs and HandlePackage
            // are reported but not subtracted.
            LoggerOptions.LogDebug("[NetSplit] last " + SplitSeconds.ToString("0") + " s: ZNet.Update " + s_netMs.ToString("0.0")
                + " ms (whole, all mods), inside it ZDOMan.SendZDOs " + s_sendMs.ToString("0.0") + " ms, "
                + "ZRpc.HandlePackage " + s_recvMs.ToString("0.0") + " ms; OBBERIO's own compress " + encodeMs.ToString("0.0")
                + " ms, decompress " + decodeMs.ToString("0.0") + " ms; "
                + "ZDOMan.Update " + s_subMs[0].ToString("0.0") + " ms, UpdateSave " + s_subMs[1].ToString("0.0")
                + " ms, UpdatePeers " + s_subMs[2].ToString("0.0") + " ms, "
                + "Steam sockets " + s_subMs[3].ToString("0.0") + " ms, PlayFab sockets " + s_subMs[4].ToString("0.0")
                + " ms, rest " + (s_netMs - s_subMs[0] - s_subMs[1] - s_subMs[2] - s_subMs[3] - s_subMs[4]).ToString("0.0")
                + " ms (server " + ((ZNet.instance != null && ZNet.instance.IsServer()) ? "yes" : "no")
                + ", zdos " + (ZDOMan.instance != null ? ZDOMan.instance.m_objectsByID.Count : 0) + ")");
            ResetSplit();
            } // end OBBERIO PROFILER
        }

        private static Player s_player;
        private static Vector2s s_zone;
        private static float s_crossEnd = -1f;
        private static float s_slowMs;
        private static string s_slowest;

        /// <summary>
        /// After the local player enters a new zone, keeps the slowest frame (the first of equals)
        /// of the next CrossingWindowSeconds and logs it when they end. AddNet has opened this
        /// frame's record, so Previous is the last frame, whose length is this frame's
        /// unscaledDeltaTime.
        /// </summary>
        private static void WatchCrossing(float now)
        {
            // A non-negative end time means a crossing window is open.
            if (s_crossEnd >= 0f)
            {
                ZoneLoadFrames.Frame f = ZoneLoadFrames.Previous;
                float ms = Time.unscaledDeltaTime * 1000f;
                // The strict comparison keeps the first of equal frames, so frames of 20, 35 and
                // 35 ms keep the first 35. Starting s_slowMs at -1 lets even a 0 ms frame be
                // taken.
                if (f != null && ms > s_slowMs) { s_slowMs = ms; s_slowest = ZoneLoadFrames.Describe(f, ms); }
                // The window is closed before the zone test, so a crossing in the same frame can
                // open a new window right away.
                if (now >= s_crossEnd)
                {
                    LoggerOptions.LogDebug("[ZoneLoad] entered zone " + s_zone.x + "," + s_zone.y + ": slowest frame of the next "
                        + CrossingWindowSeconds.ToString("0") + " s took " + s_slowMs.ToString("0.0") + " ms, " + s_slowest);
                    s_crossEnd = -1f;
                }
            }
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Vector2s zone = ZoneSystem.GetZone(p.transform.position);
            // A new local player (a new world) only sets the zone it starts in.
            if (p != s_player) { s_player = p; s_zone = zone; return; }
            if (zone == s_zone) return;
            s_zone = zone;
            // A crossing while a window is open belongs to that window.
            if (s_crossEnd < 0f) { s_crossEnd = now + CrossingWindowSeconds; s_slowMs = -1f; s_slowest = null; }
        }

        /// <summary>
        /// Called when a window opens and after each log, so every split starts with zero totals
        /// and current compression baselines.
        /// </summary>
        private static void ResetSplit()
        {
            s_netMs = s_sendMs = s_recvMs = 0;
            Array.Clear(s_subMs, 0, s_subMs.Length);
            s_encodeAt = CompressionGroup.SessionEncodeTicks;
            s_decodeAt = CompressionGroup.SessionDecodeTicks;
        }

        private static void SubPre(int i)
        {
            if (!On) return;
            s_subStart[i] = Stopwatch.GetTimestamp();
        }

        private static void SubPost(int i)
        {
            // The start is always cleared, so a measurement begun while timing was on but ended
            // while it is off is dropped and never added twice.
            if (On && s_subStart[i] != 0) s_subMs[i] += (Stopwatch.GetTimestamp() - s_subStart[i]) * 1000.0 / Stopwatch.Frequency;
            s_subStart[i] = 0;
        }

        [HarmonyPatch(typeof(ZDOMan), "Update"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void ZdoManPre() { using (ObberioPm.Auto(ref s_pm_ZldZdoManPre, ref s_pm_ZldZdoManPre_ok, "OBBERIO ZoneLoadDiag.ZdoManPre")) {
            SubPre(0); } // end OBBERIO PROFILER
        }

        [HarmonyPatch(typeof(ZDOMan), "Update"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void ZdoManPost() { using (ObberioPm.Auto(ref s_pm_ZldZdoManPost, ref s_pm_ZldZdoManPost_ok, "OBBERIO ZoneLoadDiag.ZdoManPost")) {
            SubPost(0); } // end OBBERIO PROFILER
        }

        /// <summary>
        /// Each ZNet sub-step uses the same index in its prefix and postfix, matching the order of
        /// s_subMs.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "UpdateSave"), HarmonyPrefix, HarmonyPriority(Priority.First)] private static void SavePre() { SubPre(1); }
        [HarmonyPatch(typeof(ZNet), "UpdateSave"), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void SavePost() { SubPost(1); }
        [HarmonyPatch(typeof(ZNet), "UpdatePeers"), HarmonyPrefix, HarmonyPriority(Priority.First)] private static void PeersPre() { SubPre(2); }
        [HarmonyPatch(typeof(ZNet), "UpdatePeers"), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void PeersPost() { SubPost(2); }
        [HarmonyPatch(typeof(ZPlayFabSocket), "UpdateAllSockets"), HarmonyPrefix, HarmonyPriority(Priority.First)] private static void PlayFabPre() { SubPre(4); }
        [HarmonyPatch(typeof(ZPlayFabSocket), "UpdateAllSockets"), HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void PlayFabPost() { SubPost(4); }

        /// <summary>
        /// The Steam pair sits in a nested class that carries its own target and uses index 3.
        /// </summary>
        [HarmonyPatch(typeof(ZSteamSocket), "UpdateAllSockets")]
        internal static class SteamPatch
        {
            [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void SteamPre() { SubPre(3); }
            [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void SteamPost() { SubPost(3); }
        }

        [HarmonyPatch(typeof(ZDOMan), "SendZDOs"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void SendPre()
        {
            using (ObberioPm.Auto(ref s_pm_ZldSendPre, ref s_pm_ZldSendPre_ok, "OBBERIO ZoneLoadDiag.SendPre")) {
            if (!On) return;
            s_sendStart = Stopwatch.GetTimestamp();
            } // end OBBERIO PROFILER
        }

        [HarmonyPatch(typeof(ZDOMan), "SendZDOs"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void SendPost()
        {
            using (ObberioPm.Auto(ref s_pm_ZldSendPost, ref s_pm_ZldSendPost_ok, "OBBERIO ZoneLoadDiag.SendPost")) {
            if (On && s_sendStart != 0) s_sendMs += (Stopwatch.GetTimestamp() - s_sendStart) * 1000.0 / Stopwatch.Frequency;
            s_sendStart = 0;
            } // end OBBERIO PROFILER
        }

        [HarmonyPatch(typeof(ZRpc), "HandlePackage"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void RecvPre()
        {
            if (!On) return;
            // Only the outermost call takes a timestamp; nested calls just raise the depth.
            if (s_recvDepth++ == 0) s_recvStart = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(ZRpc), "HandlePackage"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void RecvPost()
        {
            if (!On) { s_recvDepth = 0; return; }
            // Clamping to zero copes with a postfix whose prefix ran while timing was off: depth 0
            // becomes -1 and is reset, and s_recvStart is 0, so nothing is added.
            if (--s_recvDepth <= 0)
            {
                s_recvDepth = 0;
                if (s_recvStart != 0) s_recvMs += (Stopwatch.GetTimestamp() - s_recvStart) * 1000.0 / Stopwatch.Frequency;
                s_recvStart = 0;
            }
        }
    }

    /// <summary>
    /// Counts routed RPCs only while debug logging is on, including on a dedicated server, unlike
    /// ZoneLoadDiag.
    /// </summary>
    [HarmonyPatch]
    internal static class RpcCensus
    {
        private const float CensusSeconds = 5f;
        private const int TopN = 12;
        private static long s_start;
        private static int s_depth;
        private static int s_total;
        private static double s_totalMs;
        /// <summary>
        /// Rows are keyed by method hash and target prefab, and are cleared at each report.
        /// </summary>
        private static readonly Dictionary<long, Row> s_rows = new Dictionary<long, Row>();
        /// <summary>
        /// Resolved names outlive reports; an unresolved name is not stored, so it is looked up
        /// again for a later row.
        /// </summary>
        private static readonly Dictionary<long, string> s_names = new Dictionary<long, string>();
        private static float s_next = -1f;
        // Field names move between game classes over time, so they are found
        // once with a string instead of breaking the whole mod when renamed.
        private static readonly FieldInfo s_globalFunctions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
        private static readonly FieldInfo s_viewFunctions = AccessTools.Field(typeof(ZNetView), "m_functions");
        private const int SeenCap = 4096;
        /// <summary>
        /// Maps a name's stable hash to the first name seen with it, up to SeenCap entries.
        /// </summary>
        private static readonly Dictionary<int, string> s_seen = new Dictionary<int, string>();
        private static bool s_saidSeen;

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC"), HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Pre()
        {
            if (!LoggerOptions.DebugEnabled) return;
            // Only the outermost HandleRoutedRPC takes the start time.
            if (s_depth++ == 0) s_start = Stopwatch.GetTimestamp();
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Post(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData data)
        {
            // With debug off, depth and window reset, so the next enabled call starts a fresh
            // census.
            if (!LoggerOptions.DebugEnabled) { s_depth = 0; s_next = -1f; return; }
            if (--s_depth > 0) return;
            s_depth = 0;
            if (s_start == 0 || data == null) return;

            double ms = (Stopwatch.GetTimestamp() - s_start) * 1000.0 / Stopwatch.Frequency;
            s_start = 0;

            try
            {
                int prefab = 0;
                ZNetView targetView = null;
                // A routed RPC with no target keeps prefab 0 and no view, so its name comes from
                // the global handler table.
                if (!data.m_targetZDO.IsNone())
                {
                    ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(data.m_targetZDO) : null;
                    if (zdo != null)
                    {
                        prefab = zdo.GetPrefab();
                        targetView = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    }
                }

                // The method hash fills the upper 32 bits and the prefab the lower ones; the uint
                // cast stops a negative prefab from sign-extending over the hash. For example,
                // hash 5 with prefab -1 gives 0x00000005FFFFFFFF.
                long key = ((long)data.m_methodHash << 32) ^ (uint)prefab;
                Row row;
                if (!s_rows.TryGetValue(key, out row))
                {
                    // The name is worked out once per row per window.
                    row = new Row { Name = NameOf(__instance, targetView, data.m_methodHash, prefab) };
                    s_rows[key] = row;
                }
                row.Count++;
                row.Ms += ms;
                // A set, so the report shows how many distinct peers sent this RPC.
                row.Senders.Add(data.m_senderPeerID);
                s_total++;
                s_totalMs += ms;
            }
            catch (Exception ex)
            {
                // A failed record logs only the exception type, and the report check still runs.
                LoggerOptions.LogDebug("[RpcCensus] could not record an RPC: " + ex.GetType().Name);
            }

            Report();
        }

        private sealed class Row
        {
            internal string Name;
            internal int Count;
            internal double Ms;
            internal readonly HashSet<long> Senders = new HashSet<long>();
        }

        private static void Report()
        {
            float now = Time.realtimeSinceStartup;
            // The first call opens the window and drops anything collected before it. Reports are
            // only triggered by an RPC arriving at or after the deadline.
            if (s_next < 0f) { s_next = now + CensusSeconds; Clear(); return; }
            if (now < s_next) return;
            s_next = now + CensusSeconds;

            StringBuilder line = new StringBuilder();
            // Takes the twelve rows with the most total time; each entry starts with a space and
            // ends with a semicolon.
            foreach (Row r in s_rows.Values.OrderByDescending(row => row.Ms).Take(TopN))
                line.Append(' ').Append(r.Name).Append(" x").Append(r.Count)
                    .Append(' ').Append(r.Ms.ToString("0.0")).Append(" ms (from ").Append(r.Senders.Count).Append(" peer(s));");
            LoggerOptions.LogDebug("[RpcCensus] last " + CensusSeconds.ToString("0") + " s: " + s_total + " routed RPC(s), "
                + s_totalMs.ToString("0.0") + " ms; top by time:" + line);
            Clear();
        }

        private static void Clear()
        {
            s_rows.Clear();
            s_total = 0;
            s_totalMs = 0;
        }

        private static string NameOf(ZRoutedRpc rpc, ZNetView view, int hash, int prefab)
        {
            long key = ((long)hash << 32) ^ (uint)prefab;
            string known;
            if (s_names.TryGetValue(key, out known)) return known;

            string handler = null;
            // A loaded target view supplies its own handler table; otherwise the routed RPC's
            // table is used. A field that was not found leaves functions null.
            IDictionary functions = view != null ? s_viewFunctions?.GetValue(view) as IDictionary
                                                 : s_globalFunctions?.GetValue(rpc) as IDictionary;
            if (functions != null && functions.Contains(hash))
            {
                object registered = functions[hash];
                // The registered entry's m_action field is read by reflection, and the delegate's
                // declaring type and method give "Type.Method".
                Delegate action = registered == null ? null :
                    AccessTools.Field(registered.GetType(), "m_action")?.GetValue(registered) as Delegate;
                if (action != null) handler = action.Method.DeclaringType?.Name + "." + action.Method.Name;
            }

            string on = null;
            if (prefab != 0 && ZNetScene.instance != null)
            {
                GameObject p = ZNetScene.instance.GetPrefab(prefab);
                on = p != null ? p.name : prefab.ToString();
            }
            // No view with a prefab means the target is not loaded here; a view without a handler
            // is flagged; a targetless RPC gets no suffix.
            string absent = view == null ? (prefab != 0 ? " (target not loaded here)" : "") : " (target has NO handler for it)";

            // The peer running the handler names it; a peer that does not run it
            // hears about it only as a call, and could say a name if it recorded
            // one when it was told about the RPC.
            string heard = handler == null ? SeenName(hash) : null;
            // An unknown hash 777 whose target is not loaded gives "hash 777 (target not loaded
            // here) on " followed by the prefab name, or by its number when no prefab matches.
            string name = (handler ?? (heard != null ? "'" + heard + "'" + absent : "hash " + hash + absent)) + (on != null ? " on " + on : "");
            // Only a name from a handler or a heard name is cached, so a bare hash is tried again
            // later.
            if (handler != null || heard != null) s_names[key] = name;
            return name;
        }

        private static string SeenName(int hash)
        {
            // Logged once, on the first fallback lookup, with the count of names seen at that
            // moment.
            if (!s_saidSeen)
            {
                s_saidSeen = true;
                LoggerOptions.LogInfo("[RpcCensus] RPC names for handlers not on this peer come from the names seen in use here (sent or registered), "
                    + s_seen.Count + " so far, at most " + SeenCap);
            }
            string name;
            return s_seen.TryGetValue(hash, out name) ? name : null;
        }

        private static void Note(string name)
        {
            // Names are recorded only while debug logging is on, and recording stops at the cap;
            // for a hash already present, the first name stays.
            if (!LoggerOptions.DebugEnabled || string.IsNullOrEmpty(name) || s_seen.Count >= SeenCap) return;
            // The key is the name's stable hash, which SeenName compares with the RPC's method
            // hash.
            int hash = name.GetStableHashCode();
            if (!s_seen.ContainsKey(hash)) s_seen[hash] = name;
        }

        // Names travel only as a hash on the wire, so a handler that lives on peers other than this
        // one is matchable only to a name somebody sent or registered HERE. Both go through these.
        [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.InvokeRoutedRPC), new Type[] { typeof(long), typeof(ZDOID), typeof(string), typeof(object[]) })]
        [HarmonyPostfix]
        private static void AfterInvoke(string methodName) { Note(methodName); }

        /// <summary>
        /// Returns the public, non-generic Register(string, Action&lt;long&gt;) of the type, or
        /// logs and returns null when this build lacks it.
        /// </summary>
        private static MethodBase PlainRegister(Type owner)
        {
            foreach (MethodInfo m in owner.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "Register" || m.IsGenericMethodDefinition) continue;
                ParameterInfo[] p = m.GetParameters();
                if (p.Length == 2 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(Action<long>)) return m;
            }
            LoggerOptions.LogInfo("[RpcCensus] " + owner.Name + ".Register(string, Action<long>) not found on this build: names registered there are not observed");
            return null;
        }

        /// <summary>
        /// When Prepare returns false, Harmony skips this class, so a missing Register overload
        /// disables only the name recording for that type.
        /// </summary>
        [HarmonyPatch]
        private static class GlobalRegister
        {
            private static bool Prepare() { return PlainRegister(typeof(ZRoutedRpc)) != null; }
            private static MethodBase TargetMethod() { return PlainRegister(typeof(ZRoutedRpc)); }
            [HarmonyPostfix] private static void Postfix(string name) { Note(name); }
        }

        [HarmonyPatch]
        private static class ViewRegister
        {
            private static bool Prepare() { return PlainRegister(typeof(ZNetView)) != null; }
            private static MethodBase TargetMethod() { return PlainRegister(typeof(ZNetView)); }
            [HarmonyPostfix] private static void Postfix(string name) { Note(name); }
        }
    }
    /// <summary>
    /// Server-side filter: static building pieces outside cells near simulated things are kept as
    /// data, and existing instances there are released at most ReleasePerPass per pass.
    /// </summary>
    internal static class ServerStaticPieces
    {
        private const int ReleasePerPass = 100;
        private const float ReportSeconds = 60f;
        internal const float RadiusMeters = 40f;
        private const float CellMeters = 16f;
        // The cells the radius reaches at all, top to bottom, and the squared distance from a point
        // within which a cell's centre counts (the radius plus about half a cell's diagonal).
        private static readonly int CellReach = Mathf.CeilToInt(RadiusMeters / CellMeters);
        /// <summary>
        /// 40 m plus half the diagonal of a 16 m cell (about 11.31 m) is about 51.31 m, and 51.31²
        /// ≈ 2633.25.
        /// </summary>
        private static readonly float CellInSqr = 2633.2498f;
        /// <summary>
        /// Per-prefab answer of IsStaticPiece, kept for the whole session.
        /// </summary>
        private static readonly Dictionary<int, bool> s_isStatic = new Dictionary<int, bool>();
        // Which 16 m squares the server simulates, rebuilt each piece pass.
        private static readonly HashSet<long> s_simCells = new HashSet<long>();
        /// <summary>
        /// A snapshot of Enabled taken at the start of each pass, so LeaveOut follows the
        /// pass-level decision even if the setting changes mid-pass.
        /// </summary>
        private static bool s_on;
        private static bool s_saidOn;
        private static int s_releasedThisPass;
        /// <summary>
        /// The p_ counters cover one report window, and Report zeroes them.
        /// </summary>
        private static int p_passes;
        private static int p_simObjects;
        private static int p_simCellsMax;
        private static int p_skipped;
        private static int p_kept;
        private static int p_released;
        private static int p_inside;
        private static double p_buildMs;
        private static float p_next;

        internal static bool Enabled
        {
            // Requires the config entry to exist and be true, and the simulated prefab list to be
            // built.
            get { return BelriRio.ConfigServerPiecesOnlyWhereSimulated != null && BelriRio.ConfigServerPiecesOnlyWhereSimulated.Value && ServerSimulatedPrefabs.IsBuilt; }
        }

        internal static long CellOf(Vector3 p)
        {
            // The floored x cell fills the upper 32 bits and the z cell the lower bits, the same
            // packing AddSimulated uses. For example, x -1 m and z 20 m give cells -1 and 1, so
            // the key is 0xFFFFFFFF00000001.
            return ((long)Mathf.FloorToInt(p.x / CellMeters)) << 32 ^ (uint)Mathf.FloorToInt(p.z / CellMeters);
        }

        internal static bool InSimulatedArea(Vector3 p) { return s_simCells.Contains(CellOf(p)); }
        internal static bool InSimulatedCell(long cell) { return s_simCells.Contains(cell); }

        // Starts a pass: clears the cells and the release budget, then marks the cells
        // around the given points.
        internal static bool BeginCells(List<Vector3> keptPoints, List<Vector3> testPoints)
        {
            // When disabled, the previous pass's cells are left untouched and no counters move.
            s_on = Enabled;
            if (!s_on) return false;
            if (!s_saidOn)
            {
                s_saidOn = true;
                LoggerOptions.LogInfo("[SSS] the server builds pieces only within " + RadiusMeters.ToString("0") + " m of what it simulates (creatures, ships, kept areas); elsewhere pieces stay data only, as on a vanilla server (Server Builds Pieces Only Where It Simulates)");
            }
            s_simCells.Clear();
            s_releasedThisPass = 0;
            foreach (Vector3 kept in keptPoints) AddSimulated(kept);
            foreach (Vector3 test in testPoints) AddSimulated(test);
            return true;
        }

        internal static void AddSimulated(Vector3 p)
        {
            int tx = Mathf.FloorToInt(p.x / CellMeters);
            int tz = Mathf.FloorToInt(p.z / CellMeters);
            // CellReach is ceil(40 / 16) = 3, so 7 × 7 = 49 cells around each point are tested.
            for (int dx = -CellReach; dx <= CellReach; dx++)
                for (int dz = -CellReach; dz <= CellReach; dz++)
                {
                    // A cell counts when its centre lies within the widened radius of the point.
                    float cx = (tx + dx + 0.5f) * CellMeters - p.x;
                    float cz = (tz + dz + 0.5f) * CellMeters - p.z;
                    // For a point at (0, 0), the cell two columns over has its centre at (40, 8),
                    // 1664 ≤ 2633, and is kept; three columns over, (56, 8), gives 3200, which is
                    // too far.
                    if (cx * cx + cz * cz > CellInSqr) continue;
                    s_simCells.Add(((long)(tx + dx)) << 32 ^ (uint)(tz + dz));
                }
        }

        // Marks the cells around the given points and around every nearby object whose
        // prefab the server simulates.
        internal static void BeginPass(List<ZDO> near, List<Vector3> keptPoints, List<Vector3> testPoints)
        {
            long t0 = Stopwatch.GetTimestamp();
            // A disabled pass returns before EndCells, so it is neither timed nor counted.
            if (!BeginCells(keptPoints, testPoints)) return;

            int simulated = 0;
            for (int i = 0; i < near.Count; i++)
            {
                ZDO zdo = near[i];
                if (zdo == null || !ServerSimulatedPrefabs.IsSimulatedPrefab(zdo.m_prefab)) continue;
                simulated++;
                AddSimulated(zdo.GetPosition());
            }

            EndCells(simulated, t0);
        }

        // Closes the pass's counters and stamps how long the area build took.
        internal static void EndCells(int simObjects, long startTicks)
        {
            // Passes, simulated objects and build time add up over the report window; the cell
            // count keeps its largest pass value.
            p_passes++;
            p_simObjects += simObjects;
            if (s_simCells.Count > p_simCellsMax) p_simCellsMax = s_simCells.Count;
            p_buildMs += (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
        }

        // True when a static piece outside the simulated area is to be left as data
        // this pass: one without an instance stays so, one with an instance is released
        // while this pass's budget lasts.
        internal static bool LeaveOut(ZDO zdo, ZNetScene scene)
        {
            // The order matters: non-static prefabs and pieces inside the area are never left out,
            // and only pieces outside it reach the budget.
            if (!s_on) return false;
            if (!IsStaticPiece(zdo.m_prefab, scene)) return false;
            if (InSimulatedArea(zdo.GetPosition())) { p_inside++; return false; }
            // A piece that already has an instance is left out only if the release budget allows
            // it; otherwise it keeps its instance this pass.
            if (scene != null && scene.HaveInstance(zdo)) return Release();
            p_skipped++;
            return true;
        }

        // One spend per piece, once its area test has failed; at the cap the piece
        // keeps its instance this pass.
        internal static bool Release()
        {
            // With 130 eligible instances in a pass, 100 are released and 30 are counted in
            // p_kept.
            if (s_releasedThisPass >= ReleasePerPass) { p_kept++; return false; }
            s_releasedThisPass++;
            p_released++;
            return true;
        }

        /// <summary>
        /// These let a caller reset the budget and count pieces in the same counters LeaveOut uses.
        /// </summary>
        internal static void ResetReleases() { s_releasedThisPass = 0; }
        internal static void CountParked() { p_skipped++; }
        internal static void CountInside() { p_inside++; }

        // Cached per prefab: a building piece that is not itself simulated, nor a ship, cart or creature.
        internal static bool IsStaticPiece(int prefabHash, ZNetScene scene)
        {
            bool isStatic;
            // A null scene or an unknown prefab is cached as not static for the rest of the
            // session.
            if (s_isStatic.TryGetValue(prefabHash, out isStatic)) return isStatic;
            isStatic = false;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabHash) : null;
            if (prefab != null && prefab.GetComponent<WearNTear>() != null && !ServerSimulatedPrefabs.IsSimulatedPrefab(prefabHash)
                && prefab.GetComponent<Ship>() == null && prefab.GetComponent<Vagon>() == null && prefab.GetComponent<Character>() == null)
                isStatic = true;
            s_isStatic[prefabHash] = isStatic;
            return isStatic;
        }

        internal static void Report(int instances)
        {
            if (!s_on || !LoggerOptions.DebugEnabled) return;
            float now = Time.unscaledTime;
            // p_next starts at 0, so the first call only sets the deadline and discards the
            // counters gathered so far.
            if (now < p_next) return;
            // The objects-per-pass figure uses integer division, so 7 objects over 2 passes shows
            // 3.
            if (p_next > 0f && p_passes > 0)
                LoggerOptions.LogDebug("[SSS] pieces where simulated, last " + ReportSeconds.ToString("0")
                    + " s over " + p_passes + " passes: simulated area up to "
                    + p_simCellsMax + " cell(s) of " + CellMeters.ToString("0") + " m (" + RadiusMeters.ToString("0")
                    + " m around " + (p_simObjects / p_passes) + " simulated object(s) a pass), "
                    + "building pieces left as data " + p_skipped + " (counted per pass looked at), inside the area " + p_inside
                    + ", released " + p_released + " (at most " + ReleasePerPass + " a pass; " + p_kept + " waits), "
                    + "area build " + (p_buildMs / p_passes).ToString("0.00") + " ms a pass; server instances now " + instances);
            p_next = now + ReportSeconds;
            p_passes = p_simObjects = p_simCellsMax = p_skipped = p_kept = p_released = p_inside = 0;
            p_buildMs = 0;
        }
    }
}
