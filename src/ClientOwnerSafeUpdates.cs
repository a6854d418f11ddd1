/*
 * Holds two independent Harmony-driven pieces for a Valheim-style ZDO and ZSyncTransform world.
 * KinematicSweepOwner keeps ZSyncTransform's private m_isKinematicBody copy equal to its
 * rigidbody's isKinematic in one of two modes. In the first, OnEnable/OnDisable postfixes build a
 * registry that a hidden MonoBehaviour walks over about two seconds. In the second, a ClientSync
 * prefix refreshes each object on one frame in eight. InitConfig must run before Apply, and
 * ApplyLive can swap the mode later. PendingServerKeys, on a server, holds typed values written
 * through ZDOExtraData.Set to objects another peer owns, substitutes them into ZDOExtraData.Add
 * while that object deserializes inside RPC_ZDOData, and drops each key once the owner's data
 * matches or 30 s pass.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Keeps ZSyncTransform's cached kinematic flag in step with its rigidbody, either by
    /// a sweep over all enabled sync components or by a throttled prefix on ClientSync.
    /// </summary>
    internal static class KinematicSweepOwner
    {
        /// <summary>
        /// Section and Key form the config definition; Key also labels every log and LogLive line.
        /// </summary>
        private const string Section = "Performance";
        private const string Key = "Kinematic sync sweep";

        /// <summary>
        /// Apply reads Value once; after that, a mode change takes effect only through ApplyLive
        /// with the wanted flag passed in.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Set before the try, so a failed attach is never retried by a second Apply call.
        /// </summary>
        private static bool s_applied;

        // live swap state, recorded on whichever path applied it
        private static Harmony s_harmony;
        /// <summary>
        /// Kept so the swap to prefix mode can destroy the sweeper; null while in prefix mode.
        /// </summary>
        private static UnityEngine.GameObject s_sweeperGo;
        private static bool s_sweepMode; // true: swept, no ClientSync prefix; false: prefix-per-call

        /// <summary>
        /// Must stay a power of two because the gate masks with Stride - 1; 8 gives the mask 7,
        /// which yields results 0 to 7.
        /// </summary>
        private const int Stride = 8;

        // "off"-mode log accounting
        private static int s_refreshed;
        /// <summary>
        /// Counts every prefix call, while s_refreshed counts only calls that passed the gate and
        /// found a body; both reset at each report.
        /// </summary>
        private static int s_calls;
        /// <summary>
        /// Starts at 0, so the first prefix call only arms the one-minute timer and logs nothing.
        /// </summary>
        private static float s_nextReport;

        internal static void InitConfig(ConfigFile config)
        {
            // Defaults to true, so sweep mode runs unless the config file turns it off.
            Enabled = config.Bind(
                new ConfigDefinition(Section, Key),
                true,
                new ConfigDescription(
                    "On: keeps network-synced bodies' kinematic flag right with a sweep every 2 s, instead of a check on every sync tick (~5 ms/s less). A body another mod freezes may log Unity's kinematic-velocity warning for up to 2 s. Off: the per-tick check (each object every 8th frame)."));
        }

        internal static void Apply(Harmony harmony)
        {
            if (s_applied)
                return;
            s_applied = true;

            try
            {
                // Exactly one mode is patched; the ClientSync prefix and the enable/disable
                // postfixes are never active together.
                if (Enabled.Value)
                {
                    // a sweep over the registry, not a check on every tick
                    var go = new UnityEngine.GameObject("OBBERIO KinematicSync");
                    // DontDestroyOnLoad keeps the sweeper across scene loads, and HideAndDontSave
                    // hides it from the hierarchy and from saving.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    go.AddComponent<Sweeper>();

                    // No scan of live objects follows, unlike in ApplyLive, so only components
                    // enabled after these postfixes land enter the registry.
                    harmony.Patch(AccessTools.Method(typeof(ZSyncTransform), "OnEnable"),
                        postfix: new HarmonyMethod(typeof(KinematicSweepOwner), nameof(OnSyncEnable)));
                    harmony.Patch(AccessTools.Method(typeof(ZSyncTransform), "OnDisable"),
                        postfix: new HarmonyMethod(typeof(KinematicSweepOwner), nameof(OnSyncDisable)));

                    // ApplyLive needs the recorded Harmony instance and mode to know what to
                    // unpatch.
                    NoteApplied(harmony, sweep: true, go);
                    LoggerOptions.LogInfo($"[KinematicSync] '{Key}' on: no ClientSync prefix; kinematic flags swept every {Sweeper.Interval:0} s");
                }
                else
                {
                    var clientSync = AccessTools.Method(typeof(ZSyncTransform), "ClientSync");
                    // The prefix runs before every ClientSync call, and the stride gate decides
                    // whether it does any work.
                    harmony.Patch(clientSync, prefix: new HarmonyMethod(typeof(KinematicSweepOwner), nameof(RefreshPrefix)));

                    NoteApplied(harmony, sweep: false, null);
                    LoggerOptions.LogInfo($"[KinematicSync] '{Key}' off: ClientSync refreshes the kinematic flag, each object every {Stride}th frame");
                }
            }
            catch (Exception ex)
            {
                // If a patch throws before NoteApplied, s_harmony stays null and ApplyLive later
                // reports that nothing attached.
                LoggerOptions.LogWarning($"[KinematicSync] could not attach ({ex.GetType().Name}: {ex.Message}); vanilla's cached flag stays");
            }
        }

        private static void NoteApplied(Harmony harmony, bool sweep, UnityEngine.GameObject go)
        {
            s_harmony = harmony;
            s_sweepMode = sweep;
            s_sweeperGo = go;
        }

        /// <summary>
        /// Switch between the sweep and the per-call check without a restart.
        /// </summary>
        internal static void ApplyLive(bool on)
        {
            // Without a recorded Harmony instance there is nothing to unpatch, so the swap is
            // refused.
            if (!s_applied || s_harmony == null)
            {
                LoggerOptions.LogLive(Key, on, "nothing: the kinematic sync never attached this session");
                return;
            }

            // s_sweepMode reflects the running mode, so a request for the same mode is a no-op.
            if (on == s_sweepMode)
            {
                LoggerOptions.LogLive(Key, on, "already running that way");
                return;
            }

            MethodInfo clientSync = AccessTools.Method(typeof(ZSyncTransform), "ClientSync");
            MethodInfo onEnable = AccessTools.Method(typeof(ZSyncTransform), "OnEnable");
            MethodInfo onDisable = AccessTools.Method(typeof(ZSyncTransform), "OnDisable");

            try
            {
                if (on)
                {
                    // Order: drop the prefix, add the postfixes, seed the registry from live
                    // objects, then start the sweeper; s_sweepMode flips only after all of these
                    // succeed.
                    s_harmony.Unpatch(clientSync, AccessTools.Method(typeof(KinematicSweepOwner), nameof(RefreshPrefix)));
                    s_harmony.Patch(onEnable, postfix: new HarmonyMethod(typeof(KinematicSweepOwner), nameof(OnSyncEnable)));
                    s_harmony.Patch(onDisable, postfix: new HarmonyMethod(typeof(KinematicSweepOwner), nameof(OnSyncDisable)));

                    // every live one starts swept; OnEnable is not re-run, so this is a hand-off
                    var live = UnityEngine.Object.FindObjectsOfType<ZSyncTransform>();
                    var count = 0;
                    for (var i = 0; i < live.Length; i++)
                    {
                        // Unity's overloaded null check treats destroyed components as null.
                        // OnSyncEnable ignores instances already indexed, so one that enabled
                        // between patching and this scan is not added twice.
                        if (live[i] != null && live[i].isActiveAndEnabled)
                        {
                            OnSyncEnable(live[i]);
                            count++;
                        }
                    }

                    // A fresh sweeper is made on each swap to sweep mode; the swap back destroys
                    // the previous one.
                    var go = new UnityEngine.GameObject("OBBERIO KinematicSync");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    go.AddComponent<Sweeper>();
                    s_sweeperGo = go;
                    s_sweepMode = true;
                    LoggerOptions.LogLive(Key, true, $"ClientSync prefix removed, {Sweeper.Interval:0} s sweeper started over {count} live ZSyncTransform(s)");
                }
                else
                {
                    // The postfixes are removed first, so no enable or disable can touch the
                    // registry while it is cleared.
                    s_harmony.Unpatch(onEnable, AccessTools.Method(typeof(KinematicSweepOwner), nameof(OnSyncEnable)));
                    s_harmony.Unpatch(onDisable, AccessTools.Method(typeof(KinematicSweepOwner), nameof(OnSyncDisable)));

                    if (s_sweeperGo != null)
                        UnityEngine.Object.Destroy(s_sweeperGo);
                    s_sweeperGo = null;
                    // The list and index are cleared together to keep slots and indices
                    // consistent; the registry is rebuilt only on the next swap to sweep mode.
                    s_syncs.Clear();
                    s_index.Clear();

                    s_harmony.Patch(clientSync, prefix: new HarmonyMethod(typeof(KinematicSweepOwner), nameof(RefreshPrefix)));
                    s_sweepMode = false;
                    LoggerOptions.LogLive(Key, false, $"sweeper stopped, ClientSync refreshes the flag again (each object every {Stride}th frame)");
                }
            }
            catch (Exception ex)
            {
                // a half-swapped state is possible on a throw mid-way; the restart hint is the escape
                LoggerOptions.LogWarning($"[KinematicSync] live swap failed ({ex.GetType().Name}: {ex.Message}); restart to switch");
            }
        }

        // "off" mode only: runs on ClientSync itself, once per object per frame
        private static void RefreshPrefix(ZSyncTransform __instance)
        {
            // Counted before the gate, so the minute report shows the share of calls that did
            // work.
            s_calls++;

            // cheap gate on the instance id; this skips 7 calls in 8
            if (((Time.frameCount + __instance.GetInstanceID()) & (Stride - 1)) != 0)
                return;

            // Example: an object with instance id 13 at frame 3 gives (3 + 13) & 7 = 0 and
            // refreshes, while at frame 4 it gives 1 and returns. Adding the id spreads objects
            // over different frames, and negative ids still mask into 0 to 7.
            try
            {
                // s_body and s_flag are field-ref accessors on the private fields, so reading and
                // assigning through them costs no reflection per call.
                var body = s_body(__instance);
                if (body != null)
                {
                    s_flag(__instance) = body.isKinematic;
                    s_refreshed++;
                }
            }
            catch
            {
                // an unreadable flag refresh is not a reason to break the object's movement
            }

            // The report uses unscaled time, so pauses or a changed timescale do not stretch the
            // minute.
            if (Time.unscaledTime < s_nextReport)
                return;
            // A zero s_nextReport marks the first pass, which only arms the timer.
            if (s_nextReport > 0f && LoggerOptions.DebugEnabled)
                LoggerOptions.LogDebug($"[KinematicSync] refreshed {s_refreshed} of {s_calls} ClientSync calls in the last minute (every {Stride}th frame per object)");
            s_refreshed = 0;
            s_calls = 0;
            s_nextReport = Time.unscaledTime + 60f;
        }

        // The registry is membership by ZSyncTransform instance, kept by OnEnable/OnDisable postfixes.
        private static readonly AccessTools.FieldRef<ZSyncTransform, Rigidbody> s_body
            = AccessTools.FieldRefAccess<ZSyncTransform, Rigidbody>("m_body");
        /// <summary>
        /// The accessor returns a ref, so assigning to s_flag(x) writes the component's own field.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZSyncTransform, bool> s_flag
            = AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_isKinematicBody");

        /// <summary>
        /// A dense list walked by index. s_index maps each instance to its slot, so removal is a
        /// swap with the last element instead of a shift.
        /// </summary>
        private static readonly List<ZSyncTransform> s_syncs = new List<ZSyncTransform>(1024);
        /// <summary>
        /// The capacity is only preallocated; both collections grow past 1024.
        /// </summary>
        private static readonly Dictionary<ZSyncTransform, int> s_index = new Dictionary<ZSyncTransform, int>(1024);

        private sealed class Sweeper : MonoBehaviour
        {
            /// <summary>
            /// Sets both the pacing of a full pass and the seconds shown in the log text.
            /// </summary>
            internal const float Interval = 2f;

            // what a pass cost, summarised once a minute
            private float _nextReport;
            /// <summary>
            /// These counters and the stopwatch gather over a minute and reset after each report.
            /// _cursor persists across frames as the next slot to visit.
            /// </summary>
            private int _bodies;
            private int _fixed;
            private int _sweeps;
            private int _cursor;
            private readonly System.Diagnostics.Stopwatch _sw = new System.Diagnostics.Stopwatch();

            private void Update()
            {
                // An empty registry skips the pass and the report timer alike.
                var total = s_syncs.Count;
                if (total == 0)
                    return;

                // every object within one interval, whatever the count; ceil, so a small
                // registry still completes inside an interval
                var slice = Mathf.Clamp(Mathf.CeilToInt(total * Time.unscaledDeltaTime / Interval), 1, total);

                // Example: with 600 entries at 60 fps the slice is ceil(600 * 0.0167 / 2) = 5 per
                // frame, so 120 frames or 2 s. With 10 entries, 0.083 rounds up to 1, so a pass
                // takes 10 frames. The clamp stops one frame from visiting more than total
                // entries. The stopwatch accumulates over frames until the minute reset.
                _sw.Start();
                try
                {
                    for (var step = 0; step < slice; step++)
                    {
                        // A wrap counts one finished sweep and also catches a cursor left past the
                        // end after removals shrank the list.
                        if (_cursor >= s_syncs.Count)
                        {
                            _cursor = 0;
                            _sweeps++;
                        }
                        // Guards the index read when the list is empty after a wrap.
                        if (s_syncs.Count == 0)
                            break;

                        var sync = s_syncs[_cursor++];
                        // Destroyed components compare equal to null under Unity's equality, so
                        // they are skipped until OnDisable removes them.
                        if (sync == null)
                            continue;
                        var body = s_body(sync);
                        if (body == null)
                            continue;

                        _bodies++;
                        // The field is written only when it differs, so _fixed counts real
                        // corrections rather than visits.
                        if (s_flag(sync) != body.isKinematic)
                        {
                            s_flag(sync) = body.isKinematic;
                            _fixed++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // one entry being destroyed mid-iteration cannot be ruled out on every path
                    LoggerOptions.LogDebug($"[KinematicSync] sweep skipped: {ex.GetType().Name}: {ex.Message}");
                }
                // Stopped after the catch, so the time of a failed slice still counts.
                _sw.Stop();

                if (Time.unscaledTime < _nextReport)
                    return;

                // The first report only arms the timer; per-second cost is the minute's total
                // divided by 60.
                if (_nextReport > 0f && LoggerOptions.DebugEnabled)
                    LoggerOptions.LogDebug($"[KinematicSync] sweep: {_sweeps} sweep(s), {_bodies} bodies checked, {_fixed} flag(s) fixed, {_sw.Elapsed.TotalMilliseconds:0.0} ms in the last minute ({_sw.Elapsed.TotalMilliseconds / 60:0.000} ms/s)");

                _bodies = 0;
                _fixed = 0;
                _sweeps = 0;
                _sw.Reset();
                _nextReport = Time.unscaledTime + 60f;
            }
        }

        // postfixes on ZSyncTransform.OnEnable/OnDisable
        private static void OnSyncEnable(ZSyncTransform __instance)
        {
            // Duplicate enables are ignored, so an instance has at most one slot.
            if (__instance == null || s_index.ContainsKey(__instance))
                return;
            // The current count is the index the Add below will use.
            s_index[__instance] = s_syncs.Count;
            s_syncs.Add(__instance);
        }

        private static void OnSyncDisable(ZSyncTransform __instance)
        {
            if (__instance == null || !s_index.TryGetValue(__instance, out var i))
                return;

            // Example: [A, B, C] and removing A (i = 0) moves C into slot 0, sets C's index to 0
            // and drops the last slot, giving [C, B]. If the removed instance is itself last,
            // moved equals it, and the Remove after the index write deletes its entry instead of
            // leaving it.
            var last = s_syncs.Count - 1;
            var moved = s_syncs[last];
            s_syncs[i] = moved;
            s_index[moved] = i;
            s_syncs.RemoveAt(last);
            s_index.Remove(__instance);
        }
    }

    /// <summary>
    /// Server writes to a key of an object another peer owns are held until the owner's
    /// incoming data carries them; until then the held value is kept over the incoming one
    /// and the revision is bumped so it goes back out. Held writes expire after a while.
    /// </summary>
    [HarmonyPatch]
    internal static class PendingServerKeys
    {
        /// <summary>
        /// When this many objects are held and pruning frees none, writes to a new object are not
        /// held.
        /// </summary>
        private const int MaxPendingObjects = 4096;
        /// <summary>
        /// Minimum gap between revision bumps for one object whose held keys are still unconfirmed.
        /// </summary>
        private const float ResendEverySeconds = 2f;
        private const float LogIntervalSeconds = 60f;
        private const float ExpireSeconds = 30f;
        private const float PruneEverySeconds = 5f;

        /// <summary>
        /// True only inside RPC_ZDOData, so Wrote ignores Set calls made while applying incoming
        /// data.
        /// </summary>
        private static bool s_receiving;
        private static bool s_reapplying;
        /// <summary>
        /// Running totals shown in the periodic debug log; they are never reset.
        /// </summary>
        private static long s_kept;
        private static long s_acked;
        /// <summary>
        /// The held writes of the ZDO being deserialized right now, or null; set in the Deserialize
        /// prefix and used by Keep.
        /// </summary>
        private static Pending s_receivingPending;
        private static float s_nextLog;
        private static long s_expired;
        private static float s_nextExpireLog;
        private static float s_nextPrune;

        /// <summary>
        /// Holding applies only when the owner-safe config is on and this instance is the server.
        /// </summary>
        private static bool Active
        {
            get
            {
                return OwnerSafeRevisions.ConfigEnabled != null
                    && OwnerSafeRevisions.ConfigEnabled.Value
                    && ZNet.instance != null && ZNet.instance.IsServer();
            }
        }

        // ------------------------------------------------------------------ server
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Set), new System.Type[] { typeof(ZDOID), typeof(int), typeof(float) })]
        [HarmonyPostfix]
        private static void SetF(ZDOID zid, int hash, float value, bool __result) { if (__result) Wrote(zid, 0, hash, value); }
        /// <summary>
        /// Type codes are 0 float, 1 Vector3, 2 Quaternion, 3 int, 4 long, 5 string and 6 byte[].
        /// Keys are (type, hash), so one hash used under two types is held separately. Each postfix
        /// forwards only when Set returned true.
        /// </summary>
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Set), new System.Type[] { typeof(ZDOID), typeof(int), typeof(UnityEngine.Vector3) })]
        [HarmonyPostfix]
        private static void SetV(ZDOID zid, int hash, UnityEngine.Vector3 value, bool __result) { if (__result) Wrote(zid, 1, hash, value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Set), new System.Type[] { typeof(ZDOID), typeof(int), typeof(UnityEngine.Quaternion) })]
        [HarmonyPostfix]
        private static void SetQ(ZDOID zid, int hash, UnityEngine.Quaternion value, bool __result) { if (__result) Wrote(zid, 2, hash, value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Set), new System.Type[] { typeof(ZDOID), typeof(int), typeof(int) })]
        [HarmonyPostfix]
        private static void SetI(ZDOID zid, int hash, int value, bool __result) { if (__result) Wrote(zid, 3, hash, value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Set), new System.Type[] { typeof(ZDOID), typeof(int), typeof(long) })]
        [HarmonyPostfix]
        private static void SetL(ZDOID zid, int hash, long value, bool __result) { if (__result) Wrote(zid, 4, hash, value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Set), new System.Type[] { typeof(ZDOID), typeof(int), typeof(string) })]
        [HarmonyPostfix]
        private static void SetS(ZDOID zid, int hash, string value, bool __result) { if (__result) Wrote(zid, 5, hash, value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Set), new System.Type[] { typeof(ZDOID), typeof(int), typeof(byte[]) })]
        [HarmonyPostfix]
        private static void SetB(ZDOID zid, int hash, byte[] value, bool __result) { if (__result) Wrote(zid, 6, hash, value); }

        // ------------------------------------------------------------------ merge-and-defer
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Add), new System.Type[] { typeof(ZDOID), typeof(int), typeof(float) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void AddF(ZDOID zid, int hash, ref float value) { if (zid == s_receivingId) Keep(0, hash, ref value); }
        /// <summary>
        /// Priority.First makes the substitution happen before other prefixes see the value. The
        /// ref parameter lets Keep replace what Add stores, and s_receivingId is None except while
        /// a held object deserializes.
        /// </summary>
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Add), new System.Type[] { typeof(ZDOID), typeof(int), typeof(UnityEngine.Vector3) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void AddV(ZDOID zid, int hash, ref UnityEngine.Vector3 value) { if (zid == s_receivingId) Keep(1, hash, ref value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Add), new System.Type[] { typeof(ZDOID), typeof(int), typeof(UnityEngine.Quaternion) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void AddQ(ZDOID zid, int hash, ref UnityEngine.Quaternion value) { if (zid == s_receivingId) Keep(2, hash, ref value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Add), new System.Type[] { typeof(ZDOID), typeof(int), typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void AddI(ZDOID zid, int hash, ref int value) { if (zid == s_receivingId) Keep(3, hash, ref value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Add), new System.Type[] { typeof(ZDOID), typeof(int), typeof(long) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void AddL(ZDOID zid, int hash, ref long value) { if (zid == s_receivingId) Keep(4, hash, ref value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Add), new System.Type[] { typeof(ZDOID), typeof(int), typeof(string) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void AddS(ZDOID zid, int hash, ref string value) { if (zid == s_receivingId) Keep(5, hash, ref value); }
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.Add), new System.Type[] { typeof(ZDOID), typeof(int), typeof(byte[]) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void AddB(ZDOID zid, int hash, ref byte[] value) { if (zid == s_receivingId) Keep(6, hash, ref value); }

        // Records the incoming value and, where a held write differs, keeps the held one.
        private static void Keep<T>(int type, int hash, ref T value)
        {
            // The incoming value is stored before any substitution, so the Deserialize postfix
            // compares what the owner really sent.
            s_received[(type, hash)] = value;
            object p;
            // The type test stops a held value of another type under the same key from being cast.
            if (s_receivingPending != null && s_receivingPending.Values.TryGetValue((type, hash), out p) && p is T)
            {
                T ours = (T)p;
                // Example: the owner sends 5 while the server holds 7, so 7 is stored and the held
                // key stays; if the owner sends 7, nothing changes and the postfix confirms the
                // key.
                if (!Same(value, ours)) { value = ours; s_kept++; }
            }
        }

        // Holds a server write to a key of an object some other peer owns.
        private static void Wrote<T>(ZDOID zid, int type, int hash, T value)
        {
            // Writes are skipped with no peers, while receiving, off the main thread or when
            // inactive.
            if (OwnerSafeRevisions.NoPeers || s_receiving || s_reapplying || !OwnerSafeRevisions.OnMainThread || !Active)
                return;
            ZDO zdo = ZDOMan.instance?.GetZDO(zid);
            if (zdo == null)
                return;
            long owner = zdo.GetOwner();
            // Objects with owner 0 or owned by this server's own session are not held.
            if (owner == 0 || owner == ZDOMan.GetSessionID())
                return;

            Pending p;
            if (!s_pending.TryGetValue(zid, out p))
            {
                // Pruning only runs when the table is full, and it is throttled to every 5 s, so a
                // full table inside that window drops the write.
                if (s_pending.Count >= MaxPendingObjects)
                    PruneExpired();
                if (s_pending.Count >= MaxPendingObjects)
                    return;
                s_pending[zid] = p = new Pending();
            }
            // A later write to the same key replaces the held value and restarts its 30 s window.
            p.Values[(type, hash)] = value;
            p.WrittenAt[(type, hash)] = UnityEngine.Time.unscaledTime;
        }

        // ------------------------------------------------------------------ inbox
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPrefix]
        private static void Receive_Prefix() { s_receiving = true; }
        /// <summary>
        /// A finalizer runs even when RPC_ZDOData throws, so s_receiving cannot stay set.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyFinalizer]
        private static void Receive_Finalizer() { s_receiving = false; }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
        [HarmonyPrefix]
        private static void Deserialize_Prefix(ZDO __instance)
        {
            // Per-object state is reset on each Deserialize, so values from one ZDO never count
            // for the next.
            s_received.Clear();
            s_receivingPending = null;
            // A ZDO is matched only inside RPC_ZDOData and only if it has held writes.
            s_receivingId = s_receiving && s_pending.Count > 0 && s_pending.TryGetValue(__instance.m_uid, out s_receivingPending)
                ? __instance.m_uid : ZDOID.None;

            if (s_receivingPending != null)
            {
                // Expiring first means a hold older than 30 s no longer overrides the owner's
                // value in this merge.
                Expire(s_receivingPending);
                if (s_receivingPending.Values.Count == 0)
                {
                    s_pending.Remove(__instance.m_uid);
                    s_receivingPending = null;
                    s_receivingId = ZDOID.None;
                }
            }
        }

        private static void Expire(Pending p)
        {
            // Example: at time 100 the cutoff is 70, so a key written at 65 is dropped and one
            // written at 80 stays.
            float cutoff = UnityEngine.Time.unscaledTime - ExpireSeconds;
            // Keys are gathered into a shared scratch list first, because removing from a
            // dictionary while enumerating it throws.
            s_expiredKeys.Clear();
            foreach (var kv in p.WrittenAt)
                if (kv.Value < cutoff)
                    s_expiredKeys.Add(kv.Key);
            if (s_expiredKeys.Count == 0)
                return;

            foreach (var key in s_expiredKeys)
            {
                p.Values.Remove(key);
                p.WrittenAt.Remove(key);
            }
            s_expired += s_expiredKeys.Count;

            // Dropping is counted every time, but the log line appears at most once a minute.
            if (UnityEngine.Time.unscaledTime < s_nextExpireLog)
                return;
            s_nextExpireLog = UnityEngine.Time.unscaledTime + LogIntervalSeconds;
            LoggerOptions.LogDebug($"[OwnerSafe] {s_expired} server write(s) the owner never carried within {ExpireSeconds:F0} s dropped so far: the owner's value stands from here on, a later edit of theirs is not reverted");
        }

        private static readonly List<(int, int)> s_expiredKeys = new List<(int, int)>();

        private static void PruneExpired()
        {
            // Throttled so a full table is not scanned on every write.
            if (UnityEngine.Time.unscaledTime < s_nextPrune)
                return;
            s_nextPrune = UnityEngine.Time.unscaledTime + PruneEverySeconds;

            // Objects are collected and then removed after the loop for the same enumeration
            // reason as in Expire.
            s_emptied.Clear();
            foreach (var kv in s_pending)
            {
                Expire(kv.Value);
                if (kv.Value.Values.Count == 0)
                    s_emptied.Add(kv.Key);
            }
            foreach (var id in s_emptied)
                s_pending.Remove(id);
        }

        [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
        [HarmonyPostfix]
        private static void Deserialize_Postfix(ZDO __instance)
        {
            // Only the ZDO matched in the prefix is handled, and clearing the id right away keeps
            // Keep from substituting into later Add calls.
            if (s_receivingId.IsNone() || __instance.m_uid != s_receivingId)
                return;
            s_receivingId = ZDOID.None;

            Pending p = s_receivingPending;
            s_receivingPending = null;
            if (p == null)
                return;

            // a key is acked when the incoming value equals the held one
            foreach (var key in p.Values.Keys.ToList())
            {
                object incoming;
                // A key the owner did not send this time, or sent with another value, stays held.
                if (s_received.TryGetValue(key, out incoming) && Same(incoming, p.Values[key]))
                {
                    p.Values.Remove(key);
                    p.WrittenAt.Remove(key);
                }
            }
            // With every key confirmed, the object leaves the table and counts once as acked.
            if (p.Values.Count == 0)
            {
                s_pending.Remove(__instance.m_uid);
                s_acked++;
                return;
            }

            // still held: bump the revision so the kept values go out again, at most every few seconds
            if (UnityEngine.Time.unscaledTime - p.LastReapply >= ResendEverySeconds)
            {
                // Example: with a last reapply at 10.0, the next bump happens no earlier than
                // 12.0, however often the owner sends data in between.
                p.LastReapply = UnityEngine.Time.unscaledTime;
                __instance.IncreaseDataRevision();
            }

            // One throttled summary covers substitutions, confirmations and the current table
            // size.
            if (UnityEngine.Time.unscaledTime >= s_nextLog)
            {
                s_nextLog = UnityEngine.Time.unscaledTime + LogIntervalSeconds;
                LoggerOptions.LogDebug($"[OwnerSafe] stale owner values kept off server-written keys: {s_kept}; keys confirmed by the owner: {s_acked}; objects pending: {s_pending.Count}");
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        [HarmonyPostfix]
        private static void Destroyed(ZDOID uid) { s_pending.Remove(uid); }

        /// <summary>
        /// Only the tables are emptied; counters, timers and s_receivingId keep their values.
        /// </summary>
        internal static void Clear()
        {
            s_pending.Clear();
            s_received.Clear();
        }

        private static bool Same(object a, object b)
        {
            // Byte arrays are compared element by element, because Equals on arrays compares
            // references. Other types use Equals, so floats must match exactly.
            byte[] x = a as byte[], y = b as byte[];
            if (x != null && y != null)
                return x.SequenceEqual(y);
            return object.Equals(a, b);
        }

        private sealed class Pending
        {
            /// <summary>
            /// Starts at 0, so the first unconfirmed deserialize bumps the revision at once.
            /// </summary>
            public float LastReapply;
            public readonly Dictionary<(int, int), object> Values = new Dictionary<(int, int), object>();
            // when each value was last written; the hold is capped by time
            public readonly Dictionary<(int, int), float> WrittenAt = new Dictionary<(int, int), float>();
        }

        /// <summary>
        /// One entry per held object, added by Wrote and removed on full confirmation, expiry,
        /// destruction or Clear.
        /// </summary>
        private static readonly Dictionary<ZDOID, Pending> s_pending = new Dictionary<ZDOID, Pending>();
        /// <summary>
        /// Incoming values by (type, hash) for the ZDO being deserialized, rebuilt for each
        /// Deserialize.
        /// </summary>
        private static readonly Dictionary<(int, int), object> s_received = new Dictionary<(int, int), object>();
        private static ZDOID s_receivingId = ZDOID.None;
        private static readonly List<ZDOID> s_emptied = new List<ZDOID>();
    }
}
