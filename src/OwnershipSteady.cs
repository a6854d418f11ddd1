using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Profiling;

namespace BelriRio
{
    // Ownership Steady: creature owner changes on the server arrive at clients as ZDO updates and
    // queue behind fight packets. The two keys split the work: the hysteresis slows the ping
    // balancer's idle creature moves, the idle gate skips the balancer while no two players share an
    // area and never moves a creature for ping while it is idle. Fights and the touch rule always move
    // at once. The move census runs while either key is on; the log goes to the debug-level stream.
    //
    // Hysteresis: a lower-ping player takes an idle creature only after being better by the ping margin
    // (half the margin keeps the streak) for a confirm window in a row; the same creature moving again
    // within 2 min doubles the 30 s hold (max 4 min); and within the return penalty window of a move,
    // sending it back to the player it just left needs twice the margin. A stalling owner moves at once.
    // OldWouldMove marks streaks the old 2-pass rule would already have moved, so the census shows
    // what the wait cost. Census counters are per window and reset after each line.
    //
    // Idle gate: two players share an area when their zones are <= 3 apart on x and on y. A creature's
    // data revision is sampled on each visit; a change restamps it.
    [HarmonyPatch]
    public static class OwnershipSteady
    {
        internal static void InitConfig(ConfigFile config)
        {
            ConfigHysteresis = config.Bind(Section, "Ownership Move Hysteresis", false, Cfg.Adv(
                "With 'Balance Creature Ownership' on: a lower-ping player takes an idle creature only after being better by the " +
                "ping margin for 'Ownership Move Confirm Seconds' in a row (half the margin keeps the streak), twice the margin to send " +
                "it back to the player it just left, and each repeat move within 2 min doubles the 30 s hold (max 4 min). Fights and the " +
                "touch rule are not slowed. Off = the old 2-pass rule.", null));
            ConfigConfirmSeconds = config.Bind(Section, "Ownership Move Confirm Seconds", 6f, Cfg.Adv(
                "How long a lower-ping player must stay better before an idle creature moves to them (Ownership Move Hysteresis).",
                new AcceptableValueRange<float>(2f, 60f)));
            ConfigReturnPenaltySeconds = config.Bind(Section, "Ownership Return Penalty Seconds", 120f, Cfg.Adv(
                "For this long after a move, sending the creature back to the player it came from needs twice the ping margin (Ownership Move Hysteresis).",
                new AcceptableValueRange<float>(0f, 600f)));
            ConfigIdleGate = config.Bind(Section, "Ownership Idle Gate", false, Cfg.Adv(
                "With 'Balance Creature Ownership' on: skip the balancer while no two players are close enough to share an area, and never move " +
                "a creature for ping while it is idle (not fighting and unchanged for 'Ownership Idle Seconds'). " +
                "Fights and the touch rule still move at once.", null));
            ConfigIdleSeconds = config.Bind(Section, "Ownership Idle Seconds", 10f, Cfg.Adv(
                "A creature whose owner wrote no change to it (position, rotation, any value) for this long counts as idle (Ownership Idle Gate).",
                new AcceptableValueRange<float>(3f, 120f)));
        }

        public static ConfigEntry<bool> ConfigHysteresis, ConfigIdleGate;
        public static ConfigEntry<float> ConfigConfirmSeconds, ConfigReturnPenaltySeconds, ConfigIdleSeconds;

        /// <summary>
        /// The null checks let these properties be read before InitConfig has bound the entries.
        /// </summary>
        internal static bool AnyKeyOn { get { return (ConfigHysteresis != null && ConfigHysteresis.Value) || (ConfigIdleGate != null && ConfigIdleGate.Value); } }
        internal static bool HysteresisOn { get { return ConfigHysteresis != null && ConfigHysteresis.Value; } }
        internal static bool IdleGateOn { get { return ConfigIdleGate != null && ConfigIdleGate.Value; } }

        private struct Confirm { public long Candidate; public double Since; public ushort OwnerRev; public int Passes; public bool OldWouldMove; }
        private struct Move { public long From; public double At, Hold; }
        /// <summary>
        /// ChangedAt starts at negative infinity: no change has been seen yet, so IdleBlocks treats
        /// the creature as idle until its revision moves.
        /// </summary>
        private struct Rev { public uint Last; public double ChangedAt, BlockedSince; }
        private static readonly Dictionary<ZDOID, Confirm> s_confirm = new Dictionary<ZDOID, Confirm>();
        private static readonly Dictionary<ZDOID, Move> s_moves = new Dictionary<ZDOID, Move>();
        private static readonly Dictionary<ZDOID, Rev> s_revs = new Dictionary<ZDOID, Rev>();
        private static readonly Dictionary<ZDOID, Rescue> s_rescues = new Dictionary<ZDOID, Rescue>();

        private const string Section = "10 - Server Authority";
        private const double BaseHoldSeconds = 30.0, MaxHoldSeconds = 240.0, ReflipWindowSeconds = 120.0, RescueFlipBackSeconds = 10.0;
        /// <summary>
        /// MaxTracked caps each table. When a table is full, new creatures go untracked rather than
        /// evicting others.
        /// </summary>
        private const int SharedAreaZones = 3, MaxTracked = 4096;
        private const double Report10 = 10.0, Report30 = 30.0;

        private static bool s_live;
        /// <summary>
        /// These are nesting depths rather than flags. The finalizers only decrement above zero, so
        /// a call that began while s_live was off never drives a depth negative.
        /// </summary>
        private static int s_inRelease, s_inZdoData;
        private static double s_next10, s_next30;

        private static ProfilerMarker s_pm_OsReleaseBegin;
        private static bool s_pm_OsReleaseBegin_ok;
        private static ProfilerMarker s_pm_OsReleaseEnd;
        private static bool s_pm_OsReleaseEnd_ok;

        // Census slots, print order (s_n[0]=10 s window, s_n[1]=30 s window; s_maxStale holds both).
        private enum N { Moves, MovesPing, MovesFight, MovesTouch, AvoidHyst, HeldDoubled, ReturnPenalty, AvoidIdle, PassesNoShared, PassesShared, ClaimsRemote, BalancerLanded, Rescues, RescueFlipBacks, OtherServer, Count }
        /// <summary>
        /// Every slot counts into both windows at once. Each Flush clears only its own window.
        /// </summary>
        private static readonly int[][] s_n = { new int[(int)N.Count], new int[(int)N.Count] };
        private static readonly double[] s_maxStale = new double[2];
        private static void Inc(N slot) { s_n[0][(int)slot]++; s_n[1][(int)slot]++; }
        private static void NoteStale(double seconds) { if (seconds > s_maxStale[0]) s_maxStale[0] = seconds; if (seconds > s_maxStale[1]) s_maxStale[1] = seconds; }

        internal static void Tick()
        {
            // Turning s_live off makes the patches below stop counting.
            if (!AnyKeyOn) { s_live = false; return; }
            s_live = ZNet.instance != null && ZNet.instance.IsDedicated();
            if (!s_live) return;
            double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
            // Both deadlines start at zero, so the first live Tick prints both windows at once.
            if (now >= s_next10) { s_next10 = now + Report10; Flush(0, "10 s", now); }
            if (now >= s_next30) { s_next30 = now + Report30; Flush(1, "30 s", now); }
        }

        // Balancer tick: no two candidates close on both axes means the whole ping pass is skipped.
        internal static bool SkipPassNoSharedArea(List<ZNetPeer> candidates)
        {
            if (!IdleGateOn) return false;
            int n = candidates.Count;
            // s_zones holds 128 entries. With more candidates than that, the pass always runs
            // rather than being skipped.
            if (n > s_zones.Length) return false;
            for (int i = 0; i < n; i++) s_zones[i] = ZoneSystem.GetZone(candidates[i].GetRefPos());
            for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (Math.Abs(s_zones[i].x - s_zones[j].x) <= SharedAreaZones && Math.Abs(s_zones[i].y - s_zones[j].y) <= SharedAreaZones)
                { Inc(N.PassesShared); return false; }
            Inc(N.PassesNoShared);
            return true;
        }

        // Revision stream: records when a creature's data revision last changed.
        internal static void NoteVisit(ZDO zdo, double now)
        {
            if (!IdleGateOn) return;
            uint rev = zdo.DataRevision;
            Rev st;
            if (s_revs.TryGetValue(zdo.m_uid, out st))
            {
                // ChangedAt moves only when the revision differs, so repeated visits do not make
                // an unchanged creature look busy.
                if (st.Last == rev) return;
                st.Last = rev; st.ChangedAt = now;
                s_revs[zdo.m_uid] = st;
            }
            else if (s_revs.Count < MaxTracked)
            {
                s_revs[zdo.m_uid] = new Rev { Last = rev, ChangedAt = double.NegativeInfinity, BlockedSince = 0.0 };
            }
        }

        // Hold for a zdo that moved recently; a recent move doubles it.
        internal static double HoldSeconds(ZDOID id, double baseHold, double now)
        {
            Move m;
            // A doubled hold only counts inside the reflip window; after that the base hold
            // applies again.
            if (!HysteresisOn || !s_moves.TryGetValue(id, out m) || now - m.At >= ReflipWindowSeconds) return baseHold;
            return m.Hold > baseHold ? m.Hold : baseHold;
        }

        internal static void NoteHeldByDoubledHold() { Inc(N.HeldDoubled); }

        // Ping rung of the balancer: the lower-ping candidate must stay better by the margin (twice the
        // margin if it would return the creature to where it just came from), keeping the streak at half
        // that margin, throughout the confirm window; a candidate or owner change restarts it, and a
        // stalling owner clears the whole wait. true = move now.
        internal static bool ConfirmPingMove(ZDO zdo, ZNetPeer fastest, float fastestRtt, float ownerRtt, int marginMs, bool ownerStalling, double now)
        {
            ZDOID id = zdo.m_uid;
            Confirm c;
            bool have = s_confirm.TryGetValue(id, out c);
            if (fastest == null)
            {
                if (have) Drop(id, c, now);
                return false;
            }
            float gap = ownerRtt - fastestRtt;                   // NaN comparisons are false, same as the plain rule
            float neededMargin = marginMs;
            Move m;
            // The return penalty applies only when the fastest player is the owner this creature
            // last moved from. It lasts the configured window, or 120 s before the config is
            // bound.
            if (s_moves.TryGetValue(id, out m) && m.From == fastest.m_uid && now - m.At < (ConfigReturnPenaltySeconds != null ? ConfigReturnPenaltySeconds.Value : 120f))
            {
                neededMargin *= 2f; // pulling it back to the player it just left
            }
            // Example: margin 50 ms, doubled to 100 ms for a return. A gap of 70 ms keeps the
            // streak alive but never moves the creature; a gap over 100 ms moves it once the
            // window has passed.
            bool plainBetter = ownerStalling || gap > marginMs;  // better at all = would the old 2-pass rule have moved it
            bool passesNow = ownerStalling || gap > neededMargin; // better by the needed margin
            bool halfBetter = ownerStalling || gap > neededMargin * 0.5f;
            // The streak continues only for the same candidate and an unchanged owner revision.
            // Any other owner write starts it over.
            if (have && c.Candidate == fastest.m_uid && c.OwnerRev == zdo.OwnerRevision && halfBetter)
            {
                c.Passes++;
                if (plainBetter && c.Passes >= 2) c.OldWouldMove = true; // the old rule would have moved it by now
                double confirm = ConfigConfirmSeconds != null ? ConfigConfirmSeconds.Value : 6f;
                s_confirm[id] = c;
                // A move needs both the full window and the full margin on this very sample. A
                // sample between half and full margin keeps the streak but does not move.
                return now - c.Since >= confirm && passesNow;
            }
            if (have) Drop(id, c, now);                          // lost the edge: restart from this sample
            // Without a return penalty the needed margin equals the plain margin, so this counts
            // only samples that the doubled margin held back.
            if (plainBetter && !passesNow) Inc(N.ReturnPenalty);
            // While 4096 streaks are tracked, no new streak starts, so an untracked creature does
            // not move for ping.
            if (!passesNow || s_confirm.Count >= MaxTracked) return false;
            s_confirm[id] = new Confirm { Candidate = fastest.m_uid, Since = now, OwnerRev = zdo.OwnerRevision, Passes = 1 };
            return false;
        }

        private static void Drop(ZDOID id, Confirm c, double now)
        {
            s_confirm.Remove(id);
            NoteStale(now - c.Since);
            if (c.OldWouldMove) Inc(N.AvoidHyst);
        }

        // Idle gate: busy (fight / touch) always moves; a creature that changed recently moves too.
        // true = hold this ping move.
        internal static bool IdleBlocks(ZDO zdo, string busy, double now)
        {
            if (!IdleGateOn || busy != null) return false;
            double idle = ConfigIdleSeconds != null ? ConfigIdleSeconds.Value : 10f;
            Rev st;
            s_revs.TryGetValue(zdo.m_uid, out st);
            // A creature never sampled keeps the default ChangedAt of 0. It counts as idle, but no
            // blocked stretch is timed for it.
            bool changed = st.ChangedAt != 0.0;
            if (changed && now - st.ChangedAt < idle)
            {
                // Example: blocked at 100 s and changed at 130 s records 30 s of staleness.
                if (st.BlockedSince > 0.0) { NoteStale(now - st.BlockedSince); st.BlockedSince = 0.0; s_revs[zdo.m_uid] = st; } // the change ends the blocked stretch
                return false;
            }
            if (changed && st.BlockedSince <= 0.0) { st.BlockedSince = now; s_revs[zdo.m_uid] = st; }
            Inc(N.AvoidIdle);
            return true;
        }

        // Every balancer move: the census and the move records.
        internal static void NoteMove(ZDOID id, long from, long to, bool forFight, bool touch, double now)
        {
            if (!AnyKeyOn) return;
            Confirm c;
            // A move ends any waiting streak, and the time it waited counts as staleness.
            if (s_confirm.TryGetValue(id, out c)) { NoteStale(now - c.Since); s_confirm.Remove(id); }
            Inc(N.Moves);
            Inc(forFight ? N.MovesFight : touch ? N.MovesTouch : N.MovesPing);
            if (!HysteresisOn) return; // move records only feed the hysteresis
            double hold = BaseHoldSeconds;
            Move prev;
            // Repeat moves inside 120 s double the hold: 30, 60, 120, 240, then 240 again.
            if (s_moves.TryGetValue(id, out prev) && now - prev.At < ReflipWindowSeconds) hold = Math.Min(prev.Hold * 2.0, MaxHoldSeconds);
            // An existing record is always updated, even when the table is full; only new
            // creatures are refused.
            if (s_moves.Count < MaxTracked || s_moves.ContainsKey(id)) s_moves[id] = new Move { From = from, At = now, Hold = hold };
            s_confirm.Remove(id); // any move resets the streak
        }

        // Drops candidates whose zdo is gone or that waited past 10 min, moves past their windows,
        // revisions of gone zdos and old rescues.
        internal static void Prune(ZDOMan zdoMan, double now)
        {
            // When everything is empty there is nothing to prune, and no ZDO lookups are made.
            if (s_confirm.Count == 0 && s_moves.Count == 0 && s_revs.Count == 0 && s_rescues.Count == 0) return;
            s_stale.Clear();
            // Streaks waiting longer than 600 s are dropped even if their creature still exists.
            foreach (KeyValuePair<ZDOID, Confirm> p in s_confirm) if (zdoMan.GetZDO(p.Key) == null || now - p.Value.Since > 600.0) s_stale.Add(p.Key);
            foreach (ZDOID id in s_stale) s_confirm.Remove(id);
            s_stale.Clear();
            // A move record serves both the hold and the return penalty, so it lives for the
            // longer of the two windows.
            foreach (KeyValuePair<ZDOID, Move> p in s_moves) if (now - p.Value.At >= Math.Max(ReflipWindowSeconds, ConfigReturnPenaltySeconds != null ? ConfigReturnPenaltySeconds.Value : 120f)) s_stale.Add(p.Key);
            foreach (ZDOID id in s_stale) s_moves.Remove(id);
            s_stale.Clear();
            foreach (KeyValuePair<ZDOID, Rev> p in s_revs) if (zdoMan.GetZDO(p.Key) == null) s_stale.Add(p.Key);
            foreach (ZDOID id in s_stale) s_revs.Remove(id);
            PruneRescues(now);
        }

        private static void PruneRescues(double now)
        {
            s_stale.Clear();
            foreach (KeyValuePair<ZDOID, Rescue> p in s_rescues) if (now - p.Value.At > RescueFlipBackSeconds) s_stale.Add(p.Key);
            foreach (ZDOID id in s_stale) s_rescues.Remove(id);
        }

        internal static void OnShutdown()
        {
            s_confirm.Clear(); s_moves.Clear(); s_revs.Clear(); s_rescues.Clear();
            s_inRelease = 0; s_inZdoData = 0; s_live = false;
            for (int w = 0; w < 2; w++) { Array.Clear(s_n[w], 0, s_n[w].Length); s_maxStale[w] = 0.0; }
        }

        // Context tracking: which server call an owner change happens inside.

        [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void ReleaseBegin() { using (ObberioPm.Auto(ref s_pm_OsReleaseBegin, ref s_pm_OsReleaseBegin_ok, "OBBERIO OwnershipSteady.ReleaseBegin")) { if (s_live) s_inRelease++; } }

        /// <summary>
        /// A finalizer rather than a postfix, so the depth also unwinds when the release pass
        /// throws.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
        [HarmonyFinalizer]
        static void ReleaseEnd() { using (ObberioPm.Auto(ref s_pm_OsReleaseEnd, ref s_pm_OsReleaseEnd_ok, "OBBERIO OwnershipSteady.ReleaseEnd")) { if (s_inRelease > 0) s_inRelease--; } }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void ZdoDataBegin() { if (s_live) s_inZdoData++; }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyFinalizer]
        static void ZdoDataEnd() { if (s_inZdoData > 0) s_inZdoData--; }

        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
        [HarmonyPrefix]
        static void OwnerBefore(ZDO __instance, out long __state) { __state = s_live ? __instance.GetOwner() : 0L; }

        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
        [HarmonyPostfix]
        static void OwnerAfter(ZDO __instance, long uid, long __state)
        {
            // Changes to or from no owner, and writes that keep the same owner, are not moves.
            if (__state == 0L || uid == 0L || __state == uid) return;
            try { Observe(__instance, __state, uid); }
            catch (Exception e) { LoggerOptions.LogDebug("[OwnershipSteady] census threw " + e.GetType().Name + ": " + e.Message + "; ownership itself is untouched."); }
        }

        private static void Observe(ZDO zdo, long from, long to)
        {
            // Incoming ZDO data is checked first, so a client claim arriving during a release pass
            // counts as a claim.
            if (s_inZdoData > 0) // an owner change carried by incoming ZDO data
            {
                if (CreatureOwnership.IsPendingTarget(zdo.m_uid, to)) Inc(N.BalancerLanded); // a balancer move reaching its target
                else Inc(N.ClaimsRemote);
                return;
            }
            if (s_inRelease > 0) // vanilla release pass
            {
                Inc(N.Rescues);
                double now = UnityEngine.Time.realtimeSinceStartupAsDouble;
                Rescue p;
                // Counts a creature that the release pass sends straight back to where it came
                // from within 10 s.
                if (s_rescues.TryGetValue(zdo.m_uid, out p) && p.From == to && p.To == from && now - p.At <= RescueFlipBackSeconds) Inc(N.RescueFlipBacks);
                // Prune before refusing, so a full table can still record this rescue once old
                // entries have aged out.
                if (s_rescues.Count >= MaxTracked) PruneRescues(now);
                if (s_rescues.Count < MaxTracked) s_rescues[zdo.m_uid] = new Rescue { From = from, To = to, At = now };
                return;
            }
            Inc(N.OtherServer);
        }

        private struct Rescue { public long From; public long To; public double At; }

        private static void Flush(int w, string label, double now)
        {
            int[] n = s_n[w];
            double stale = s_maxStale[w];
            // Only the 10 s window adds the age of streaks still waiting.
            if (w == 0 && s_confirm.Count > 0)
            {
                // Candidates still waiting count toward the 10 s window's staleness.
                foreach (KeyValuePair<ZDOID, Confirm> p in s_confirm)
                {
                    double age = now - p.Value.Since;
                    if (age > stale) stale = age;
                }
            }
            if (LoggerOptions.DebugEnabled)
            {
                bool any = false;
                for (int i = 0; i < n.Length; i++) if (n[i] != 0) { any = true; break; }
                // A window with no counts and no staleness prints nothing.
                if (any || stale > 0.0)
                {
                    StringBuilder sb = new StringBuilder(320);
                    sb.Append("[OwnershipSteady] last ").Append(label)
                      .Append(": balancer moves ").Append(n[(int)N.Moves])
                      .Append(" (ping ").Append(n[(int)N.MovesPing])
                      .Append(", fight ").Append(n[(int)N.MovesFight])
                      .Append(", touch ").Append(n[(int)N.MovesTouch])
                      .Append("), landed ").Append(n[(int)N.BalancerLanded])
                      .Append("; avoided by hysteresis ").Append(n[(int)N.AvoidHyst])
                      .Append(" (return penalty ").Append(n[(int)N.ReturnPenalty])
                      .Append(", passes held past 30 s ").Append(n[(int)N.HeldDoubled])
                      .Append("); avoided by idle gate ").Append(n[(int)N.AvoidIdle])
                      .Append(", passes skipped (no shared area) ").Append(n[(int)N.PassesNoShared])
                      .Append(" of ").Append(n[(int)N.PassesNoShared] + n[(int)N.PassesShared])
                      .Append("; max staleness ").Append(stale.ToString("F1")).Append(" s")
                      .Append("; passed straight through: client claims ").Append(n[(int)N.ClaimsRemote])
                      .Append(", fight/touch moves ").Append(n[(int)N.MovesFight] + n[(int)N.MovesTouch])
                      .Append("; vanilla release-pass moves ").Append(n[(int)N.Rescues])
                      .Append(" (flip-backs <= 10 s ").Append(n[(int)N.RescueFlipBacks])
                      .Append("), other server moves ").Append(n[(int)N.OtherServer])
                      .Append("; tracked ").Append(s_confirm.Count).Append('/').Append(s_moves.Count).Append('/').Append(s_revs.Count).Append('.');
                    LoggerOptions.LogDebug(sb.ToString());
                }
            }
            // Counters are cleared even when debug logging is off, so a window never carries
            // counts into the next.
            Array.Clear(n, 0, n.Length);
            s_maxStale[w] = 0.0;
        }

        private static readonly List<ZDOID> s_stale = new List<ZDOID>();
        private static readonly Vector2s[] s_zones = new Vector2s[128];
    }
}
