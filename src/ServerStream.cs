using System;
using System.Collections.Generic;
using System.Diagnostics;
using BelriRio.AutoTune;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // ============================================================
    //  SERVER EVENT-DRIVEN CREATE QUEUE (the headless server's create path)
    //
    //  Instead of walking every nearby object on each pass, the server keeps
    //  one queue of uncreated objects around its sources (ready peers, test
    //  areas and keep-alive points). The queue is reseeded whenever a source
    //  sector changes, topped up by sector-add events and a background sweep
    //  over the last collect, and drained by priority bucket and ring under
    //  the configured instantiation budget. Objects in zones that are not
    //  loaded yet, and static pieces outside every simulated area, are parked
    //  until their zone or area appears.
    //
    //  Removal runs sliced, one budgeted share of the live instances per pass;
    //  when another mod patches ZNetScene.RemoveObjects the whole vanilla call
    //  runs every 2 s instead.
    // ============================================================
    [HarmonyPatch]
    internal static class ServerStream
    {
        // ---------- the plan: rings per prefab type ----------
        private const int Types = 4;                 // CreationPriority buckets
        private const int Rings = 32;                // near rings around the sources
        /// <summary>
        /// Must stay Rings + Types - 1 (32 + 4 - 1 = 35) so that type 0, three waves behind type 3,
        /// still reaches ring 31 in the last wave (34 - 3 = 31).
        /// </summary>
        private const int Waves = 35;                // rings plus the per-type offset
        private const int SweepPerPass = 4000;       // background scan cap per pass
        private const int ServerCap = 100;           // never more than this per pass
        private const float ReportSeconds = 60f;
        private static readonly List<ZDO>[,] s_buckets = new List<ZDO>[Types, Rings];  // [priority, ring]
        private static readonly List<ZDO> s_distant = new List<ZDO>();            // distant objects: behind everything
        private static readonly Dictionary<ZDOID, ZDO> s_queued = new Dictionary<ZDOID, ZDO>(); // membership: a dictionary lookup, never a list scan
        private static readonly Dictionary<ZDOID, Vector3> s_simQueued = new Dictionary<ZDOID, Vector3>(); // queued simulated objects: uid -> position, counted in the area grid
        private static readonly Dictionary<Vector2s, List<ZDO>> s_waitLoad = new Dictionary<Vector2s, List<ZDO>>(); // not loaded yet: parked, released when the zone loads
        private static readonly Dictionary<long, List<ZDO>> s_waitSim = new Dictionary<long, List<ZDO>>(); // waiting for a simulated area to cover them, released as areas appear
        private static readonly List<long> s_tmpCells = new List<long>();
        private static readonly Dictionary<Vector2s, int> s_ringOf = new Dictionary<Vector2s, int>();   // sector -> ring of the near area
        private static readonly HashSet<Vector2s> s_distantSet = new HashSet<Vector2s>();         // the distant sectors around the near area
        private static readonly List<Vector2s> s_sources = new List<Vector2s>(8);    // one sector per ready peer, test area and keep-alive point
        private static readonly List<Vector2s> s_lastSources = new List<Vector2s>(8);
        private static readonly List<Vector2s> s_tmpZones = new List<Vector2s>();
        private static readonly List<ZDO> s_snapshot = new List<ZDO>();   // copy of the last collect, walked by the sweep
        private static readonly List<ZDO> s_keep = new List<ZDO>();       // scratch: keep list for the whole vanilla removal
        /// <summary>
        /// Never filled: the keep list already holds the distant objects worth keeping.
        /// </summary>
        private static readonly List<ZDO> s_noDistant = new List<ZDO>();  // scratch: always empty
        private static readonly bool[] s_ready = new bool[Types];
        private static int s_sweep;                  // sweep cursor into s_snapshot
        private const float RemovePeriodSeconds = 2f;        // cadence of the whole vanilla removal when another mod patches RemoveObjects
        private const float SimAreaPeriodSeconds = 0.5f;     // simulated coverage grid rebuild
        private static float s_nextRemove;
        private static float s_nextSimArea;
        private static bool s_removeDirty = true;
        private static bool s_simAreaDirty = true;
        private static int p_removePasses;         // whole vanilla passes
        private static int p_simAreaBuilds;

        private static bool s_seeded;
        private static bool s_broken;
        private static bool s_active;              // set once the pass runs: the sector hooks do nothing before
        private static bool s_saidOn;
        private static SimulationDistance s_sd;

        // ---------- measurements ----------
        private static int p_passes, p_reseeds, p_created, p_events, p_sweepFound, p_released, p_parkedSim, p_parkedLoad, p_stale;
        private static double p_seedMs, p_createMs, p_createMax, p_keepMs, p_removeMs, p_totalMs, p_totalMax;
        private static float p_next;

        private static float p_nextCheck;
        private static string p_check = "self-check off";
        /// <summary>
        /// Off means no piece is ever outside, and ReleaseParkedInArea lets everything parked go.
        /// </summary>
        private static bool s_rule;  // the simulated-area cells were built this refresh: the area filter is active

        // ==========================================================
        //  SLICED, BUDGETED SERVER REMOVAL
        //
        //  Each pass walks a snapshot of the live instances for at most
        //  RemoveBudgetMs. An instance kept by no registered keep and by no
        //  near or distant sector is removed the way vanilla RemoveObjects
        //  does it: its view is reset, the GameObject destroyed, a
        //  non-persistent object this server owns destroyed, and the entry
        //  leaves the instances table. A foreign patch on RemoveObjects makes
        //  the sliced pass stand down: the whole vanilla call then runs every
        //  2 s. Other mods can register keep predicates instead
        //  (AddRemovalKeep); a predicate that throws is dropped.
        // ==========================================================
        private const float RemoveBudgetMs = 1.5f;   // time budget for one sliced pass's instance sweep
        private static readonly List<ZDO> s_cycle = new List<ZDO>();  // cursorable instance snapshot
        private static int s_cycleAt;
        private static int p_cycles;
        private static int p_removedSliced;
        private static int p_orphans;                // instance entries whose view was already destroyed
        private static double p_sliceMax;
        /// <summary>
        /// 1 also covers a failed check and a keep that threw.
        /// </summary>
        private static int s_foreign = -1;           // -1 unknown, 0 our prefix only, 1 a foreign patch owns the method
        private static readonly List<RemovalKeep> s_keeps = new List<RemovalKeep>();  // registrations, in registration order
        private static int p_ckRefreshes;
        private static double p_ckMs, p_ckMax;

        static ServerStream()
        {
            for (int t = 0; t < Types; t++)
            {
                for (int r = 0; r < Rings; r++)
                {
                    s_buckets[t, r] = new List<ZDO>();
                }
            }
        }

        // Registered keep: owner is the registering mod's Harmony id (deduplication
        // key), refresh runs once per full sliced cycle and returns how many
        // instances it considers kept (only the report reads it), isKept is
        // asked for each instance before the sector test.
        private sealed class RemovalKeep
        {
            internal string Owner;
            internal Func<int> Refresh;
            internal Func<ZDO, bool> IsKept;
            internal int Count;
        }

        /// <summary>
        /// A missing setting counts as off, and so does a budget of zero or less.
        /// </summary>
        internal static bool Enabled =>
            !s_broken && BelriRio.ConfigServerEventQueue != null
            && BelriRio.ConfigServerEventQueue.Value
            && (BelriRio.ConfigServerInstantiationBudgetMs != null
                ? BelriRio.ConfigServerInstantiationBudgetMs.Value : 0) > 0
            && !CommunityPatchCompat.SchedulesObjectCreation;

        internal static bool Pass(ZNetScene scene)
        {
            // False here means this pass did not run, and s_active is left as it was.
            if (!ServerCreateStep.ServerHelpersReady())
            {
                return false;
            }

            try
            {
                PassInner(scene);
                return true;
            }
            catch (Exception ex)
            {
                // Once broken, Enabled stays false for the rest of the session, and clearing drops
                // every queued and parked object.
                s_broken = true;
                s_active = false;
                ClearAll();
                LoggerOptions.LogWarning(
                    "[SSS] the server create queue threw and is off for this session; the full server pass takes over. " + ex);
                return false;
            }
        }

        // The session ends: the queue, its parked objects, its area and the removal cycle go, so
        // the next session seeds afresh; a queue that broke gets the next session. Keeps stay.
        internal static void OnShutdown()
        {
            ClearAll();
            s_lastSources.Clear();
            s_snapshot.Clear();
            s_cycle.Clear();
            s_cycleAt = 0;
            s_seeded = false;
            s_active = false;
            s_broken = false;
            s_foreign = -1;
            s_removeDirty = true;
            s_simAreaDirty = true;
        }

        private static void PassInner(ZNetScene scene)
        {
            s_active = true;
            if (!s_saidOn)
            {
                s_saidOn = true;
                LoggerOptions.LogInfo(
                    "[SSS] server create queue on: the server pass no longer walks every nearby object; creates come from one queue, removal checks only live instances (Server Event-Driven Create Queue)");
            }

            long passStart = Stopwatch.GetTimestamp();
            float now = Time.unscaledTime;
            s_sd = SimDistance.Widened(ServerAuthorityPatches.ExtendedZoneRadius());

            // --- the sources: ready peers, test areas and keep-alive points ---
            s_sources.Clear();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (peer.IsReady())
                {
                    s_sources.Add(ObberioRing.Sector(ServerAuthorityPatches.GetPredictedRefPos(peer)));
                }
            }

            foreach (Vector3 point in SssTestAreas.Points)
            {
                s_sources.Add(ObberioRing.Sector(point));
            }

            foreach (Vector3 point in CompanionKeepAlive.Points)
            {
                s_sources.Add(ObberioRing.Sector(point));
            }

            // The comparison is ordered: the same sectors listed in another order also count as a
            // change and reseed.
            if (!s_seeded || !SameSources())
            {
                Reseed(scene, now);
            }
            else
            {
                Sweep(scene);
            }

            ReleaseLoadedZones(now);
            // Reseed sets s_simAreaDirty, so in a reseed pass the grid is built once more after
            // the parked zones are released.
            if (s_simAreaDirty || now >= s_nextSimArea)
            {
                s_simAreaDirty = false;
                s_nextSimArea = now + SimAreaPeriodSeconds;
                p_simAreaBuilds++;
                UpdateSimZones(scene);
            }

            // --- creation: types with higher priority reach each ring first ---
            long createStart = Stopwatch.GetTimestamp();
            // The configured milliseconds in Stopwatch ticks: 4 ms with a 10,000,000 Hz Stopwatch
            // is 40,000 ticks.
            long budgetTicks = BelriRio.ConfigServerInstantiationBudgetMs.Value * Stopwatch.Frequency / 1000L;
            Stopwatch sw = Stopwatch.StartNew();
            int created = 0;
            bool full = false;
            // A full drain stops every later wave; the distant drain below then stops at once on
            // the same cap or budget, unless nothing was created yet.
            for (int wave = 0; wave < Waves && !full; wave++)
            {
                for (int type = Types - 1; type >= 0; type--)
                {
                    // The offset staggers the types by one ring each, so a higher type reaches a
                    // ring up to three waves before type 0 does. At wave 5, type 3 drains ring 5,
                    // type 2 ring 4, type 1 ring 3 and type 0 ring 2; at wave 0 only type 3 has a
                    // ring.
                    int ring = wave - (Types - 1 - type);
                    if (ring >= 0 && ring < Rings && DrainNear(scene, s_buckets[type, ring], sw, budgetTicks, ref created))
                    {
                        full = true;
                        break;
                    }
                }
            }

            DrainDistant(scene, sw, budgetTicks, ref created);
            double createMs = (Stopwatch.GetTimestamp() - createStart) * 1000.0 / Stopwatch.Frequency;
            p_created += created;
            p_createMs += createMs;
            if (createMs > p_createMax)
            {
                p_createMax = createMs;
            }

            // --- removal ---
            long keepStart = Stopwatch.GetTimestamp();
            long removeStart = keepStart;
            if (ForeignRemovePatch())
            {
                if (s_removeDirty || now >= s_nextRemove)
                {
                    s_removeDirty = false;
                    s_nextRemove = now + RemovePeriodSeconds;
                    p_removePasses++;
                    BuildKeepList(scene);
                    removeStart = Stopwatch.GetTimestamp();
                    try
                    {
                        // Distant objects worth keeping are already in s_keep, so the second list
                        // is passed empty.
                        scene.RemoveObjects(s_keep, s_noDistant);
                    }
                    catch (NullReferenceException) when (ServerAuthorityPatches.OrphanPruneEnabled())
                    {
                        ServerAuthorityPatches.PruneOrphanInstances(scene);
                        BuildKeepList(scene);
                        scene.RemoveObjects(s_keep, s_noDistant);
                    }
                }
            }
            else
            {
                SlicedRemove(scene);
                removeStart = Stopwatch.GetTimestamp();
            }

            long passEnd = Stopwatch.GetTimestamp();
            // In sliced mode removeStart is taken after SlicedRemove, so the report shows the
            // sliced removal under keep-list and remove stays near zero.
            p_keepMs += (removeStart - keepStart) * 1000.0 / Stopwatch.Frequency;
            p_removeMs += (passEnd - removeStart) * 1000.0 / Stopwatch.Frequency;
            double totalMs = (passEnd - passStart) * 1000.0 / Stopwatch.Frequency;
            p_totalMs += totalMs;
            if (totalMs > p_totalMax)
            {
                p_totalMax = totalMs;
            }

            p_passes++;
            if (BelriRio.ConfigEventQueueSelfCheck != null && BelriRio.ConfigEventQueueSelfCheck.Value
                && now >= p_nextCheck)
            {
                p_nextCheck = now + 10f;
                SelfCheck(scene);
            }

            Report(scene, now);
        }

        // Whether a mod other than this one (or an owner of a registered keep)
        // patches RemoveObjects; decided once, again after each keep change.
        private static bool ForeignRemovePatch()
        {
            // Cached: Harmony's patch info is read only when the flag is -1, at the first pass and
            // after each keep change.
            if (s_foreign >= 0)
            {
                return s_foreign == 1;
            }

            s_foreign = 0;
            try
            {
                Patches info = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects)));
                List<string> foreign = new List<string>();
                // our own patches and the debugging tools do not count
                if (info != null)
                {
                    foreach (string owner in info.Owners)
                    {
                        // This mod's own ids and ids containing the listed name are ignored, and
                        // so are registered keep owners, whose objects the sliced pass protects.
                        if (!owner.StartsWith("renmeRel.BelriRio", StringComparison.Ordinal)
                            && !owner.Contains("TorvaTra") && !KeepsOwner(owner))
                        {
                            foreign.Add(owner);
                        }
                    }
                }

                if (foreign.Count > 0)
                {
                    s_foreign = 1;
                }

                string keeps = s_keeps.Count == 0
                    ? "no keep registered"
                    : "keeps honoured from " + string.Join(", ", s_keeps.ConvertAll(k => k.Owner));
                LoggerOptions.LogInfo(s_foreign == 1
                    ? "[SSS] server removal: ZNetScene.RemoveObjects is patched by " + string.Join(", ", foreign)
                      + ", so the whole vanilla call runs every " + RemovePeriodSeconds + " s (their patch keeps running; a mod can register ObberioApi.RegisterServerRemovalKeep instead)"
                    : "[SSS] server removal: sliced, at most " + RemoveBudgetMs.ToString("0.0")
                      + " ms a pass (" + keeps + "; no other mod patches ZNetScene.RemoveObjects)");
            }
            catch (Exception ex)
            {
                // Failing to read the patches counts as foreign, so the untouched vanilla call
                // runs instead of the sliced one.
                s_foreign = 1;  // when there is no way to check, there is no intervention
                LoggerOptions.LogInfo("[SSS] server removal: could not read RemoveObjects' patches (" + ex.Message
                                      + "); the whole vanilla call runs every " + RemovePeriodSeconds
                                      + " s");
            }

            return s_foreign == 1;
        }

        // Registers a keep predicate for the sliced removal, one per owner.
        internal static bool AddRemovalKeep(string owner, Func<int> refresh, Func<ZDO, bool> isKept)
        {
            if (string.IsNullOrEmpty(owner) || refresh == null || isKept == null)
            {
                LoggerOptions.LogWarning(
                    "[SSS] RegisterServerRemovalKeep refused: owner, refresh and isKept are all required");
                return false;
            }

            // One registration per owner: a second call replaces the first and moves it to the end
            // of the order.
            s_keeps.RemoveAll(k => k.Owner == owner);
            s_keeps.Add(new RemovalKeep { Owner = owner, Refresh = refresh, IsKept = isKept });
            // -1 makes the next pass check again; the new owner's own patch on RemoveObjects then
            // stops counting as foreign.
            s_foreign = -1;   // the foreign patches are checked again
            LoggerOptions.LogInfo(
                "[SSS] server removal keep registered by " + owner
                + ": its kept objects stay loaded through the sliced removal (" + s_keeps.Count + " keep(s))");
            return true;
        }

        internal static bool RemoveRemovalKeep(string owner)
        {
            if (s_keeps.RemoveAll(k => k.Owner == owner) == 0)
            {
                return false;
            }

            s_foreign = -1;
            LoggerOptions.LogInfo(
                "[SSS] server removal keep removed by " + owner + " (" + s_keeps.Count + " keep(s) left)");
            return true;
        }

        private static string KeepSummary()
        {
            List<string> parts = new List<string>(s_keeps.Count);
            foreach (RemovalKeep keep in s_keeps)
            {
                parts.Add(keep.Owner + " " + keep.Count + " kept");
            }

            return string.Join(", ", parts);
        }

        private static bool KeepsOwner(string harmonyId)
        {
            foreach (RemovalKeep keep in s_keeps)
            {
                if (keep.Owner == harmonyId)
                {
                    return true;
                }
            }

            return false;
        }

        // One pass's share of the removal: a new cycle starts from a snapshot of
        // the live instances, then instances are checked until the budget is spent.
        private static void SlicedRemove(ZNetScene scene)
        {
            // Set by Reseed: the current snapshot was taken against old sectors, so the cycle
            // restarts with a fresh one.
            if (s_removeDirty)
            {
                s_removeDirty = false;
                s_cycle.Clear();               // membership changed (or first pass): this cycle's snapshot is stale
                s_cycleAt = 0;
            }

            if (s_cycleAt >= s_cycle.Count)
            {
                s_cycle.Clear();
                // The keys are copied because removal changes m_instances during the cycle;
                // entries gone since the copy fail the lookup below and are skipped.
                s_cycle.AddRange(scene.m_instances.Keys);
                s_cycleAt = 0;
                p_cycles++;
                ServerStaticPieces.ResetReleases();

                // Registered keeps refresh once per cycle; the refreshed
                // predicate then answers the whole cycle that follows.
                if (s_keeps.Count > 0)
                {
                    long t0 = Stopwatch.GetTimestamp();
                    // Backwards, because a keep that throws is removed inside the loop.
                    for (int i = s_keeps.Count - 1; i >= 0; i--)
                    {
                        RemovalKeep keep = s_keeps[i];
                        try
                        {
                            keep.Count = keep.Refresh();
                        }
                        catch (Exception ex)
                        {
                            s_keeps.RemoveAt(i);  // a broken keep is dropped
                            s_foreign = 1;        // and the whole vanilla removal takes over
                            LoggerOptions.LogWarning("[SSS] server removal keep of " + keep.Owner
                                                     + " threw in refresh (" + ex.Message + "); dropped, and the whole vanilla RemoveObjects runs again");
                        }
                    }

                    double refreshMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                    p_ckRefreshes++;
                    p_ckMs += refreshMs;
                    if (refreshMs > p_ckMax)
                    {
                        p_ckMax = refreshMs;
                    }
                }
            }

            long start = Stopwatch.GetTimestamp();
            // With RemoveBudgetMs 1.5 and a 10,000,000 Hz Stopwatch this is 15,000 ticks. Time is
            // checked before each instance, so one slow destroy can overrun the slice.
            long budget = (long)(RemoveBudgetMs * Stopwatch.Frequency / 1000.0);
            Dictionary<ZDO, ZNetView> instances = scene.m_instances;
            while (s_cycleAt < s_cycle.Count && Stopwatch.GetTimestamp() - start < budget)
            {
                ZDO zdo = s_cycle[s_cycleAt++];
                if (zdo == null || !instances.TryGetValue(zdo, out ZNetView znv))
                {
                    continue;
                }

                // an entry whose view was already destroyed elsewhere: dropped
                // only when the orphan prune is on
                if (znv == null)
                {
                    if (ServerAuthorityPatches.OrphanPruneEnabled())
                    {
                        instances.Remove(zdo);
                        p_orphans++;
                    }

                    continue;
                }

                if (Keeps(zdo, scene))
                {
                    continue;
                }

                // The same order as vanilla: the view lets go of its ZDO before the GameObject is
                // destroyed, and only a non-persistent ZDO owned here is destroyed with it.
                znv.ResetZDO();
                UnityEngine.Object.Destroy(znv.gameObject);
                if (!zdo.Persistent && zdo.IsOwner())
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
                instances.Remove(zdo);
                p_removedSliced++;
            }

            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (ms > p_sliceMax)
            {
                p_sliceMax = ms;
            }
        }

        // The keep predicate for one instance: registered keeps first, then the
        // near and distant sectors. A keep that throws is dropped and the
        // instance is kept.
        private static bool Keeps(ZDO zdo, ZNetScene scene)
        {
            for (int i = 0; i < s_keeps.Count; i++)
            {
                try
                {
                    if (s_keeps[i].IsKept(zdo))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LoggerOptions.LogWarning("[SSS] server removal keep of " + s_keeps[i].Owner
                                             + " threw in isKept (" + ex.Message + "); dropped, the whole vanilla RemoveObjects runs again");
                    // After RemoveAt the method returns at once, so the index shift cannot skip a
                    // keep; the next cycle's refresh and later instances see the shorter list.
                    s_keeps.RemoveAt(i);
                    // This holds only until the next AddRemovalKeep or RemoveRemovalKeep, which
                    // resets the flag and checks again.
                    s_foreign = 1;
                    return true;   // the conservative side: what cannot be judged is kept, never deleted
                }
            }

            Vector2s sec = zdo.GetSector();
            // Near sectors keep every instance, distant or not; distant sectors keep only objects
            // flagged Distant.
            if (s_ringOf.ContainsKey(sec))
            {
                // a static piece outside every simulated area may be released
                if (OutsideSim(zdo, scene) && ServerStaticPieces.Release())
                {
                    p_released++;
                    return false;
                }
                return true;
            }

            return zdo.Distant && s_distantSet.Contains(sec);
        }

        private static bool SameSources()
        {
            if (s_sources.Count != s_lastSources.Count)
            {
                return false;
            }

            for (int i = 0; i < s_sources.Count; i++)
            {
                if (s_sources[i].x != s_lastSources[i].x || s_sources[i].y != s_lastSources[i].y)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Reseed(ZNetScene scene, float now)
        {
            long t0 = Stopwatch.GetTimestamp();
            // Everything goes, parked lists included; the collect below queues the area's objects
            // again.
            ClearAll();
            s_lastSources.Clear();
            s_lastSources.AddRange(s_sources);

            // --- the area: near rings and distant sectors around every source ---
            BuildSectorSets();

            // --- the contents: one collect over all peers' active areas ---
            ServerAuthorityPatches.CollectZdosFromAllPeerActiveAreas(s_sd);
            s_snapshot.Clear();
            // A copy, not a reference: SelfCheck calls the same collect and overwrites the shared
            // scratch, while the sweep keeps walking this list across many passes.
            s_snapshot.AddRange(ServerAuthorityPatches._cdoNearScratch);
            // Must run before the near objects are added, because Place asks OutsideSim, which
            // reads s_rule and the area grid built here.
            UpdateSimZones(scene);   // simulated areas first, so the near objects can be filtered against them
            foreach (ZDO zdo in s_snapshot)
            {
                TryAddNear(zdo, scene);
            }

            foreach (ZDO zdo in ServerAuthorityPatches._cdoDistantScratch)
            {
                TryAddDistant(zdo, scene);
            }

            s_seeded = true;
            p_reseeds++;
            // After a reseed the sliced cycle restarts, or in foreign mode the whole vanilla
            // removal runs in this very pass.
            s_removeDirty = true;
            s_simAreaDirty = true;
            p_seedMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        }

        private static void BuildSectorSets()
        {
            ZoneSystem zones = ZoneSystem.instance;
            int near = s_sd.NearSimulationDistance;
            int total = s_sd.TotalSimulationDistance;
            foreach (Vector2s p in s_sources)
            {
                // The source sector itself is ring 0; ring i is the square border at distance i.
                // For i = 1 the x loop gives the 6 sectors above and below and the y loop the 2 at
                // the sides, 8 in all.
                AddNear(p, 0);
                for (int i = 1; i <= near; i++)
                {
                    for (int x = p.x - i; x <= p.x + i; x++)
                    {
                        TestNear(zones, p, new Vector2s(x, p.y - i), near, i);
                        TestNear(zones, p, new Vector2s(x, p.y + i), near, i);
                    }

                    // The y range leaves out the corners, which the x loop already covered.
                    for (int y = p.y - i + 1; y <= p.y + i - 1; y++)
                    {
                        TestNear(zones, p, new Vector2s(p.x - i, y), near, i);
                        TestNear(zones, p, new Vector2s(p.x + i, y), near, i);
                    }
                }
            }

            // A second loop, run only after every source's near rings exist, so a sector near to
            // any source is never also put in the distant set.
            foreach (Vector2s p in s_sources)
            {
                // Classic mode starts past the near square, which is wholly near; otherwise it
                // starts at 1, because the radius test can leave sectors inside the square that
                // are not near.
                for (int i = 1 + (s_sd.IsClassic ? near : 0); i <= total; i++)
                {
                    for (int x = p.x - i; x <= p.x + i; x++)
                    {
                        Vector2s a = new Vector2s(x, p.y - i);
                        Vector2s b = new Vector2s(x, p.y + i);
                        // distant sectors inside the total range that are not already near
                        bool owned = s_sd.IsClassic || zones.ZonesWithinRadius(p, a, total, true);
                        if (owned && !s_ringOf.ContainsKey(a))
                        {
                            s_distantSet.Add(a);
                        }

                        if (owned && !s_ringOf.ContainsKey(b))
                        {
                            s_distantSet.Add(b);
                        }
                    }

                    for (int y = p.y - i + 1; y <= p.y + i - 1; y++)
                    {
                        Vector2s a = new Vector2s(p.x - i, y);
                        Vector2s b = new Vector2s(p.x + i, y);
                        bool owned = s_sd.IsClassic || zones.ZonesWithinRadius(p, a, total, true);
                        if (owned && !s_ringOf.ContainsKey(a))
                        {
                            s_distantSet.Add(a);
                        }

                        if (owned && !s_ringOf.ContainsKey(b))
                        {
                            s_distantSet.Add(b);
                        }
                    }
                }
            }
        }

        // one near candidate sector: classic takes the whole square, otherwise
        // the radius test decides
        private static void TestNear(ZoneSystem zones, Vector2s c, Vector2s s, int near, int ring)
        {
            if (s_sd.IsClassic || zones.ZonesWithinRadius(c, s, near, false))
            {
                AddNear(s, ring);
            }
        }

        private static void AddNear(Vector2s s, int ring)
        {
            // A sector reached from several sources keeps its smallest ring.
            if (!s_ringOf.TryGetValue(s, out int had) || ring < had)
            {
                s_ringOf[s] = ring;
            }
        }

        // ---------- the object creation queue ----------
        private static bool NearFilter(ZDO zdo, ZNetScene scene)
        {
            // Only objects not yet created, valid, with an id and a nonzero prefab this scene
            // knows can be created.
            if (zdo == null || zdo.Created || !zdo.IsValid() || zdo.m_uid.IsNone())
            {
                return false;
            }

            int prefab = zdo.m_prefab;
            return prefab != 0 && scene.HasPrefab(prefab);
        }

        // enqueue near: the ring comes from the sector index
        private static bool TryAddNear(ZDO zdo, ZNetScene scene)
        {
            // Duplicate uids are refused here, whether the object waits in a bucket or is parked.
            if (!NearFilter(zdo, scene) || s_queued.ContainsKey(zdo.m_uid))
            {
                return false;
            }

            Vector2s sec = zdo.GetSector();
            if (!s_ringOf.TryGetValue(sec, out int ring))
            {
                return false;
            }

            // Membership is recorded before Place, so an object stays queued while parked in
            // s_waitLoad or s_waitSim, and neither the sweep nor a sector event can add it a
            // second time.
            s_queued[zdo.m_uid] = zdo;
            if (ServerSimulatedPrefabs.IsSimulatedPrefab(zdo.m_prefab))
            {
                Vector3 pos = zdo.GetPosition();
                s_simQueued[zdo.m_uid] = pos;
                // Released before Place, so a simulated object arriving in the queue can free
                // pieces parked near it in the same call.
                ReleaseSimAt(pos, scene);
            }
            Place(zdo, sec, ring, scene);
            return true;
        }

        private static void Place(ZDO zdo, Vector2s sec, int ring, ZNetScene scene)
        {
            // The zone test comes first: a piece in an unloaded zone waits for the zone even if it
            // also lies outside every simulated area.
            if (!ZoneSystem.instance.m_zones.ContainsKey(sec))
            {
                Park(s_waitLoad, sec, zdo);
                p_parkedLoad++;
                return;
            }
            if (OutsideSim(zdo, scene))
            {
                ParkSim(zdo);
                return;
            }
            // type and ring clamped to the bucket range
            int type = Mathf.Clamp((int)zdo.Type, 0, Types - 1);
            // Rings past the last bucket share it: with a near distance of 40, rings 31 to 40 all
            // drain from bucket 31.
            s_buckets[type, Math.Min(Rings - 1, ring)].Add(zdo);
        }

        // enqueue distant: behind everything
        private static bool TryAddDistant(ZDO zdo, ZNetScene scene)
        {
            if (!NearFilter(zdo, scene) || !zdo.Distant || s_queued.ContainsKey(zdo.m_uid))
            {
                return false;
            }

            // Only distant sectors: a distant object in a near sector enters through TryAddNear
            // with a ring.
            if (!s_distantSet.Contains(zdo.GetSector()))
            {
                return false;
            }

            s_queued[zdo.m_uid] = zdo;
            s_distant.Add(zdo);
            return true;
        }

        private static void Park(Dictionary<Vector2s, List<ZDO>> map, Vector2s sec, ZDO zdo)
        {
            if (!map.TryGetValue(sec, out List<ZDO> list))
            {
                map[sec] = list = new List<ZDO>();
            }

            list.Add(zdo);
        }

        private static bool OutsideSim(ZDO zdo, ZNetScene scene)
        {
            // With the rule off nothing counts as outside, so nothing new is parked.
            return s_rule && ServerStaticPieces.IsStaticPiece(zdo.m_prefab, scene) &&
                   !ServerStaticPieces.InSimulatedArea(zdo.GetPosition());
        }

        private static void ParkSim(ZDO zdo)
        {
            long cell = ServerStaticPieces.CellOf(zdo.GetPosition());
            if (!s_waitSim.TryGetValue(cell, out List<ZDO> list))
            {
                s_waitSim[cell] = list = new List<ZDO>();
            }

            list.Add(zdo);
            p_parkedSim++;
            ServerStaticPieces.CountParked();
        }

        private static void Dequeue(ZDO zdo)
        {
            s_queued.Remove(zdo.m_uid);
            s_simQueued.Remove(zdo.m_uid);
        }

        private static void Sweep(ZNetScene scene)
        {
            int total = s_snapshot.Count;
            if (total == 0)
            {
                return;
            }

            // The cursor wraps, so the sweep keeps circling the same snapshot until the next
            // reseed. With 10,000 entries one round takes 3 passes: 4,000, 4,000 and 2,000.
            if (s_sweep >= total)
            {
                s_sweep = 0;
            }

            int end = Math.Min(total, s_sweep + SweepPerPass);
            for (int i = s_sweep; i < end; i++)
            {
                if (TryAddNear(s_snapshot[i], scene))
                {
                    p_sweepFound++;
                }
            }

            s_sweep = end;
        }

        private static void ReleaseLoadedZones(float now)
        {
            if (s_waitLoad.Count == 0)
            {
                return;
            }

            s_tmpZones.Clear();
            // The keys are copied because matching zones are removed from s_waitLoad inside the
            // loop.
            s_tmpZones.AddRange(s_waitLoad.Keys);
            ZNetScene scene = ZNetScene.instance;
            foreach (Vector2s sec in s_tmpZones)
            {
                if (!ZoneSystem.instance.m_zones.ContainsKey(sec))
                {
                    continue;
                }

                List<ZDO> list = s_waitLoad[sec];
                s_waitLoad.Remove(sec);
                // A sector no longer near falls to the last ring; DrainNear then finds it missing
                // from s_ringOf and drops the object.
                int ring = s_ringOf.TryGetValue(sec, out int found) ? found : Rings - 1;
                foreach (ZDO zdo in list)
                {
                    if (Still(zdo))
                    {
                        Place(zdo, sec, ring, scene);
                    }
                }
            }
        }

        // The area grid holds the positions of the simulated objects (live
        // instances and queued ones); a static piece outside all of those
        // cells waits in s_waitSim until one appears.
        private static void UpdateSimZones(ZNetScene scene)
        {
            long t0 = Stopwatch.GetTimestamp();
            s_rule = ServerStaticPieces.BeginCells(CompanionKeepAlive.Points, SssTestAreas.Points);
            int areas = 0;
            if (s_rule)
            {
                foreach (KeyValuePair<ZDO, ZNetView> kv in scene.m_instances)
                {
                    ZDO zdo = kv.Key;
                    if (zdo != null && ServerSimulatedPrefabs.IsSimulatedPrefab(zdo.m_prefab))
                    {
                        ServerStaticPieces.AddSimulated(zdo.GetPosition());
                        areas++;
                    }
                }

                // the queue's own simulated objects count too
                foreach (KeyValuePair<ZDOID, Vector3> kv in s_simQueued)
                {
                    ServerStaticPieces.AddSimulated(kv.Value);
                    areas++;
                }

                ServerStaticPieces.EndCells(areas, t0);
            }

            ReleaseParkedInArea(scene);   // cheap no-op while nothing is parked; runs even when the rule is off, so parked pieces drain
        }

        // pieces parked until an area covers them; with the rule off, everything
        // parked is released
        private static void ReleaseParkedInArea(ZNetScene scene)
        {
            if (s_waitSim.Count == 0)
            {
                return;
            }

            // Cells are gathered first because s_waitSim is changed while they are released, and
            // Place can park pieces into it again.
            s_tmpCells.Clear();
            foreach (long cell in s_waitSim.Keys)
            {
                // With the rule off every cell matches, so everything parked is released.
                if (!s_rule || ServerStaticPieces.InSimulatedCell(cell))
                {
                    s_tmpCells.Add(cell);
                }
            }

            foreach (long cell in s_tmpCells)
            {
                List<ZDO> list = s_waitSim[cell];
                s_waitSim.Remove(cell);
                foreach (ZDO zdo in list)
                {
                    if (!Still(zdo))
                    {
                        continue;
                    }

                    Vector2s sec = zdo.GetSector();
                    if (!s_ringOf.TryGetValue(sec, out int ring))
                    {
                        // Its sector has left the near area: it leaves the queue instead of being
                        // placed.
                        Dequeue(zdo);
                        continue;
                    }

                    Place(zdo, sec, ring, scene);
                }
            }
        }

        // a newly queued simulated object widens the grid at once and releases
        // the pieces it covers
        private static void ReleaseSimAt(Vector3 p, ZNetScene scene)
        {
            if (!s_rule)
            {
                return;
            }

            ServerStaticPieces.AddSimulated(p);
            ReleaseParkedInArea(scene);
        }

        private static bool Still(ZDO zdo)
        {
            // The uid must map to this very ZDO instance. Parked lists and buckets can hold
            // references that a reseed or a dequeue has since dropped; those are skipped and
            // counted as stale.
            if (zdo == null || !s_queued.TryGetValue(zdo.m_uid, out ZDO queued) || !ReferenceEquals(queued, zdo))
            {
                p_stale++;
                return false;
            }

            if (zdo.Created || !zdo.IsValid())
            {
                Dequeue(zdo);   // created or gone since: never touched again
                return false;
            }

            return true;
        }

        private static bool DrainNear(ZNetScene scene, List<ZDO> b, Stopwatch sw, long budgetTicks, ref int created)
        {
            while (b.Count > 0)
            {
                // The created > 0 clause lets the first object of a pass through whatever time has
                // already gone, so a pass always makes progress; after that the budget and the cap
                // of ServerCap both stop the drain.
                if (created >= ServerCap || created > 0 && sw.ElapsedTicks >= budgetTicks)
                {
                    return true;
                }
                // Taken from the end: a bucket drains last-in first-out, which is what makes the
                // re-add below put a refused object first in line again.
                ZDO zdo = b[b.Count - 1];
                b.RemoveAt(b.Count - 1);

                if (!Still(zdo))
                {
                    continue;
                }

                Vector2s sec = zdo.GetSector();
                if (!s_ringOf.TryGetValue(sec, out _))
                {
                    Dequeue(zdo);   // left the near area
                    continue;
                }

                if (!ZoneSystem.instance.m_zones.ContainsKey(sec))    // the zone is not loaded (any more): wait, do not create
                {
                    Park(s_waitLoad, sec, zdo);
                    continue;
                }
                // a static piece outside every simulated area waits in s_waitSim
                // until an area covers it
                if (OutsideSim(zdo, scene))
                {
                    ParkSim(zdo);
                    continue;
                }

                // static pieces inside a simulated area are counted for the report
                if (s_rule && ServerStaticPieces.IsStaticPiece(zdo.m_prefab, scene))
                {
                    ServerStaticPieces.CountInside();
                }

                // per-type readiness of the zone instead of a whole-zone gate
                if (!ZoneSystem.instance.IsZoneReadyForType(sec, zdo.Type))
                {
                    Park(s_waitLoad, sec, zdo);
                    continue;
                }
                // an object that would breach the remaining budget waits for the next pass
                if (!ServerCreateStep.ServerFits(zdo, created, sw.ElapsedTicks, budgetTicks))
                {
                    // Put back at the end, so the next drain pops it before anything else in this
                    // ring.
                    b.Add(zdo);   // still first in its ring's next drain pass
                    return true;
                }
                Dequeue(zdo);
                ServerCreateStep.ServerTimedCreate(scene, zdo, sw);
                // A failed create is still dequeued; because NearFilter accepts only objects not
                // yet created, the sweep or a later sector event can queue it again.
                if (zdo.Created)
                {
                    created++;
                }
            }
            return false;
        }

        private static void DrainDistant(ZNetScene scene, Stopwatch sw, long budgetTicks, ref int created)
        {
            while (s_distant.Count > 0)
            {
                if (created >= ServerCap || created > 0 && sw.ElapsedTicks >= budgetTicks)
                {
                    return;
                }
                ZDO zdo = s_distant[s_distant.Count - 1];
                s_distant.RemoveAt(s_distant.Count - 1);
                if (!Still(zdo))
                {
                    continue;
                }

                // An object is dropped only when its sector is neither distant nor near; one whose
                // sector is now near is still created from this list.
                if (!s_distantSet.Contains(zdo.GetSector()) && !s_ringOf.ContainsKey(zdo.GetSector()))
                {
                    Dequeue(zdo);
                    continue;
                }

                // an object that would breach the remaining budget waits for the next pass
                if (!ServerCreateStep.ServerFits(zdo, created, sw.ElapsedTicks, budgetTicks))
                {
                    // Back on the end, so the next pass pops it first.
                    s_distant.Add(zdo);
                    return;
                }
                Dequeue(zdo);
                ServerCreateStep.ServerTimedCreate(scene, zdo, sw);
                if (zdo.Created)
                {
                    created++;
                }
            }
        }

        // ---------- the removal side ----------
        private static void BuildKeepList(ZNetScene scene)
        {
            s_keep.Clear();
            ServerStaticPieces.ResetReleases();
            foreach (KeyValuePair<ZDO, ZNetView> kv in scene.m_instances)
            {
                ZDO zdo = kv.Key;
                if (zdo == null)
                {
                    continue;
                }

                Vector2s sec = zdo.GetSector();
                // In a near sector everything is kept except a static piece outside every
                // simulated area that Release lets go.
                if (s_ringOf.ContainsKey(sec))
                {
                    // a static piece outside every simulated area may be left
                    // out of the keep list
                    if (OutsideSim(zdo, scene) && ServerStaticPieces.Release())
                    {
                        p_released++;
                        continue;
                    }

                    s_keep.Add(zdo);
                    continue;
                }

                if (zdo.Distant && s_distantSet.Contains(sec))
                {
                    s_keep.Add(zdo);
                }
            }
        }

        // ---------- bookkeeping hook: only objects born since the last seed ----------
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddToSector))]
        [HarmonyPostfix]
        private static void AddToSectorPostfix(ZDO zdo)
        {
            if (s_active)
            {
                OnSectorAdd(zdo);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "InitialAddToSector")]
        [HarmonyPostfix]
        private static void InitialAddToSectorPostfix(ZDO zdo)
        {
            if (s_active)
            {
                OnSectorAdd(zdo);
            }
        }

        private static void OnSectorAdd(ZDO zdo)
        {
            // A sector add before the first seed is ignored; the seed's collect finds it.
            if (!s_active || !s_seeded || zdo == null || ZNetScene.instance == null)
            {
                return;
            }

            // Distant is tried only when the near add refuses, so an object is never queued twice.
            if (TryAddNear(zdo, ZNetScene.instance) || TryAddDistant(zdo, ZNetScene.instance))
            {
                p_events++;
            }
        }

        // ---------- self-check (opt-in, every 10 s) ----------
        private static void SelfCheck(ZNetScene scene)
        {
            // This overwrites the shared collect scratch; s_snapshot is a copy and is not
            // affected.
            ServerAuthorityPatches.CollectZdosFromAllPeerActiveAreas(s_sd);
            int missing = 0, inZones = 0, mismatch = 0;
            HashSet<ZDOID> inAreas = new HashSet<ZDOID>();
            HashSet<ZDOID> distants = new HashSet<ZDOID>();
            foreach (ZDO d in ServerAuthorityPatches._cdoDistantScratch)
            {
                if (d != null)
                {
                    distants.Add(d.m_uid);
                }
            }

            foreach (ZDO zdo in ServerAuthorityPatches._cdoNearScratch)
            {
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                inAreas.Add(zdo.m_uid);
                if (!NearFilter(zdo, scene))
                {
                    continue;   // not instantiable here (created, prefab missing, no id)
                }

                inZones++;
                if (!s_queued.ContainsKey(zdo.m_uid))
                {
                    missing++;
                }
            }

            foreach (KeyValuePair<ZDO, ZNetView> kv in scene.m_instances)
            {
                ZDO zdo = kv.Key;
                if (zdo == null)
                {
                    continue;
                }

                bool viaArea = inAreas.Contains(zdo.m_uid)
                               || zdo.Distant && distants.Contains(zdo.m_uid);
                // The queue's sector test must agree with membership in the fresh collect; each
                // instance where the two differ counts as one mismatch.
                bool viaQueue = s_ringOf.ContainsKey(zdo.GetSector())
                                || zdo.Distant && s_distantSet.Contains(zdo.GetSector());
                if (viaArea != viaQueue)
                {
                    mismatch++;
                }
            }

            p_check = "self-check: " + missing + " of " + inZones + " uncreated area object(s) not queued, " + mismatch + " instance(s) where the area test and the full collect disagree (both must stay near 0)";
        }

        private static void ClearAll()
        {
            for (int t = 0; t < Types; t++)
            {
                for (int r = 0; r < Rings; r++)
                {
                    s_buckets[t, r].Clear();
                }
            }

            s_distant.Clear();
            s_queued.Clear();
            s_simQueued.Clear();
            s_waitLoad.Clear();
            s_waitSim.Clear();
            s_ringOf.Clear();
            s_distantSet.Clear();
            s_sweep = 0;
        }

        private static void Report(ZNetScene scene, float now)
        {
            if (!LoggerOptions.DebugEnabled || now < p_next)
            {
                return;
            }

            // The first call, with p_next still 0, only starts the clock; the summary needs a full
            // period of passes.
            if (p_next > 0f && p_passes > 0)
            {
                int parkedSim = 0;
                foreach (List<ZDO> list in s_waitSim.Values)
                {
                    parkedSim += list.Count;
                }

                int parkedLoad = 0;
                foreach (List<ZDO> list in s_waitLoad.Values)
                {
                    parkedLoad += list.Count;
                }

                LoggerOptions.LogDebug("[SSS] server queue, last " + ReportSeconds.ToString("0")
                                       + " s over " + p_passes + " passes (average / worst ms per pass): whole pass "
                                       + (p_totalMs / p_passes).ToString("0.00") + " / " + p_totalMax.ToString("0.0")
                                       + ", create " + (p_createMs / p_passes).ToString("0.00") + " / " + p_createMax.ToString("0.0")
                                       + " (" + p_created + " objects), "
                                       + "keep-list " + (p_keepMs / p_passes).ToString("0.00")
                                       + ", remove " + (p_removeMs / p_passes).ToString("0.00")
                                       + "; reseeds " + p_reseeds + " (" + (p_reseeds > 0 ? p_seedMs / p_reseeds : 0).ToString("0.0") + " ms each); "
                                       + "queue " + s_queued.Count + " (building pieces waiting for a simulated area " + parkedSim + ", waiting for their zone " + parkedLoad + "); "
                                       + "added by events " + p_events + ", found by the sweep " + p_sweepFound
                                       + ", parked (no simulated area) " + p_parkedSim + ", parked (zone loading) " + p_parkedLoad + ", pieces released " + p_released
                                       + ", stale " + p_stale + "; "
                                       + "area " + s_ringOf.Count + " near / " + s_distantSet.Count + " distant sector(s), "
                                       + s_sources.Count + " source(s); server instances " + scene.m_instances.Count + "; " + p_check);
            }

            if (LoggerOptions.DebugEnabled)
            {
                LoggerOptions.LogDebug("[SSS] server queue upkeep, last " + ReportSeconds.ToString("0") + " s: removal "
                                       + (s_foreign == 1
                                           ? "whole vanilla passes " + p_removePasses + " (every " + RemovePeriodSeconds
                                             + " s; another mod patches RemoveObjects)"
                                           : "sliced: " + p_cycles + " full cycle(s) over the live instances, worst slice "
                                           + p_sliceMax.ToString("0.00") + " ms (budget "
                                           + RemoveBudgetMs.ToString("0.0") + " ms), removed "
                                           + p_removedSliced + ", orphan entries dropped " + p_orphans
                                           + (s_keeps.Count > 0
                                               ? ", removal keeps " + KeepSummary() + ", refreshed " + p_ckRefreshes
                                                 + "x, " + (p_ckRefreshes > 0 ? p_ckMs / p_ckRefreshes : 0).ToString("0.00")
                                                 + " ms avg / " + p_ckMax.ToString("0.00") + " worst"
                                               : ""))
                                       + "; "
                                       + "simulated-area builds " + p_simAreaBuilds + " (every " + SimAreaPeriodSeconds.ToString("0.0") + " s)");
            }

            // Counters are reset only when a report runs, which needs debug logging; with it off
            // they keep adding up.
            p_removePasses = 0;
            p_cycles = 0;
            p_removedSliced = 0;
            p_orphans = 0;
            p_sliceMax = 0;
            p_ckRefreshes = 0;
            p_ckMs = 0;
            p_ckMax = 0;
            p_simAreaBuilds = 0;

            ServerStaticPieces.Report(scene.m_instances.Count);
            p_next = now + ReportSeconds;
            p_passes = p_reseeds = p_created = p_events = p_sweepFound = p_released = p_parkedSim = p_parkedLoad = p_stale = 0;
            p_seedMs = p_createMs = p_createMax = p_keepMs = p_removeMs = p_totalMs = p_totalMax = 0;
        }
    }
}
