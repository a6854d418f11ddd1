/*
 * Builds JSON text by hand for three views: per-peer socket statistics, a square of zones around a
 * zone coordinate, and the server's simulation state. It also registers a console command that
 * runs four checks against them. ZoneOwners walks the square row by row and asks BuildZone for
 * each zone's row, which it caches in s_zoneCache. BuildZone and SimulationState both read
 * ZDOMan's per-sector object lists and find each zone's controller object by its prefab hash.
 * BuildZone reuses the static s_counts dictionary on every call, clearing it first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BelriRio.Api
{
    // Network-mode view, ObberioApi v5: the transport each peer negotiated, the authority
    // holding each zone, and whether simulation authority has been moved off the
    // clients. Ping and send queue come from ISocket.GetConnectionQuality and
    // GetSendQueueSize, read locally.
    //
    // A zone's authority is the owner of its _ZoneCtrl object. Zone rows are cached
    // for 2 s.
    [HarmonyPatch]
    internal static class ObberioNetView
    {
        /// <summary>
        /// Caps the ZoneOwners radius, so one call covers at most 21 x 21 = 441 zones.
        /// </summary>
        private const int MaxRadius = 10;
        /// <summary>
        /// SimulationState scans an 11 x 11 square, 121 zones, around each connected peer.
        /// </summary>
        private const int ScanRadius = 5;
        /// <summary>
        /// Age limit for a cached zone row, measured against Time.realtimeSinceStartup.
        /// </summary>
        private const float ZoneCacheSeconds = 2f;

        /// <summary>
        /// Computed once and compared with ZDO.GetPrefab to recognise a zone's controller object.
        /// </summary>
        private static readonly int s_zoneCtrlHash = "_ZoneCtrl".GetStableHashCode();
        /// <summary>
        /// A Harmony postfix runs on every InitTerminal call, so this flag keeps the command from
        /// being created twice.
        /// </summary>
        private static bool s_cmdAdded;

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again. For example, a"b becomes a\"b, and null becomes an empty string.
        /// </summary>
        private static string Esc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string F(float v)
        {
            // Invariant culture keeps the decimal point a dot in the JSON. For example, 0.333
            // gives "0.33" and 2 gives "2".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static string PeerNetStats()
        {
            var sb = new StringBuilder("[");
            var zn = ZNet.instance;
            if (zn != null)
            {
                bool first = true;
                foreach (var p in zn.GetConnectedPeers())
                {
                    if (p == null) continue;
                    // These defaults remain if the socket is null or throws: a ping of -1 later
                    // yields quality "unknown".
                    int ping = -1, qbytes = 0;
                    float up = 0, down = 0;
                    var sock = p.m_socket;
                    // Any exception from the socket is swallowed, and the peer row is still
                    // emitted with whatever values were set.
                    try
                    {
                        if (sock != null)
                        {
                            float localQ, remoteQ;
                            sock.GetConnectionQuality(out localQ, out remoteQ, out ping, out up, out down);
                            qbytes = sock.GetSendQueueSize();
                        }
                    }
                    catch { }
                    // The transport is inferred from a case-insensitive substring of the socket's
                    // class name; a null socket gives "other".
                    var cls = sock?.GetType().Name ?? "";
                    var transport = cls.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0 ? "Steam"
                                  : cls.IndexOf("PlayFab", StringComparison.OrdinalIgnoreCase) >= 0 ? "PlayFab" : "other";
                    // poor over a 250 ms ping or a 512 KB queue; good below 100 ms and 64 KB;
                    // fair between.
                    var qual = ping < 0 ? "unknown" : ping > 250 || qbytes > 524288 ? "poor" : ping < 100 && qbytes < 65536 ? "good" : "fair";
                    if (!first) sb.Append(',');
                    first = false;
                    // Rates are divided by 1024, so an upload of 2048 is reported as 2 KB/s.
                    sb.Append("{\"peerId\":").Append(p.m_uid)
                        .Append(",\"name\":\"").Append(Esc(p.m_playerName))
                        .Append("\",\"platform\":\"").Append(transport)
                        .Append("\",\"pingMs\":").Append(ping)
                        .Append(",\"outKBps\":").Append(F(up / 1024f))
                        .Append(",\"inKBps\":").Append(F(down / 1024f))
                        .Append(",\"sendQueueBytes\":").Append(qbytes)
                        // Compression ratio, backoff and tier are not measured here.
                        .Append(",\"compressionRatio\":null,\"backoff\":null,\"tier\":null,\"quality\":\"")
                        .Append(qual).Append("\"}");
                }
            }
            return sb.Append(']').ToString();
        }

        internal static string ZoneOwners(int cx, int cz, int radius)
        {
            // A negative radius becomes 0, which yields the single centre zone.
            radius = Mathf.Clamp(radius, 0, MaxRadius);
            var sb = new StringBuilder("[");
            var zm = ZDOMan.instance;
            if (zm != null && ZNet.instance != null)
            {
                float now = Time.realtimeSinceStartup;
                bool first = true;
                for (int z = cz - radius; z <= cz + radius; z++)
                    for (int x = cx - radius; x <= cx + radius; x++)
                    {
                        // x fills the upper 32 bits and z, taken as unsigned, fills the lower 32
                        // bits, so each pair gets a distinct key. For example, x=1, z=-1 gives
                        // 0x1FFFFFFFF.
                        long key = ((long)x << 32) ^ (uint)z;
                        ZoneRow row;
                        // A row is rebuilt when it is missing or older than 2 s. A null row is
                        // cached as well, so an invalid zone is skipped until that row expires.
                        if (!s_zoneCache.TryGetValue(key, out row) || now - row.At > ZoneCacheSeconds)
                            s_zoneCache[key] = row = new ZoneRow { At = now, Json = BuildZone(zm, x, z) };
                        if (row.Json == null) continue;
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(row.Json);
                    }
                // Past 4096 entries the whole cache is dropped, which bounds its memory; later
                // calls rebuild rows as needed.
                if (s_zoneCache.Count > 4096) s_zoneCache.Clear();
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// One cached zone row: its build time, and its JSON, or null when the zone has no valid
        /// sector.
        /// </summary>
        private struct ZoneRow
        {
            public float At;
            public string Json;
        }

        private static string BuildZone(ZDOMan zm, int x, int z)
        {
            List<ZDO> list;
            try
            {
                // An out-of-range sector index or an exception makes the zone return null, so
                // ZoneOwners leaves it out.
                var si = ZoneSystem.SectorToIndex(x, z).Sector;
                if (zm.m_objectsBySector == null || si >= (uint)zm.m_objectsBySector.Length) return null;
                list = zm.m_objectsBySector[si];
            }
            catch { return null; }
            // Shared across calls and cleared here, so the counts belong to this zone only.
            s_counts.Clear();
            long authority = 0;
            if (list != null)
                for (int i = 0; i < list.Count; i++)
                {
                    var o = list[i];
                    if (o == null) continue;
                    var owner = o.GetOwner();
                    // The controller's owner is taken as the zone authority; if several
                    // controllers are present, the last one in the list wins.
                    if (o.GetPrefab() == s_zoneCtrlHash) authority = owner;
                    // Objects with owner 0 are left out of the per-peer counts.
                    if (owner == 0) continue;
                    s_counts.TryGetValue(owner, out int c);
                    s_counts[owner] = c + 1;
                }
            var server = ZDOMan.GetSessionID();
            var dedi = ZNet.instance.IsDedicated();
            // Gives null when there is no owned controller. It gives the string "server" only on a
            // dedicated server whose own session ID owns the zone. Otherwise it gives the numeric
            // ID unquoted, which covers a listen host.
            var simulatedBy = authority == 0 ? "null" : (dedi && authority == server ? "\"server\"" : authority.ToString());
            var sb = new StringBuilder();
            sb.Append("{\"x\":").Append(x).Append(",\"z\":").Append(z)
              .Append(",\"simulatedBy\":").Append(simulatedBy)
              .Append(",\"ownerName\":\"").Append(Esc(NameOf(authority, server, dedi))).Append("\",\"zdoCountByPeer\":{");
            bool first = true;
            foreach (var kv in s_counts)
            {
                if (!first) sb.Append(',');
                first = false;
                // Peer IDs are written as quoted keys because JSON object keys must be strings.
                sb.Append('"').Append(kv.Key).Append("\":").Append(kv.Value);
            }
            // Closes the count object and then the zone object.
            return sb.Append("}}").ToString();
        }

        private static string NameOf(long uid, long server, bool dedi)
        {
            if (uid == 0) return "";
            // A non-dedicated session owning the zone is the local host, so the local profile name
            // is used, falling back to "host".
            if (uid == server) return dedi ? "server" : (Game.instance != null ? Game.instance.GetPlayerProfile()?.GetName() ?? "host" : "host");
            var peer = ZNet.instance.GetPeer(uid);
            // An ID with no connected peer gives an empty name.
            return peer == null ? "" : peer.m_playerName;
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal)), HarmonyPostfix]
        private static void AddCommand()
        {
            if (s_cmdAdded) return;
            s_cmdAdded = true;
            new Terminal.ConsoleCommand("obberio_netview_test", "[F5 test] [OBBERIO] obberio_netview_test - ObberioApi v5 network view: peer stats, zone owners around the player, simulation state; checks the JSON and the zone owner against vanilla.",
                (Terminal.ConsoleEventArgs args) => RunTest(args.Context), true);
        }

        private static void RunTest(Terminal t)
        {
            int pass = 0, fail = 0, n = 0;
            // Writes each line to the debug log and also to the terminal when a context is
            // present.
            void Say(string s) { LoggerOptions.LogDebug("[NetViewTest] " + s); t?.AddString("[NetViewTest] " + s); }
            void Check(string name, bool ok, string detail)
            {
                n++;
                if (ok) pass++; else fail++;
                Say(string.Format("{0}/4 {1} {2} - {3}", n, name, ok ? "PASS" : "FAIL", detail));
            }
            // Checks only the first and last characters, not that the whole string parses.
            bool Json(string s, char a, char b) { return !string.IsNullOrEmpty(s) && s[0] == a && s[s.Length - 1] == b; }
            var sw = Stopwatch.StartNew();
            Say("BEGIN");

            var t0 = sw.Elapsed.TotalMilliseconds;
            var peers = PeerNetStats();
            var t1 = sw.Elapsed.TotalMilliseconds;
            int rows = 0;
            // Each peer object contains one opening brace, so counting braces gives the row count
            // to compare against ZNet's peer list.
            foreach (var c in peers) if (c == '{') rows++;
            int connected = ZNet.instance != null ? ZNet.instance.GetConnectedPeers().Count : 0;
            Check("peer stats", Json(peers, '[', ']') && rows == connected,
                string.Format("{0} row(s), ZNet has {1}, {2:0.00} ms: {3}", rows, connected, t1 - t0, peers.Length > 300 ? peers.Substring(0, 300) + "..." : peers));

            var origin = Player.m_localPlayer;
            // Without a local player, the test runs around zone 0,0.
            Vector2s oz = origin != null ? ZoneSystem.GetZone(origin.transform.position) : new Vector2s(0, 0);
            // The cache is emptied so the timing below measures freshly built rows.
            s_zoneCache.Clear();
            t0 = sw.Elapsed.TotalMilliseconds;
            // A radius of 2 gives 5 x 5 = 25 zones.
            var zones = ZoneOwners(oz.x, oz.y, 2);
            t1 = sw.Elapsed.TotalMilliseconds;
            var body = Json(zones, '[', ']') && zones.Contains("\"simulatedBy\"");
            Check("zone owners (5x5)", body, string.Format("{0:0.00} ms, {1} chars", t1 - t0, zones.Length));

            // Anchored to vanilla: the reported owner of the player's own zone must equal
            // the owner of that zone's _ZoneCtrl, read from the same store vanilla uses.
            var one = ZoneOwners(oz.x, oz.y, 0);
            // Finds the first controller in the sector list directly, independent of BuildZone.
            long ctrlOwner = 0; var sectors = ZDOMan.instance?.m_objectsBySector;
            var sidx = ZoneSystem.SectorToIndex(oz.x, oz.y).Sector;
            var objects = sectors != null && sidx < sectors.Length ? sectors[sidx] : null;
            if (objects != null) foreach (var o in objects) if (o != null && o.GetPrefab() == s_zoneCtrlHash) { ctrlOwner = o.GetOwner(); break; }
            // The expected fragment follows the same three cases as BuildZone's simulatedBy.
            var expect = ctrlOwner == 0 ? "\"simulatedBy\":null"
                       : ZNet.instance.IsDedicated() && ctrlOwner == ZDOMan.GetSessionID() ? "\"simulatedBy\":\"server\"" : "\"simulatedBy\":" + ctrlOwner;
            Check("own zone owner = vanilla _ZoneCtrl owner", one.Contains(expect), string.Format("zone {0},{1}: {2}", oz.x, oz.y, one));

            t0 = sw.Elapsed.TotalMilliseconds;
            var simState = SimulationState();
            t1 = sw.Elapsed.TotalMilliseconds;
            Check("simulation state", Json(simState, '{', '}') && simState.Contains("\"sss\""), string.Format("{0:0.00} ms: {1}", t1 - t0, simState));

            // The skip count is printed as a fixed 0; the verdict is PASS only when no check
            // failed.
            Say(string.Format("END {0}: {1} pass, {2} fail, 0 skip in {3:0} s", fail == 0 ? "PASS" : "FAIL", pass, fail, sw.Elapsed.TotalSeconds));
        }

        internal static string SimulationState()
        {
            var zn = ZNet.instance;
            bool sss = ServerAuthorityPatches.SimulationActive;
            // Reads as false when the config entry does not exist.
            bool sel = BelriRio.ConfigEnableServerOwnershipSelective != null && BelriRio.ConfigEnableServerOwnershipSelective.Value;
            var sb = new StringBuilder("{\"sss\":").Append(sss ? "true" : "false")
                .Append(",\"selectiveOwnership\":").Append(sel ? "true" : "false")
                .Append(",\"serverZones\":[");
            var zm = ZDOMan.instance;
            // serverZones is filled only on a dedicated server; in every other case the array
            // stays empty.
            if (zm != null && zn != null && zn.IsDedicated() && zm.m_objectsBySector != null)
            {
                long server = ZDOMan.GetSessionID();
                bool first = true;
                // Peers standing close together produce overlapping squares, so each zone key is
                // visited once per call.
                var seen = new HashSet<long>();
                foreach (var p in zn.GetConnectedPeers())
                {
                    if (p == null) continue;
                    // The scan square is centred on the zone of each peer's reference position.
                    var z = ZoneSystem.GetZone(p.GetRefPos());
                    for (int dz = z.y - ScanRadius; dz <= z.y + ScanRadius; dz++)
                        for (int dx = z.x - ScanRadius; dx <= z.x + ScanRadius; dx++)
                        {
                            if (!seen.Add(((long)dx << 32) ^ (uint)dz)) continue;
                            List<ZDO> list;
                            try
                            {
                                var si = ZoneSystem.SectorToIndex(dx, dz).Sector;
                                // Skips this zone when its sector index falls outside the array.
                                if (si >= zm.m_objectsBySector.Length) continue;
                                list = zm.m_objectsBySector[si];
                            }
                            catch { continue; }
                            if (list == null) continue;
                            for (int i = 0; i < list.Count; i++)
                            {
                                var o = list[i]; if (o == null) continue;
                                if (o.GetPrefab() != s_zoneCtrlHash) continue;
                                // Only the first controller in a zone is examined; a zone is
                                // listed as [x,z] only when the server owns that controller.
                                if (o.GetOwner() != server) break; // zone simulated by a client
                                if (!first) sb.Append(',');
                                first = false;
                                sb.Append('[').Append(dx).Append(',').Append(dz).Append(']');
                                break;
                            }
                        }
                }
            }
            {
                // Only the first count from each API call is used; the other outputs are
                // discarded.
                ObberioApi.GetHomesteadCounts(out int hs, out _, out _, out _);
                ObberioApi.GetKeepAliveCounts(out int ka, out _, out _, out _);
                return sb.Append("],\"homesteads\":").Append(hs).Append(",\"keepAlive\":").Append(ka).Append('}').ToString();
            }
        }

        /// <summary>
        /// Zone rows keyed by the packed x/z value that ZoneOwners computes.
        /// </summary>
        private static readonly Dictionary<long, ZoneRow> s_zoneCache = new Dictionary<long, ZoneRow>();
        /// <summary>
        /// Per-owner object counts for the zone that BuildZone is currently building.
        /// </summary>
        private static readonly Dictionary<long, int> s_counts = new Dictionary<long, int>();
    }
}
