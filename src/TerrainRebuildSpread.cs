/*
 * Defers client-side heightmap rebuilds into a queue and performs a few each frame, and gathers
 * debug statistics on who asks for rebuilds. The Regenerate prefix decides for each request
 * whether it runs now or is queued. The ZoneSystem.Update postfix drains the queue, nearest first,
 * and the zone-ready postfix holds back zones that have queued tiles. s_draining marks calls made
 * by this class itself so the prefix lets them through. ForceGenerateAll empties the queue first
 * and then bypasses it. Report logs and resets the counters every 30 seconds.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace BelriRio;

/// <summary>
/// Spreads terrain tile rebuilds over frames on the client.
///
/// A terrain tile that already has data but is away from the player is queued instead of
/// rebuilt at once, and a few queued tiles are processed each frame, nearest the player
/// first. A tile around the player or the teleport target, a tile with no heights yet and
/// anything asked for during ForceGenerateAll is built at once. Zones with a queued tile
/// are not reported ready until it is built.
/// </summary>
[HarmonyPatch]
internal static class TerrainRebuildSpread
{
    internal static ConfigEntry<bool>? ConfigEnabled;

    /// <summary>
    /// Must run before MigrateDefault, which reads ConfigEnabled without a null check.
    /// </summary>
    internal static void InitConfig(ConfigFile config)
    {
        ConfigEnabled = config.Bind("02 - Client Performance", "Spread Terrain Rebuilds", true,
            Cfg.Adv("When terrain already loaded needs rebuilding away from you, do it over a " +
            "few frames (nearest first, never around you or your teleport target) instead of all " +
            "in one frame. Less hitching at zone borders.", null));
    }

    /// <summary>
    /// Turns the setting on once per config file and records that in a hidden flag entry, so a
    /// later choice to turn it off is kept.
    /// </summary>
    internal static void MigrateDefault(ConfigFile config)
    {
        ConfigEntry<bool> done = config.Bind("12 - Advanced", "Spread Terrain Rebuilds Default Migrated", false,
            Cfg.Hidden("Internal: the 1.6.3 default change was applied once.", null));
        if (done.Value)
        {
            return;
        }
        if (!ConfigEnabled!.Value)
        {
            ConfigEnabled.Value = true;
            LoggerOptions.LogDebug("[TerrainSpread] 'Spread Terrain Rebuilds' is now on by default " +
                "(it was off in 1.5.99-1.6.2); you can still turn it off.");
        }
        done.Value = true;
    }

    /// <summary>
    /// Spreading applies on clients only; a dedicated server lets every rebuild run at once.
    /// </summary>
    private static bool On => ConfigEnabled != null && ConfigEnabled.Value &&
        !ServerClientUtils.ZNetIsDedicated();

    private static bool s_inEnable;
    /// <summary>
    /// Set while this class itself calls Regenerate, so RegeneratePrefix passes those calls through
    /// instead of queueing them again.
    /// </summary>
    private static bool s_draining;

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.OnEnable))]
    [HarmonyPrefix]
    private static void EnablePre() => s_inEnable = true;

    /// <summary>
    /// A finalizer runs even when OnEnable throws, so the flag cannot stay set.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.OnEnable))]
    [HarmonyFinalizer]
    private static void EnableFin() => s_inEnable = false;

    // Counts who calls Regenerate, and for frames with a burst of calls, which callers
    // made them.
    private static readonly Dictionary<string, int> s_callers = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> s_burstCallers = new Dictionary<string, int>();
    private static readonly List<string> s_frameCallers = new List<string>();
    private static int s_frame = -1;

    /// <summary>
    /// Records the caller of one Regenerate call; a frame's calls are folded into the burst counts
    /// by CloseFrame only when a call arrives in a later frame. Skipping two stack frames drops
    /// this method and the prefix. Harmony frames, this class and any Regenerate method are then
    /// passed over, so the first remaining frame names who asked, with Harmony's DMD&lt;&gt; marks
    /// stripped from the name.
    /// </summary>
    private static void Census()
    {
        if (!LoggerOptions.DebugEnabled || ServerClientUtils.ZNetIsDedicated())
        {
            return;
        }
        int f = UnityEngine.Time.frameCount;
        if (f != s_frame)
        {
            CloseFrame();
            s_frame = f;
        }
        string who = "?";
        System.Diagnostics.StackFrame[]? frames = new System.Diagnostics.StackTrace(2, false).GetFrames();
        if (frames != null)
        {
            foreach (System.Diagnostics.StackFrame sf in frames)
            {
                System.Reflection.MethodBase? m = sf.GetMethod();
                if (m == null || m.DeclaringType == null)
                {
                    continue;
                }
                string t = m.DeclaringType.FullName ?? m.DeclaringType.Name;
                if (t.StartsWith("HarmonyLib") || t.Contains("TerrainRebuildSpread") || m.Name.Contains("Regenerate"))
                {
                    continue;
                }
                who = m.DeclaringType.Name + "." + m.Name.Replace("DMD<", "").Replace(">", "");
                break;
            }
        }
        s_frameCallers.Add(who);
        s_callers.TryGetValue(who, out int n);
        s_callers[who] = n + 1;
    }

    private const int BurstCalls = 3;
    private static int s_bursts;
    private static int s_maxPerFrame;

    /// <summary>
    /// A frame with BurstCalls or more calls counts as one burst, and each of its calls credits its
    /// caller; five calls from two callers add one to s_bursts and each caller's own count to the
    /// burst table.
    /// </summary>
    private static void CloseFrame()
    {
        if (s_frameCallers.Count >= BurstCalls)
        {
            s_bursts++;
            if (s_frameCallers.Count > s_maxPerFrame)
            {
                s_maxPerFrame = s_frameCallers.Count;
            }
            foreach (string c in s_frameCallers)
            {
                s_burstCallers.TryGetValue(c, out int n);
                s_burstCallers[c] = n + 1;
            }
        }
        s_frameCallers.Clear();
    }

    /// <summary>
    /// Returns up to four entries with the highest counts, highest first, such as "A.B x5, C.D x2",
    /// or "none" for an empty table.
    /// </summary>
    private static string Top(Dictionary<string, int> d)
    {
        List<KeyValuePair<string, int>> all = new List<KeyValuePair<string, int>>(d);
        all.Sort((a, b) => b.Value.CompareTo(a.Value));
        List<string> parts = new List<string>();
        for (int i = 0; i < all.Count && i < 4; i++)
        {
            parts.Add($"{all[i].Key} x{all[i].Value}");
        }
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }

    /// <summary>
    /// s_deferred counts newly queued tiles, s_forced counts aged tiles built beyond the per-frame
    /// budget, and s_maxQueue holds the longest queue seen; Report resets all three.
    /// </summary>
    private static int s_deferred;
    private static int s_forced;
    private static int s_maxQueue;
    /// <summary>
    /// True only inside ForceGenerateAll, so every Regenerate call made during it builds at once.
    /// </summary>
    private static bool s_forcingAll;

    // Built now instead of spread, and why.
    private static int s_nowNew;    // never built
    private static int s_nowNear;    // around the player at the moment it was asked for
    private static int s_nowTarget;    // around the teleport target
    private static int s_nowForce;    // forced by ForceGenerateAll

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ForceGenerateAll))]
    [HarmonyPrefix]
    private static void ForceAllPre()
    {
        s_forcingAll = true;
        // Anything still queued is built first, then the queue is emptied.
        if (s_queue.Count > 0)
        {
            // Regenerate calls made here reach RegeneratePrefix, and the draining flag lets them
            // run rather than be queued again; maps destroyed or disabled since queueing are
            // dropped.
            s_draining = true;
            try
            {
                foreach (Pending p in s_queue)
                {
                    if (p.Map != null && p.Map.isActiveAndEnabled)
                    {
                        if (p.Full)
                        {
                            p.Map.m_regenRequest = Heightmap.RegenRequest.RebuildAll;
                        }
                        p.Map.Regenerate();
                        s_nowForce++;
                    }
                }
            }
            finally
            {
                // This sits in finally, so the queue and the held zones are cleared even when a
                // rebuild throws.
                s_draining = false;
                s_queue.Clear();
                s_queuedZones.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ForceGenerateAll))]
    [HarmonyFinalizer]
    private static void ForceAllFin() => s_forcingAll = false;

    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.IsZoneReadyForType))]
    [HarmonyPostfix]
    private static void ReadyPostfix(Vector2s zoneID, ref bool __result)
    {
        // Hold an area back while a queued tile from it has not been built.
        if (__result && s_queuedZones.Count > 0 && s_queuedZones.Contains(zoneID))
        {
            // Only turns a ready answer into not ready; it never makes an unready zone ready.
            __result = false;
        }
    }

    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool RegeneratePrefix(Heightmap __instance)
    {
        if (__instance != null && !__instance.IsDistantLod)
        {
            Census();
        }
        if (s_draining || __instance == null)
        {
            return true;
        }
        // When spreading does not apply, the call runs at once and any queued entry for the same
        // map is removed, so it is not rebuilt a second time later.
        if (!On || __instance.IsDistantLod || Player.m_localPlayer == null ||
            !UnityEngine.Application.isPlaying)
        {
            if (s_queue.Count > 0)
            {
                Unqueue(__instance);
            }
            return true;
        }
        if (s_forcingAll)
        {
            s_nowForce++;
            BuildNow(__instance);
            return true;
        }
        // A map with no heights yet has never been built, so it is never deferred.
        if (__instance.m_heights.Count == 0)
        {
            s_nowNew++;
            BuildNow(__instance);
            return true;
        }
        Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
        Player me = Player.m_localPlayer;
        if (IsAround(zone, me.transform.position))
        {
            s_nowNear++;
            BuildNow(__instance);
            return true;
        }
        // During a teleport, the 3x3 block of zones around the destination is also built at once.
        if (me.IsTeleporting() && IsAround(zone, me.m_teleportTargetPos))
        {
            s_nowTarget++;
            BuildNow(__instance);
            return true;
        }
        // Otherwise spread.
        bool full = __instance.m_regenRequest == Heightmap.RegenRequest.RebuildAll;
        // A map already queued is not added again; a full rebuild request is merged into its
        // entry, so a later partial request never downgrades it.
        foreach (Pending p in s_queue)
        {
            if (p.Map == __instance)
            {
                p.Full |= full;
                return false;
            }
        }
        s_queue.Add(new Pending
        {
            Map = __instance, Zone = zone, Since = UnityEngine.Time.frameCount, Full = full
        });
        // Adding the zone to s_queuedZones makes IsZoneReadyForType report it not ready until the
        // tile is built.
        s_queuedZones.Add(zone);
        s_deferred++;
        if (s_queue.Count > s_maxQueue)
        {
            s_maxQueue = s_queue.Count;
        }
        return false;
    }

    /// <summary>
    /// True when the zone lies in the 3x3 block centred on the position's zone; zone (5,7) is
    /// around a player in zone (4,8), but not around one in (7,7).
    /// </summary>
    private static bool IsAround(Vector2s zone, UnityEngine.Vector3 position)
    {
        Vector2s mine = ZoneSystem.GetZone(position);
        return UnityEngine.Mathf.Abs(zone.x - mine.x) <= 1 && UnityEngine.Mathf.Abs(zone.y - mine.y) <= 1;
    }

    /// <summary>
    /// Builds nothing itself: the original Regenerate runs after the prefix returns true, so this
    /// only drops a stale queued entry for the map.
    /// </summary>
    private static void BuildNow(Heightmap map)
    {
        if (s_queue.Count > 0)
        {
            Unqueue(map);
        }
    }

    private static void Unqueue(Heightmap map)
    {
        // Walks backwards so that RemoveAt cannot shift an unvisited entry past the index.
        for (int i = s_queue.Count - 1; i >= 0; i--)
        {
            if (s_queue[i].Map == map)
            {
                Vector2s zone = s_queue[i].Zone;
                s_queue.RemoveAt(i);
                // The zone stays held while another of its tiles is still queued.
                if (!s_queue.Exists(p => p.Zone == zone))
                {
                    s_queuedZones.Remove(zone);
                }
            }
        }
    }

    private sealed class Pending
    {
        internal Heightmap Map = null!;
        internal Vector2s Zone;
        /// <summary>
        /// The frame number at queueing, used for the MaxWaitFrames age check.
        /// </summary>
        internal int Since;
        /// <summary>
        /// Whether a full rebuild was asked for; it is re-applied to m_regenRequest before the
        /// delayed Regenerate call.
        /// </summary>
        internal bool Full;
    }

    private static readonly List<Pending> s_queue = new List<Pending>();
    private static readonly HashSet<Vector2s> s_queuedZones = new HashSet<Vector2s>();
    /// <summary>
    /// Up to MaxPerFrame tiles build per drain, and a tile queued MaxWaitFrames or more frames ago
    /// builds anyway; a tile queued at frame 100 is forced from frame 105.
    /// </summary>
    private const int MaxPerFrame = 3;
    private const int MaxWaitFrames = 5;

    // Runs after the zone system has processed its own queues for the frame. Drains
    // nearest the player first. A tile waiting longer than the cap builds past the budget.
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
    [HarmonyPostfix]
    private static void Drain()
    {
        if (s_queue.Count == 0)
        {
            Report();
            return;
        }
        // Without a local player, distances are measured from the world origin.
        UnityEngine.Vector3 me = Player.m_localPlayer != null
            ? Player.m_localPlayer.transform.position : UnityEngine.Vector3.zero;
        // Destroyed maps are removed before sorting, since the comparison reads their transforms.
        s_queue.RemoveAll(p => p.Map == null);
        s_queue.Sort((a, b) =>
        {
            UnityEngine.Vector3 da = a.Map.transform.position - me;
            UnityEngine.Vector3 db = b.Map.transform.position - me;
            return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
        });
        int built = 0;
        int frame = UnityEngine.Time.frameCount;
        s_draining = true;
        try
        {
            for (int i = 0; i < s_queue.Count;)
            {
                Pending p = s_queue[i];
                bool aged = frame - p.Since >= MaxWaitFrames;
                // Once the budget is used, young entries are kept and skipped; the loop still
                // visits the rest, because an entry further down may already have aged out.
                if (built >= MaxPerFrame && !aged)
                {
                    i++;
                    continue;
                }
                // The entry is removed before its map is checked, so disabled maps leave the queue
                // without being built.
                s_queue.RemoveAt(i);
                s_queuedZones.Remove(p.Zone);
                if (p.Map == null || !p.Map.isActiveAndEnabled)
                {
                    continue;
                }
                if (p.Full)
                {
                    p.Map.m_regenRequest = Heightmap.RegenRequest.RebuildAll;
                }
                p.Map.Regenerate();
                built++;
                // A tile counts as forced only when its build went past the budget; an aged tile
                // built within the first three does not count.
                if (aged && built > MaxPerFrame)
                {
                    s_forced++;
                }
            }
        }
        finally
        {
            s_draining = false;
        }
        // Rebuilt from what is still queued, since a zone was removed for each built entry even
        // when another of its tiles stayed in the queue.
        s_queuedZones.Clear();
        foreach (Pending p in s_queue)
        {
            s_queuedZones.Add(p.Zone);
        }
        Report();
    }

    /// <summary>
    /// Debug check that each water volume's stored depth for each corner matches its heightmap's
    /// ocean depth divided by 10 and clamped to 0..1; a depth of 4.2 gives 0.42, and a gap over
    /// 0.01 counts as a difference. Only the first differing corner of each tile is counted,
    /// details are kept for at most six tiles, and each detail notes whether the spot has a terrain
    /// edit.
    /// </summary>
    private static void CheckWaterDepths()
    {
        int each = 0, differ = 0;
        string? first = null;
        string where = "";
        foreach (WaterVolume w in WaterVolume.Instances)
        {
            if (w == null || w.m_heightmap == null || w.m_heightmap.m_heights.Count == 0)
            {
                continue;
            }
            float[] d = w.m_heightmap.GetOceanDepth();
            each++;
            for (int i = 0; i < 4; i++)
            {
                if (UnityEngine.Mathf.Abs(w.m_normalizedDepth[i] - UnityEngine.Mathf.Clamp01(d[i] / 10f)) > 0.01f)
                {
                    differ++;
                    if (first == null)
                    {
                        first = w.transform.position.ToString("F0");
                    }
                    if (differ > 6)
                    {
                        break;
                    }
                    where += string.Format(" {0:F0},{1:F0} corner {2} stored {3:F3} terrain {4:F3} edited {5};",
                        w.transform.position.x, w.transform.position.z, i,
                        w.m_normalizedDepth[i],
                        UnityEngine.Mathf.Clamp01(d[i] / 10f),
                        TerrainComp.FindTerrainCompiler(w.transform.position) != null);
                    break;
                }
            }
        }
        if (each > 0)
        {
            LoggerOptions.LogDebug($"[TerrainSpread] water depth check: {each} water tile(s), " +
                $"{differ} differ from their terrain tile" +
                (first != null ? $" (first at {first}; a terrain edit after load also does this, in vanilla too):{where}" : ""));
        }
    }

    private static float s_nextLog;

    /// <summary>
    /// Runs on every drain but acts at most once per 30 seconds of unscaled time. The first call
    /// only starts the timer and clears the counters, because s_nextLog is still 0, so the first
    /// log covers a full 30 seconds.
    /// </summary>
    private static void Report()
    {
        float now = UnityEngine.Time.unscaledTime;
        if (now < s_nextLog)
        {
            return;
        }
        if (s_nextLog > 0f && LoggerOptions.DebugEnabled)
        {
            CheckWaterDepths();
        }
        if (s_nextLog > 0f && s_callers.Count > 0 && LoggerOptions.DebugEnabled)
        {
            LoggerOptions.LogDebug($"[TerrainSpread] Regenerate callers (last 30 s): {Top(s_callers)}; " +
                $"in bursts ({s_bursts} frame(s) with {BurstCalls}+ calls, max {s_maxPerFrame}/frame): {Top(s_burstCallers)}");
        }
        s_callers.Clear();
        s_burstCallers.Clear();
        s_bursts = 0;
        s_maxPerFrame = 0;
        if (s_nextLog > 0f && s_deferred > 0)
        {
            LoggerOptions.LogDebug($"[TerrainSpread] last 30 s: {s_deferred} terrain tile rebuild(s) spread over " +
                $"frames (max {MaxPerFrame}/frame, never around you), " +
                $"{s_forced} built past the budget at the {MaxWaitFrames}-frame cap, longest queue {s_maxQueue}");
        }
        if (s_nextLog > 0f && s_nowNew + s_nowNear + s_nowTarget + s_nowForce > 0)
        {
            LoggerOptions.LogDebug($"[TerrainSpread] last 30 s, built at once instead of spread: " +
                $"{s_nowNew} never built (water and other readers need real data), " +
                $"{s_nowNear} around the player, {s_nowTarget} around the teleport target, " +
                $"{s_nowForce} for ForceGenerateAll; {s_deferred} built tile(s) spread");
        }
        s_nextLog = now + 30f;
        s_deferred = s_maxQueue = s_forced = 0;
        s_nowNew = s_nowNear = s_nowTarget = s_nowForce = 0;
    }

    /// <summary>
    /// Drops the queue and resets the flags; the statistics counters are left for Report.
    /// </summary>
    internal static void Clear()
    {
        s_queue.Clear();
        s_queuedZones.Clear();
        s_draining = false;
        s_forcingAll = false;
        s_inEnable = false;
    }
}
