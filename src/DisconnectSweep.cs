/*
 * Keeps a set of non-persistent ZDOs up to date through hooks on the Persistent setter,
 * `ZDOPool.Get`, `Release` and the dictionary-wide `Release`. The set is filled from
 * `m_objectsByID` at load or chunk load. On a non-dedicated game with waiting enabled, filling is
 * put off until `AddPeer`. The `Sweep` prefix replaces `RemoveOrphanNonPersistentZDOS`: it walks
 * only this set and destroys ZDOs whose owner is missing or disconnected. An optional self-check
 * repeats a full walk, and any object the fast pass missed sets `s_broken`. That flag, like a
 * missing `Release` overload, hands cleanup back to vanilla for the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// 09 - Dedicated Server. Fast leave cleanup: keeps a list of the non-persistent objects so that
    /// the cleanup run when a player leaves walks only that list instead of every object in the
    /// world, with an optional self-check against the full vanilla walk.
    /// </summary>
    [HarmonyPatch]
    internal static class DisconnectSweep
    {
        internal static ConfigEntry<bool> ConfigEnabled;
        internal static ConfigEntry<bool> SelfCheck;
        internal static ConfigEntry<bool> WaitForJoinOnHosts;
        /// <summary>
        /// Set when `Seed` skips building on a host or single player, so that `PeerAdded` builds
        /// the list at the first join.
        /// </summary>
        private static bool s_deferred;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("09 - Dedicated Server", "Fast Leave Cleanup", true,
                Cfg.Adv("When a player leaves, the server looks only through the objects that can be cleaned up instead of every object in the world, so a leave no longer stalls the server."));
            WaitForJoinOnHosts = config.Bind("09 - Dedicated Server", "Fast Leave Cleanup Waits For First Join On Hosts", true,
                Cfg.Adv("Single player and a host game only build the Fast Leave Cleanup list when the first player joins, so a world nobody joins never pays for it. Dedicated servers build it at load as before."));
            SelfCheck = config.Bind("09 - Dedicated Server", "Fast Leave Cleanup Self Check", false,
                Cfg.Adv("For checking only: with Fast Leave Cleanup on, each leave also runs the full vanilla check and compares (this takes the time back); any difference turns Fast Leave Cleanup off for the session and logs a warning."));
        }

        /// <summary>
        /// Set only by a full `Seed`; until then the hooks stay idle and `Sweep` defers to vanilla.
        /// </summary>
        private static bool s_seeded;
        /// <summary>
        /// Nothing in this class sets this back to false, so once set it lasts for the session.
        /// </summary>
        private static bool s_broken;

        /// <summary>
        /// Membership is by instance, with no reliance on any `Equals` or `GetHashCode` of ZDO, so
        /// two instances sharing a uid stay separate entries.
        /// </summary>
        private static readonly HashSet<ZDO> s_nonPersistent = new HashSet<ZDO>(new ByRef());
        /// <summary>
        /// A reused snapshot buffer: `Sweep` removes entries from the set while walking it, so it
        /// walks this copy instead.
        /// </summary>
        private static readonly List<ZDO> s_walk = new List<ZDO>();

        private sealed class ByRef : IEqualityComparer<ZDO>
        {
            public bool Equals(ZDO a, ZDO b) { return (object)a == (object)b; }
            public int GetHashCode(ZDO z) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(z); }
        }

        /// <summary>
        /// All three conditions must hold; turning the config off makes the next leave fall through
        /// to vanilla without clearing the set.
        /// </summary>
        private static bool Tracking { get { return s_seeded && !s_broken && ConfigEnabled.Value; } }

        [HarmonyPatch(typeof(ZDO), "Persistent", MethodType.Setter), HarmonyPostfix]
        private static void PersistentSet(ZDO __instance, bool value)
        {
            if (!Tracking) return;
            // Keeps the set in step when an existing ZDO's flag flips after seeding.
            if (value) s_nonPersistent.Remove(__instance);
            else s_nonPersistent.Add(__instance);
        }

        [HarmonyPatch(typeof(ZDOPool), "Get"), HarmonyPostfix]
        private static void Got(ZDO __result)
        {
            // Pooled ZDOs handed out while tracking are added at once unless already persistent.
            if (Tracking && __result != null && !__result.Persistent) s_nonPersistent.Add(__result);
        }

        [HarmonyPatch(typeof(ZDOPool), "Release", typeof(ZDO)), HarmonyPrefix]
        private static void Released(ZDO zdo)
        {
            // Removal runs even when not tracking, so a released instance is never left behind in
            // the set.
            if (zdo != null) s_nonPersistent.Remove(zdo);
        }

        private static void ReleasedAll()
        {
            // A bulk pool release empties the maps; clearing `s_seeded` keeps tracking off until
            // the next `Seed` rebuilds the list.
            s_nonPersistent.Clear();
            s_seeded = false;
            s_deferred = false;
        }

        /// <summary>Load builds the object maps; build the list then (dedicated always, host/single
        /// player only when the first join is not waited for).</summary>
        [HarmonyPatch(typeof(ZDOMan), "Load"), HarmonyPostfix]
        private static void Loaded(ZDOMan __instance)
        {
            Seed(__instance);
        }

        [HarmonyPatch(typeof(ZDOMan), "LoadChunks"), HarmonyPostfix]
        private static void LoadedChunks(ZDOMan __instance)
        {
            Seed(__instance);
        }

        /// <summary>First join on a host/single player build (the deferred case).</summary>
        [HarmonyPatch(typeof(ZDOMan), "AddPeer"), HarmonyPostfix]
        private static void PeerAdded(ZDOMan __instance)
        {
            if (s_deferred) Seed(__instance, atJoin: true);
        }

        /// <summary>Toggle the fast leave cleanup now. The list is built at the first join on a
        /// host/single player, or at load on a dedicated server.</summary>
        internal static void ApplyLive(bool on)
        {
            // Turning off only logs, since `Tracking` already reads the config value.
            if (!on)
            {
                LoggerOptions.LogLive("Fast Leave Cleanup", false, "the next leave runs vanilla's cleanup walk");
                return;
            }
            ZDOMan man = ZDOMan.instance;
            if (s_broken || man == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                LoggerOptions.LogLive("Fast Leave Cleanup", true, s_broken ? "nothing: off on this game build or after a self-check miss" : "the list is built when a world loads");
                return;
            }
            // Forces a rebuild; with peers already connected, `atJoin` bypasses the wait. Example:
            // a host with two peers builds now, while a host with none and waiting enabled defers.
            s_seeded = false;
            bool atJoin = ZNet.instance.GetPeers().Count > 0;
            Seed(man, atJoin);
            LoggerOptions.LogLive("Fast Leave Cleanup", true, s_seeded
                ? $"leave cleanup list built now ({s_nonPersistent.Count} object(s))"
                : "the list is built when the first player joins");
        }

        private static void Seed(ZDOMan man, bool atJoin = false)
        {
            if (!ConfigEnabled.Value || s_broken) return;
            // Dedicated servers never defer; hosts and single player defer unless called at a
            // join.
            if (!atJoin && WaitForJoinOnHosts.Value && !ServerClientUtils.ZNetIsDedicated())
            {
                s_deferred = true;
                Plugin_Info("[DisconnectSweep] host or single player: the leave cleanup list is built when the first player joins");
                return;
            }
            s_deferred = false;
            Stopwatch sw = Stopwatch.StartNew();
            s_nonPersistent.Clear();
            // One full pass over the live map fills the set from scratch.
            foreach (ZDO zdo in man.m_objectsByID.Values)
                if (!zdo.Persistent) s_nonPersistent.Add(zdo);
            s_seeded = true;
            Plugin_Info($"[DisconnectSweep] {s_nonPersistent.Count} non-persistent object(s) of {man.m_objectsByID.Count} kept for leave cleanup ({sw.ElapsedMilliseconds} ms, once at load)");
        }

        [HarmonyPatch(typeof(ZDOMan), "RemoveOrphanNonPersistentZDOS"), HarmonyPrefix]
        private static bool Sweep(ZDOMan __instance)
        {
            // Returning true lets vanilla's full walk run instead.
            if (!Tracking) return true;
            Stopwatch fast = Stopwatch.StartNew();
            // Destroyed IDs are recorded only when the self-check will compare against them.
            HashSet<ZDOID> mine = SelfCheck.Value ? new HashSet<ZDOID>() : null;
            s_walk.Clear();
            foreach (ZDO z in s_nonPersistent) s_walk.Add(z);
            int destroyed = 0;
            foreach (ZDO zdo in s_walk)
            {
                // A ZDO that became persistent is dropped from the set and left alone.
                if (zdo.Persistent) { s_nonPersistent.Remove(zdo); continue; }
                ZDO live;
                // Stale entries are dropped: the uid is gone from the map, or the map now holds a
                // different instance for it.
                if (!__instance.m_objectsByID.TryGetValue(zdo.m_uid, out live) || live != zdo)
                { s_nonPersistent.Remove(zdo); continue; }
                if (!zdo.HasOwner() || !__instance.IsPeerConnected(zdo.GetOwner()))
                {
                    ZDOID id = zdo.m_uid;
                    ZLog.Log("Destroying abandoned non persistent zdo " + id.ToString() + " owner " + zdo.GetOwner().ToString());
                    if (mine != null) mine.Add(id);
                    // The server takes ownership with its own session ID before `DestroyZDO`.
                    zdo.SetOwner(__instance.m_sessionID);
                    __instance.DestroyZDO(zdo);
                    destroyed++;
                }
            }
            s_walk.Clear();
            long fastMs = fast.ElapsedMilliseconds;
            if (mine != null) Check(__instance, mine, fastMs);
            LoggerOptions.LogDebug($"[DisconnectSweep] leave cleanup: {destroyed} destroyed, {s_nonPersistent.Count} kept checked, {fastMs} ms");
            // False skips vanilla's walk; the fast pass has taken its place.
            return false;
        }

        /// <summary>
        /// Runs the full walk after the fast pass. Any non-persistent ZDO it did not destroy and
        /// that lacks a connected owner counts as a miss, and it is destroyed here too, so this
        /// leave still ends with everything cleaned up.
        /// </summary>
        private static void Check(ZDOMan man, HashSet<ZDOID> mine, long fastMs)
        {
            Stopwatch slow = Stopwatch.StartNew();
            int missed = 0;
            ZDOID firstMiss = ZDOID.None;
            foreach (ZDO zdo in man.m_objectsByID.Values)
            {
                if (zdo.Persistent) continue;
                if (mine.Contains(zdo.m_uid)) continue;
                if (zdo.HasOwner() && man.IsPeerConnected(zdo.GetOwner())) continue;
                // Only the first missed ID is kept, for the warning.
                if (missed++ == 0) firstMiss = zdo.m_uid;
                ZLog.Log("Destroying abandoned non persistent zdo " + zdo.m_uid.ToString() + " owner " + zdo.GetOwner().ToString());
                zdo.SetOwner(man.m_sessionID);
                man.DestroyZDO(zdo);
            }
            if (missed > 0)
            {
                // Any miss, even one, turns the fast path off for the session.
                s_broken = true;
                LoggerOptions.LogWarning($"[DisconnectSweep] self-check: {missed} object(s) the fast cleanup missed (first {firstMiss}); Fast Leave Cleanup is off for this session and vanilla cleans up from the next leave.");
            }
            else LoggerOptions.LogDebug($"[DisconnectSweep] self-check: same as vanilla ({fastMs} ms fast vs {slow.ElapsedMilliseconds} ms full walk)");
        }

        private static void Plugin_Info(string s)
        {
            if (BelriRio.Log != null) BelriRio.Log.LogInfo(s);
        }

        /// <summary>
        /// Harmony calls `Prepare` to decide whether to patch, and `TargetMethod` to choose the
        /// `Release` overload that takes the whole dictionary.
        /// </summary>
        [HarmonyPatch]
        internal static class ReleaseAllHook
        {
            private static MethodBase s_target;

            private static MethodBase Find()
            {
                // The lookup is cached, so `Prepare` and `TargetMethod` use the same result.
                return s_target ?? (s_target = AccessTools.Method(typeof(ZDOPool), "Release", new System.Type[] { typeof(Dictionary<ZDOID, ZDO>) }));
            }

            private static bool Prepare()
            {
                if (Find() != null) return true;
                // Without the bulk release hook the set could go stale, so tracking is disabled
                // and vanilla's cleanup runs.
                s_broken = true;
                LoggerOptions.LogInfo("[DisconnectSweep] Fast Leave Cleanup is off on this game build: ZDOPool.Release(Dictionary<ZDOID, ZDO>) is not there (the server uses vanilla's leave cleanup).");
                return false;
            }

            private static MethodBase TargetMethod()
            {
                return Find();
            }

            private static void Prefix()
            {
                ReleasedAll();
            }
        }
    }
}
