/*
 * Keeps a creature's fight going when network ownership of it moves between players, using Harmony
 * patches on the game's networking and AI. A prefix and postfix pair on ZDO.SetOwnerInternal
 * records each owner change in s_lost or s_gained with a timestamp. The hit, stagger and heal
 * prefixes read those tables to forward events to the new owner, drop repeats, or hold events that
 * arrive before this machine knows it owns the creature. The old owner also sends a versioned
 * fight-state packet over a routed RPC, which the new owner applies at once or parks until the
 * creature's first AI update, where held events are flushed too. A LateUpdate postfix smooths
 * sudden jumps of the drawn model for creatures run elsewhere, prunes the tables and writes a
 * periodic debug report; all tables are bounded in size and cleared when the network starts or
 * shuts down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace BelriRio;

[HarmonyPatch]
public static class FightHandoff
{
        public static ConfigEntry<bool> ConfigForwardHits;
        public static ConfigEntry<bool> ConfigCarryState;
        public static ConfigEntry<bool> ConfigEase;

        /// <summary>
        /// Set only by MarkAttached, after checking that the owner-change postfix really is patched
        /// in; OwnerBefore and RPC_State do nothing while it is false.
        /// </summary>
        internal static bool On;

        /// <summary>
        /// Name under which RPC_State is registered in OnZNetStart. The version byte is written
        /// first by SendState and checked first by TryRead, so a packet laid out any other way is
        /// rejected before its fields are read.
        /// </summary>
        private const string StateRpc = "OBBERIO_FightState";
        private const byte StateVersion = 1;

        /// <summary>
        /// All ages below are measured against Time.realtimeSinceStartupAsDouble, so they keep
        /// running while game time is scaled or paused.
        /// </summary>
        private const double WindowSeconds = 3.0;
        private const double HoldSeconds = 2.0;
        private const double StateWaitSeconds = 2.0;
        private const double FingerprintSeconds = 3.0;
        private const double PruneEverySeconds = 0.5;
        private const double ReportSeconds = 10.0;
        /// <summary>
        /// Caps on every table, so a burst of owner changes or packets costs bounded memory and
        /// time; when a table is full, new entries are counted and dropped rather than evicting old
        /// ones.
        /// </summary>
        private const int MaxTracked = 256;
        private const int MaxHeld = 64;
        private const int MaxHeldPerObject = 16;
        private const int MaxParked = 32;
        private const int FingerprintSlots = 128;
        private const int MaxStatesPerSecond = 32;
        private const int MaxChargeName = 64;
        private const int FixedStateBytes = 87;
        private const int MaxStateBytes = 281;
        private const float MaxCarriedAge = 3600f;
        private const float MaxCarriedTimer = 600f;
        private const float MaxCarriedPush = 200f;
        private const float AdoptMaxMeters = 60f;
        private const double EaseWindowSeconds = 1.5;
        private const float EaseTauSeconds = 0.05f;
        private const float PopMeters = 0.5f;
        private const float TeleportMeters = 8f;
        private const int MaxEases = 32;
        /// <summary>
        /// Bits of FightState.Flags. Apply acts on the monster and humanoid parts only when the
        /// sender set the matching bit; the attack and stagger bits are sent but not read back when
        /// applying.
        /// </summary>
        private const byte FlagMonster = 1;
        private const byte FlagHumanoid = 2;
        private const byte FlagInAttack = 4;
        private const byte FlagStaggering = 8;

        // Verification of the ease, on this machine only (nothing is sent).
        public static ConfigEntry<bool> ConfigVerifyEase;
        /// <summary>
        /// Verification tallies filled by VerifyEnd, printed and zeroed by Report.
        /// </summary>
        private static int s_vConverged;
        private static int s_vSnapGained;
        private static int s_vSnapDead;        // left for good mid-flight
        private static int s_vSnapWindow;      // still moving when the window said stop
        private static int s_vForeign;
        private static float s_vMaxResidual;
        private const float ConvergedMeters = 0.01f;    // under 1 cm is converged
        private const float ForeignMoveMeters = 0.001f; // writes should land exactly; 1 mm catches
                                                        // anything else without tripping on rounding

        private static bool VerifyEaseOn() { return ConfigVerifyEase != null && ConfigVerifyEase.Value; }

        // How an eased object's smoothing left off.
        private const int EndDone = 0, EndGained = 1, EndDead = 2;

        /// <summary>
        /// Classifies how one smoothing ended. The model counts as converged if its remaining
        /// offset is under 1 cm; otherwise the end is a snap, counted by reason (gained ownership,
        /// death or lost object, or window end) and the largest leftover distance is kept.
        /// </summary>
        private static void VerifyEnd(ref Ease e, int why)
        {
            if (!VerifyEaseOn()) return;
            float residual = e.Offset.magnitude;
            if (residual < ConvergedMeters) s_vConverged++;
            else
            {
                if (why == EndGained) s_vSnapGained++;
                else if (why == EndDead) s_vSnapDead++;
                else s_vSnapWindow++;
                if (residual > s_vMaxResidual) s_vMaxResidual = residual;
            }
            // Anything moving the model between the smoothing's writes means another writer is in there.
            if (e.Moved && e.Visual != null)
            {
                var current = e.Visual.localPosition;
                // LastSet is the position this code wrote last frame, so any difference larger
                // than 1 mm means something else changed the model after that write.
                if ((current - e.LastSet).sqrMagnitude > ForeignMoveMeters * ForeignMoveMeters) s_vForeign++;
            }
            // Marks the report as due, so the new tallies are printed on the next report tick.
            s_dirty = true;
        }

        /// <summary>
        /// Keyed by object id: s_lost holds creatures this machine gave away (Peer is the new
        /// owner), s_gained those it took over (Peer is the previous owner). Entries older than
        /// WindowSeconds are pruned every half second.
        /// </summary>
        private static readonly Dictionary<ZDOID, Edge> s_lost = new();
        private static readonly Dictionary<ZDOID, Edge> s_gained = new();
        /// <summary>
        /// Scratch list reused by PruneEdges, because a Dictionary cannot have keys removed while
        /// it is being enumerated.
        /// </summary>
        private static readonly List<ZDOID> s_stale = new();

        /// <summary>
        /// Two ring buffers of recent event fingerprints: one for events forwarded away, one for
        /// events applied here as new owner. Each overwrites its oldest slot when full.
        /// </summary>
        private static readonly Fp[] s_forwardRing = new Fp[FingerprintSlots];
        private static readonly Fp[] s_appliedRing = new Fp[FingerprintSlots];
        /// <summary>
        /// Unordered arrays filled from index 0 up to their count; removal swaps the last live
        /// entry into the freed slot and clears the old last slot.
        /// </summary>
        private static readonly Held[] s_held = new Held[MaxHeld];
        private static readonly Parked[] s_parked = new Parked[MaxParked];
        private static readonly Ease[] s_eases = new Ease[MaxEases];

        /// <summary>
        /// One owner change. AiRan records whether the creature has already had its first AI update
        /// under the new owner, which decides whether carried state is applied as-is or merged.
        /// </summary>
        private struct Edge { public long Peer; public double At; public bool AiRan; }
        /// <summary>
        /// A remembered event: which object, its fingerprint, and when it was seen.
        /// </summary>
        private struct Fp { public ZDOID Id; public int Hash; public double At; }

        /// <summary>
        /// An event that reached this machine before the owner change did, kept with everything
        /// needed to replay it through the game's own RPC handler later.
        /// </summary>
        private struct Held
        {
                public ZDOID Id;
                public Kind Kind;
                public long Sender;
                public double At;
                public HitData Hit;
                public Vector3 Dir;
                public float Hp;
                public bool ShowText;
        }

        /// <summary>
        /// Next slot to write in each fingerprint ring.
        /// </summary>
        private static int s_forwardNext, s_appliedNext;
        private static int s_heldCount, s_parkedCount, s_easeCount;
        /// <summary>
        /// s_nextPrune and s_nextReport are realtime deadlines checked in AfterLateUpdate.
        /// s_stateWindowStart and s_statesThisSecond make up the one-second window for the outgoing
        /// state rate cap.
        /// </summary>
        private static double s_nextPrune, s_nextReport;
        private static double s_stateWindowStart;
        private static int s_statesThisSecond;
        /// <summary>
        /// Set whenever something worth reporting happens; Report clears it, and AfterLateUpdate
        /// skips its work while it is false and every table is empty.
        /// </summary>
        private static bool s_dirty;
        private static float s_nextWarn;

        // Counters, reset every 10 s when debugging.
        private static int s_fwdDamage, s_fwdStagger, s_fwdHeal, s_fwdLoopSkipped;
        private static int s_dedupedAtOwner, s_heldTotal, s_heldFull, s_heldApplied, s_heldExpired;
        private static int s_heldWrongSender;
        private static int s_stateSent, s_stateSkippedIdle, s_stateRateCapped;
        private static int s_stateAppliedEarly, s_stateAppliedLate, s_stateParked;
        private static int s_stateRejected, s_stateExpired;
        private static int s_lostEdges, s_gainedEdges, s_observerEdges;
        private static int s_easeStarted, s_easePops, s_easeTeleports, s_easeDone, s_easeFull;
        private static string s_lastReject;
        private static float s_maxPop;

        /// <summary>
        /// Harmony field references into the game's private fields, read and written directly;
        /// reads and writes go straight to the live object.
        /// </summary>
        private static readonly FieldRef<Character, ZNetView> s_charView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly FieldRef<Character, GameObject> s_visual =
            AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
        private static readonly FieldRef<Character, float> s_staggerDamage =
            AccessTools.FieldRefAccess<Character, float>("m_staggerDamage");
        private static readonly FieldRef<Character, Vector3> s_push =
            AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");
        private static readonly FieldRef<Character, float> s_backstabTime =
            AccessTools.FieldRefAccess<Character, float>("m_backstabTime");
        private static readonly FieldRef<BaseAI, ZNetView> s_aiView =
            AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
        private static readonly FieldRef<BaseAI, float> s_sinceHurt =
            AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        private static readonly FieldRef<BaseAI, string> s_charging =
            AccessTools.FieldRefAccess<BaseAI, string>("m_charging");
        private static readonly FieldRef<MonsterAI, Character> s_target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly FieldRef<MonsterAI, Vector3> s_lastKnown =
            AccessTools.FieldRefAccess<MonsterAI, Vector3>("m_lastKnownTargetPos");
        private static readonly FieldRef<MonsterAI, bool> s_beenAt =
            AccessTools.FieldRefAccess<MonsterAI, bool>("m_beenAtLastPos");
        private static readonly FieldRef<MonsterAI, float> s_sinceAttacking =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
        private static readonly FieldRef<MonsterAI, float> s_sinceSensed =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
        private static readonly FieldRef<MonsterAI, float> s_updateTargetTimer =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
        private static readonly FieldRef<Humanoid, float> s_sinceLastAttack =
            AccessTools.FieldRefAccess<Humanoid, float>("m_timeSinceLastAttack");
        /// <summary>
        /// Open delegates for the game's private RPC handlers, used by FlushHeld to replay held
        /// events locally without a network round trip.
        /// </summary>
        private static readonly Action<Character, long, HitData> s_rpcDamage =
            Del<Action<Character, long, HitData>>(AccessTools.Method(typeof(Character), "RPC_Damage"));
        private static readonly Action<Character, long, Vector3> s_rpcStagger =
            Del<Action<Character, long, Vector3>>(AccessTools.Method(typeof(Character), "RPC_Stagger"));
        private static readonly Action<Character, long, float, bool> s_rpcHeal =
            Del<Action<Character, long, float, bool>>(AccessTools.Method(typeof(Character), "RPC_Heal"));

        /// <summary>
        /// Returns null if the method was not found or the delegate could not be bound, so a
        /// missing handler only disables replay of that event kind instead of failing at type load.
        /// </summary>
        private static T Del<T>(MethodInfo m) where T : Delegate
        {
                try { return m == null ? null : AccessTools.MethodDelegate<T>(m); }
                catch { return null; }
        }

        // ------------------------------------------------------------------
        // Configuration and shutdown
        // ------------------------------------------------------------------

        public static void InitConfig(ConfigFile config)
        {
                // Binds the four settings. All default to off, so nothing here changes behaviour
                // until a player turns an option on.
                ConfigForwardHits = config.Bind("04 - Networking", "Hand-off Forward Fight Hits",
                    false, Cfg.Adv("For 3 s after a creature changes owner (any cause), hits, staggers and heals "
                    + "that still reach the old owner are passed to the new owner once, and the new owner keeps "
                    + "ones that arrive before it knows it owns the creature. Needs OBBERIO with this on at both "
                    + "players; with it off at either end, hits in that window are lost as in vanilla."));
                ConfigCarryState = config.Bind("04 - Networking", "Hand-off Carry Fight State",
                    false, Cfg.Adv("When a creature changes owner, the old owner sends its stagger build-up, "
                    + "knockback, attack timers, target and charge state to the new owner, so the creature "
                    + "carries on its attack, stagger and chase instead of starting over. Needs OBBERIO with this "
                    + "on at both players."));
                ConfigEase = config.Bind("04 - Networking", "Hand-off Ease Shown Position",
                    false, Cfg.Adv("When a creature you do not run changes owner, a sudden jump in where it is "
                    + "drawn is smoothed out over a few frames. Only the drawn model moves; where the creature "
                    + "really is (hits, collisions, the world data) is untouched. Works on its own on your game."));
                ConfigVerifyEase = config.Bind("04 - Networking", "Verify Hand-off Ease", false,
                    Cfg.Adv("Testing aid for Hand-off Ease Shown Position: counts whether each smoothing ended "
                    + "with the drawn model back in place (under 1 cm) or had to snap, and whether anything else "
                    + "moved the model meanwhile. In the hand-off Debug report."));
                // s_anyKey caches whether any of the three main options is on, so the owner-change
                // prefix can bail out cheaply; it is refreshed on every change and once after
                // binding.
                ConfigForwardHits.SettingChanged += (_, __) => RefreshAnyKey();
                ConfigCarryState.SettingChanged += (_, __) => RefreshAnyKey();
                ConfigEase.SettingChanged += (_, __) => RefreshAnyKey();
                RefreshAnyKey();
        }

        private static void RefreshAnyKey() { s_anyKey = AnyKeyOn(); }
        internal static bool AnyKeyOn()
        {
                return (ConfigForwardHits != null && ConfigForwardHits.Value)
                    || (ConfigCarryState != null && ConfigCarryState.Value)
                    || (ConfigEase != null && ConfigEase.Value);
        }

        private static bool ForwardOn() { return ConfigForwardHits != null && ConfigForwardHits.Value; }
        private static bool CarryOn() { return ConfigCarryState != null && ConfigCarryState.Value; }
        /// <summary>
        /// Never on a dedicated server, since nothing is drawn there.
        /// </summary>
        private static bool EaseOn()
        {
                return ConfigEase != null && ConfigEase.Value && !ServerClientUtils.ZNetIsDedicated();
        }

        // On only when this class's owner-change postfix is actually patched in.
        internal static void MarkAttached()
        {
                // Looks through the patch info of SetOwnerInternal for a postfix declared in this
                // class; with none, every feature stays off even if its setting is on, because no
                // owner change would ever be recorded.
                On = false;
                foreach (var p in Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDO), "SetOwnerInternal"))
                    ?.Postfixes ?? new ReadOnlyCollection<Patch>(Array.Empty<Patch>()))
                        if (p.PatchMethod != null && p.PatchMethod.DeclaringType == typeof(FightHandoff)) On = true;
                LoggerOptions.LogDebug($"[FightHandoff] attached={On}: forward hits {ForwardOn()}, "
                    + $"carry state {CarryOn()}, ease shown position {ConfigEase != null && ConfigEase.Value}"
                    + (ServerClientUtils.ZNetIsDedicated() ? " (dedicated: ease never runs, nothing is drawn here)" : ""));
        }

        /// <summary>
        /// Starts each session with empty tables and registers the state RPC. Without registration,
        /// packets sent by the old owner would not reach RPC_State.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Start"), HarmonyPostfix]
        private static void OnZNetStart()
        {
                ClearAll();
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<ZPackage>(StateRpc, RPC_State);
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown"), HarmonyPostfix]
        private static void OnZNetShutdown()
        {
                ClearAll();
        }

        private static void ClearAll()
        {
                // Restore the shown positions first, or the (shared) models stay offset after leaving a game.
                for (int i = 0; i < s_easeCount; i++) Restore(ref s_eases[i]);
                // After the loop, every eased model has been put back, so the entries can be
                // dropped wholesale.
                Array.Clear(s_eases, 0, s_eases.Length); s_easeCount = 0;
                s_lost.Clear(); s_gained.Clear();
                Array.Clear(s_held, 0, s_held.Length); s_heldCount = 0;
                Array.Clear(s_parked, 0, s_parked.Length); s_parkedCount = 0;
                Array.Clear(s_forwardRing, 0, s_forwardRing.Length);
                Array.Clear(s_appliedRing, 0, s_appliedRing.Length);
        }

        // ------------------------------------------------------------------
        // Owner changes (ZDO.SetOwnerInternal)
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal"), HarmonyPrefix]
        private static void OwnerBefore(ZDO __instance, out long __state)
        {
                // Captures the owner before the change. A captured 0 tells the postfix to skip,
                // either because the features are off or because the object had no owner before.
                __state = 0;
                if (!On || !s_anyKey) return;
                __state = __instance.GetOwner();
        }

        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal"), HarmonyPostfix]
        private static void OwnerAfter(ZDO __instance, long uid, long __state)
        {
                // Acts only on a real hand-off between two non-zero owners; a first assignment, a
                // release to 0 or a repeat of the same owner is ignored. Exceptions are logged and
                // swallowed so the game's own owner change is never disturbed.
                if (__state == 0 || uid == 0 || __state == uid) return;
                try { OnOwnerChanged(__instance, __state, uid); }
                catch (Exception ex) { Warn("owner change", ex); }
        }

        /// <summary>
        /// Decides this machine's role in the change. Losing registers forwarding, sends state and
        /// starts easing; gaining registers the edge and stops any easing; a third party only
        /// eases.
        /// </summary>
        private static void OnOwnerChanged(ZDO zdo, long prev, long next)
        {
                var me = ZDOMan.GetSessionID();
                bool lost = prev == me, gained = next == me;
                // A third party has nothing to do unless easing is on.
                if (!lost && !gained && !EaseOn()) return;

                var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (view == null) return;
                var c = view.GetComponent<Character>();
                // Only creatures that are spawned here and are not players are handled.
                if (c == null || c is Player) return; // players keep the vanilla warp

                double now = Time.realtimeSinceStartupAsDouble;
                var id = zdo.m_uid;
                s_dirty = true;

                if (lost)
                {
                        s_lostEdges++;
                        if (ForwardOn())
                        {
                                // When the table is full, stale entries are pruned first; if it is
                                // still full, this change is not tracked and later hits for it are
                                // not forwarded.
                                if (s_lost.Count >= MaxTracked) PruneEdges(s_lost, now, WindowSeconds);
                                if (s_lost.Count < MaxTracked)
                                        s_lost[id] = new Edge { Peer = next, At = now };
                        }
                        // Sent straight away, so it usually arrives before or with the new owner's
                        // first AI update.
                        if (CarryOn()) SendState(c, id, next, now);
                        if (EaseOn()) StartEase(c, now);
                        if (LoggerOptions.DebugEnabled && s_lostEdges <= 3)
                                LoggerOptions.LogDebug($"[FightHandoff] lost {c.name} {id} to {next}: forwarding "
                                    + $"for {WindowSeconds:F0} s={ForwardOn()}, state sent={CarryOn()}");
                }
                else if (gained)
                {
                        s_gainedEdges++;
                        // Always registered, whatever the settings, because deduplication, held
                        // events and received state all need to know who the previous owner was.
                        if (s_gained.Count >= MaxTracked) PruneEdges(s_gained, now, WindowSeconds);
                        if (s_gained.Count < MaxTracked)
                                s_gained[id] = new Edge { Peer = prev, At = now };
                        // This machine now moves the creature itself, so any offset on its model
                        // is put back exactly.
                        RemoveEase(c); // we drive it now, nothing to smooth
                }
                else
                {
                        // Neither side of the change: the creature was and still is run elsewhere,
                        // but its drawn position may jump as the new owner's updates arrive.
                        s_observerEdges++;
                        StartEase(c, now);
                }
        }

        // ------------------------------------------------------------------
        // Forwarding hits (prefixes on RPC_Damage / RPC_Stagger / RPC_Heal)
        // ------------------------------------------------------------------

        private enum Kind : byte { Damage = 0, Stagger = 1, Heal = 2 }

        /// <summary>
        /// Damage entry point. It follows the same convention as the prefixes below: true lets the
        /// game's RPC_Damage run, false stops it. A null hit and any exception both fall back to
        /// the game's handling.
        /// </summary>
        internal static bool OnDamage(Character c, long sender, HitData hit)
        {
                if (!ForwardOn() || hit == null) return true;
                try { return Route(c, Kind.Damage, sender, hit, Vector3.zero, 0f, false); }
                catch (Exception ex) { Warn("RPC_Damage", ex); return true; }
        }

        /// <summary>
        /// Stagger carries no HitData, so only its direction and sender reach the fingerprint.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Stagger"), HarmonyPrefix]
        private static bool BeforeStagger(Character __instance, long sender, Vector3 forceDirection)
        {
                if (!ForwardOn()) return true;
                try { return Route(__instance, Kind.Stagger, sender, null, forceDirection, 0f, false); }
                catch (Exception ex) { Warn("RPC_Stagger", ex); return true; }
        }

        /// <summary>
        /// Heals are forwarded like the others but never deduplicated, because two identical heals
        /// can both be genuine.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Heal"), HarmonyPrefix]
        private static bool BeforeHeal(Character __instance, long sender, float hp, bool showText)
        {
                if (!ForwardOn()) return true;
                try { return Route(__instance, Kind.Heal, sender, null, Vector3.zero, hp, showText); }
                catch (Exception ex) { Warn("RPC_Heal", ex); return true; }
        }

        // false = skip the vanilla method for this event.
        private static bool Route(Character c, Kind kind, long sender, HitData hit,
                Vector3 dir, float hp, bool showText)
        {
                // Covers three cases in order. If this machine owns the creature, it drops
                // repeats. If it gave the creature away recently, it forwards the event to the new
                // owner. If the event comes from the current owner before the change is known
                // here, it holds the event.
                if (c is Player) return true;
                var view = s_charView(c);
                if (view == null || !view.IsValid()) return true;

                var zdo = view.GetZDO();
                var id = zdo.m_uid;
                var me = ZDOMan.GetSessionID();

                if (zdo.IsOwner())
                {
                        // Ours now, applied once. Heals are never deduplicated.
                        if (sender == 0 || sender == me || kind == Kind.Heal || s_gained.Count == 0) return true;
                        // Deduplication applies only to creatures gained within the last
                        // WindowSeconds; outside that, every event passes.
                        if (!s_gained.TryGetValue(id, out var edge)) return true;
                        double now0 = Time.realtimeSinceStartupAsDouble;
                        if (now0 - edge.At > WindowSeconds) return true;
                        // The same event can arrive twice, directly and forwarded by the old
                        // owner. The first copy is remembered in the applied ring and runs; a
                        // second copy with the same fingerprint within FingerprintSeconds is
                        // dropped.
                        int fp = Fingerprint(id, kind, sender, hit, dir);
                        if (Seen(s_appliedRing, id, fp, now0))
                        {
                                // Already applied once; returning the vanilla RPC would apply it twice.
                                s_dedupedAtOwner++;
                                s_dirty = true;
                                return false;
                        }
                        Remember(s_appliedRing, ref s_appliedNext, id, fp, now0);
                        return true;
                }

                // Not the owner here. The owner the local ZDO names may be stale if the change has
                // not reached this machine.
                long owner = zdo.GetOwner();
                double now = Time.realtimeSinceStartupAsDouble;
                // Forwards only within the window after losing the creature, and only to a known
                // third party. It never sends back to the event's own sender, so two machines that
                // each think the other owns the creature cannot pass the event back and forth.
                if (s_lost.Count > 0 && s_lost.TryGetValue(id, out var e) && now - e.At <= WindowSeconds
                        && owner != 0 && owner != me && owner != sender)
                {
                        // We gave it away recently: pass it on to the new owner.
                        int fp = Fingerprint(id, kind, sender, hit, dir);
                        // An event already forwarded once is not sent again. The game's handler is
                        // allowed to run instead.
                        if (kind != Kind.Heal && Seen(s_forwardRing, id, fp, now)) { s_fwdLoopSkipped++; s_dirty = true; return true; }
                        if (kind != Kind.Heal) Remember(s_forwardRing, ref s_forwardNext, id, fp, now);
                        switch (kind)
                        {
                                case Kind.Damage: view.InvokeRPC(owner, "RPC_Damage", hit); s_fwdDamage++; break;
                                case Kind.Stagger: view.InvokeRPC(owner, "RPC_Stagger", dir); s_fwdStagger++; break;
                                default: view.InvokeRPC(owner, "RPC_Heal", hp, showText); s_fwdHeal++; break;
                        }
                        s_dirty = true;
                        // The event has been passed on, so the game's handler is skipped here.
                        return false;
                }

                // The ZDO still names the sender as owner, so this is most likely the old owner
                // forwarding to us before the change arrives. The event is held instead of being
                // lost; if the table is full, the game's handler runs as usual.
                if (sender != 0 && sender != me && sender == owner && Hold(id, kind, sender, hit, dir, hp, showText, now)) return false;
                return true;
        }

        /// <summary>
        /// Stores the event for FlushHeld and returns false when there is no room.
        /// </summary>
        private static bool Hold(ZDOID id, Kind kind, long sender, HitData hit, Vector3 dir,
                float hp, bool showText, double now)
        {
                // Only frees slots that are already older than HoldSeconds.
                if (s_heldCount >= MaxHeld) PruneHeld(now);
                // Per object too, so one creature cannot fill the whole table.
                int forThis = 0;
                // Caps each creature at MaxHeldPerObject entries. With a cap of 16 per creature
                // and 64 in total, at least four creatures can have events held at the same time.
                for (int i = 0; i < s_heldCount; i++) if (s_held[i].Id == id) forThis++;
                if (s_heldCount >= MaxHeld || forThis >= MaxHeldPerObject) { s_heldFull++; s_dirty = true; return false; }
                s_held[s_heldCount++] = new Held { Id = id, Kind = kind, Sender = sender, At = now,
                        Hit = hit, Dir = dir, Hp = hp, ShowText = showText };
                s_heldTotal++; s_dirty = true;
                return true;
        }

        /// <summary>
        /// Replays the held events for one creature after this machine has taken it over. Each
        /// entry for this id is removed whether or not it is applied; it is applied only if it is
        /// at most HoldSeconds old and came from the previous owner.
        /// </summary>
        private static void FlushHeld(Character c, ZDOID id, long prev, double now)
        {
                for (int i = 0; i < s_heldCount;)
                {
                        // The index is not advanced after a removal, because the swap moves an
                        // unchecked entry into slot i.
                        if (s_held[i].Id != id) { i++; continue; }
                        var h = s_held[i];
                        // The swap removes the entry before anything is applied, so an exception
                        // in a handler cannot replay it again later.
                        s_held[i] = s_held[--s_heldCount]; s_held[s_heldCount] = default;
                        if (now - h.At > HoldSeconds) { s_heldExpired++; continue; }
                        if (h.Sender != prev) { s_heldWrongSender++; continue; } // only the old owner becomes valid after the change
                        switch (h.Kind)
                        {
                                // Calls the game's handler directly. The hit prefixes are not
                                // involved, so the event is not routed or deduplicated a second
                                // time.
                                case Kind.Damage: if (s_rpcDamage != null) { s_rpcDamage(c, h.Sender, h.Hit); s_heldApplied++; } break;
                                case Kind.Stagger: if (s_rpcStagger != null) { s_rpcStagger(c, h.Sender, h.Dir); s_heldApplied++; } break;
                                default: if (s_rpcHeal != null) { s_rpcHeal(c, h.Sender, h.Hp, h.ShowText); s_heldApplied++; } break;
                        }
                }
        }

        // Enough to spot the same event twice without storing the payload: id, kind, and for
        // damage the point, direction, total and attacker of the hit; otherwise direction and sender.
        private static int Fingerprint(ZDOID id, Kind kind, long sender, HitData hit, Vector3 dir)
        {
                // Mixes the fields with the common multiply-by-31 scheme. Equal events give equal
                // values, so a forwarded copy of a hit matches the direct one as long as point,
                // direction, total damage and attacker are the same.
                int h = id.GetHashCode() * 31 + (byte)kind;
                if (hit != null)
                {
                        h = h * 31 + hit.m_point.GetHashCode();
                        h = h * 31 + hit.m_dir.GetHashCode();
                        h = h * 31 + hit.m_damage.GetTotalDamage().GetHashCode();
                        h = h * 31 + hit.m_attacker.GetHashCode();
                }
                else
                {
                        h = h * 31 + dir.GetHashCode();
                        h = h * 31 + sender.GetHashCode();
                }
                return h;
        }

        /// <summary>
        /// A linear scan of all slots. Besides the hash, the id must match too, and only entries at
        /// most FingerprintSeconds old count.
        /// </summary>
        private static bool Seen(Fp[] ring, ZDOID id, int hash, double now)
        {
                for (int i = 0; i < ring.Length; i++)
                        if (ring[i].Hash == hash && ring[i].Id == id && now - ring[i].At <= FingerprintSeconds) return true;
                return false;
        }

        private static void Remember(Fp[] ring, ref int next, ZDOID id, int hash, double now)
        {
                ring[next] = new Fp { Id = id, Hash = hash, At = now };
                // Wraps around: with 128 slots, after writing slot 127 the next write goes to slot
                // 0, overwriting the oldest fingerprint.
                next = (next + 1) % ring.Length;
        }

        // ------------------------------------------------------------------
        // Fight state: old owner sends, new owner applies (version 1)
        // ------------------------------------------------------------------

        private struct FightState
        {
                /// <summary>
                /// Fields in the same order as they are written by SendState and read by TryRead; a
                /// change to one side needs the matching change to the other and a new
                /// StateVersion.
                /// </summary>
                public ZDOID Id;
                public byte Flags;
                public float StaggerDamage;
                public Vector3 Push;
                public float BackstabAge;
                public float SinceHurt;
                public ZDOID Target;
                public Vector3 LastKnownPos;
                public bool BeenAtLastPos;
                public float SinceAttacking;
                public float SinceSensed;
                public float UpdateTargetTimer;
                public float SinceLastAttack;
                public int WeaponHash;
                public float WeaponAge;
                public string Charge;
        }

        /// <summary>
        /// State that arrived before this machine knew it owned the creature, kept with its sender
        /// so BeforeAi can check it against the recorded previous owner.
        /// </summary>
        private struct Parked
        {
                public FightState State;
                public long Sender;
                public double At;
        }

        /// <summary>
        /// Snapshots the creature's fight fields on the old owner and routes them to the new owner
        /// only. Times are sent as ages relative to Time.time and clamped, because the two
        /// machines' clocks differ; the receiver turns them back into its own times.
        /// </summary>
        private static void SendState(Character c, ZDOID id, long newOwner, double now)
        {
                if (ZRoutedRpc.instance == null) return;
                var ai = c.GetComponent<BaseAI>();
                var monster = ai as MonsterAI;
                var humanoid = c as Humanoid;
                float t = Time.time;
                var push = s_push(c);
                float stagger = s_staggerDamage(c);
                string charge = ai != null ? s_charging(ai) : null;

                // Asleep and unharmed: the new owner wakes fine by itself.
                var target = monster != null ? s_target(monster) : null;
                // Skips creatures with no stagger build-up, push, target, attack, stagger, charge
                // or alert, and not hurt in the last 30 s. The new owner starts such a creature
                // fresh anyway.
                if (stagger <= 0f && push == Vector3.zero && target == null && !c.InAttack() && !c.IsStaggering()
                        && charge == null && !(ai != null && (ai.IsAlerted() || s_sinceHurt(ai) < 30f)))
                {
                        s_stateSkippedIdle++; return;
                }

                // Fixed one-second window: the counter resets when a second has passed since the
                // window opened, and the 33rd state within the same window is dropped and counted.
                if (now - s_stateWindowStart >= 1.0) { s_stateWindowStart = now; s_statesThisSecond = 0; }
                if (++s_statesThisSecond > MaxStatesPerSecond) { s_stateRateCapped++; return; }

                byte flags = 0;
                if (monster != null) flags |= FlagMonster;
                if (humanoid != null) flags |= FlagHumanoid;
                if (c.InAttack()) flags |= FlagInAttack;
                if (c.IsStaggering()) flags |= FlagStaggering;

                // Only the weapon currently in use; its last attack time lives in the item itself.
                int weaponHash = 0; float weaponAge = MaxCarriedAge;
                // Weapon hash 0 with age MaxCarriedAge tells the receiver there is no weapon timer
                // to move.
                if (humanoid != null)
                {
                        var w = humanoid.GetCurrentWeapon();
                        if (w?.m_shared != null && !string.IsNullOrEmpty(w.m_shared.m_name))
                        {
                                weaponHash = w.m_shared.m_name.GetStableHashCode();
                                // The age is clamped to the range 0 to 3600 s. A weapon last swung
                                // before the clamp limit arrives as exactly MaxCarriedAge.
                                weaponAge = Mathf.Clamp(t - w.m_lastAttackTime, 0f, MaxCarriedAge);
                        }
                }
                // An overlong charge name would make the receiver reject the whole packet, so it
                // is dropped here and sent as an empty string.
                if (charge != null && charge.Length > MaxChargeName) charge = null;

                var targetView = target != null ? target.GetComponent<ZNetView>() : null;
                // The target is sent by network id, because the receiver has its own object for
                // it; ZDOID.None means no target or one without a valid network view.
                var targetId = (targetView != null && targetView.IsValid()) ? targetView.GetZDO().m_uid : ZDOID.None;

                var pkg = new ZPackage();
                pkg.Write(StateVersion);
                pkg.Write(id);
                pkg.Write(flags);
                pkg.Write(stagger);
                pkg.Write(push);
                // The backstab time is sent as an age clamped to MaxCarriedAge. Apply reads a full
                // MaxCarriedAge as nothing to carry over.
                pkg.Write(Mathf.Clamp(t - s_backstabTime(c), 0f, MaxCarriedAge));
                pkg.Write(ai != null ? Mathf.Min(s_sinceHurt(ai), MaxCarriedAge) : MaxCarriedAge);
                pkg.Write(targetId);
                pkg.Write(monster != null ? s_lastKnown(monster) : Vector3.zero);
                pkg.Write(monster != null && s_beenAt(monster));
                pkg.Write(monster != null ? s_sinceAttacking(monster) : 0f);
                pkg.Write(monster != null ? s_sinceSensed(monster) : 0f);
                pkg.Write(monster != null ? s_updateTargetTimer(monster) : 0f);
                pkg.Write(humanoid != null ? Mathf.Min(s_sinceLastAttack(humanoid), MaxCarriedAge) : MaxCarriedAge);
                pkg.Write(weaponHash);
                pkg.Write(weaponAge);
                pkg.Write(charge ?? "");

                // Routed only to the new owner's peer, who checks it against the owner change it
                // recorded.
                ZRoutedRpc.instance.InvokeRoutedRPC(newOwner, StateRpc, pkg);
                s_stateSent++; s_dirty = true;
        }

        /// <summary>
        /// Ignores incoming state unless the postfix is attached and carrying is on here, and keeps
        /// any exception from reaching the RPC dispatcher.
        /// </summary>
        private static void RPC_State(long sender, ZPackage pkg)
        {
                if (!On || !CarryOn()) return;
                try { ReceiveState(sender, pkg); }
                catch (Exception ex) { Warn(StateRpc, ex); }
        }

        /// <summary>
        /// Checks the sender, size and contents before touching any creature. If this machine
        /// already owns the creature, the state is applied now; if the sender still owns it here,
        /// the state is parked. Anything else is rejected and counted with a reason.
        /// </summary>
        private static void ReceiveState(long sender, ZPackage pkg)
        {
                s_dirty = true;
                var me = ZDOMan.GetSessionID();
                if (pkg == null || sender == 0 || sender == me) { Reject("bad sender"); return; }
                int size = pkg.Size();
                // The size check runs before parsing, so an oversized or truncated packet is never
                // read at all.
                if (size < FixedStateBytes || size > MaxStateBytes) { Reject($"size {size}"); return; }

                FightState st;
                if (!TryRead(pkg, out st, out string why)) { Reject(why); return; }

                var zdo = ZDOMan.instance?.GetZDO(st.Id);
                if (zdo == null) { Reject("unknown object"); return; }
                double now = Time.realtimeSinceStartupAsDouble;

                if (zdo.IsOwner())
                {
                        // Only the player we took the creature from may send its state.
                        if (!s_gained.TryGetValue(st.Id, out var edge) || edge.Peer != sender)
                        { Reject("sender is not the previous owner"); return; }
                        // State that arrives more than StateWaitSeconds after the change is
                        // dropped, because the creature has moved on by then.
                        if (now - edge.At > StateWaitSeconds) { s_stateExpired++; return; }
                        var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                        var c = view != null ? view.GetComponent<Character>() : null;
                        if (c == null) return;
                        // Applied as early, and taken as it is, only if the creature's AI has not
                        // yet run under this owner; otherwise it is merged into what that AI has
                        // already done.
                        Apply(c, c.GetComponent<BaseAI>(), st, !edge.AiRan);
                        return;
                }

                // The change has not arrived here yet; the sender must still be the owner known
                // locally.
                if (zdo.GetOwner() != sender) { Reject("sender does not own the creature"); return; }

                // The state arrived before the owner change reached us: park it by id until the
                // first AI update after we take the creature over.
                if (s_parkedCount >= MaxParked) PruneParked(now);
                // A full table is pruned of expired entries first; if it is still full, the state
                // is rejected.
                if (s_parkedCount >= MaxParked) { Reject("parked table full"); return; }
                // Keeps one parked state per creature: a newer packet for the same id replaces the
                // older one. BeforeAi relies on this when it stops at the first match.
                for (int i = 0; i < s_parkedCount; i++)
                        if (s_parked[i].State.Id == st.Id)
                        {
                                s_parked[i] = new Parked { State = st, Sender = sender, At = now };
                                s_stateParked++; return;
                        }
                s_parked[s_parkedCount++] = new Parked { State = st, Sender = sender, At = now };
                s_stateParked++;
        }

        /// <summary>
        /// Reads from position 0 in exactly the write order. Any read that runs past the end, or
        /// bytes left over at the end, make the packet malformed. Each value is then range-checked,
        /// because Apply writes it into live game fields.
        /// </summary>
        private static bool TryRead(ZPackage pkg, out FightState st, out string why)
        {
                st = default; why = null;
                try
                {
                        pkg.SetPos(0);
                        if (pkg.ReadByte() != StateVersion) { why = "unknown version"; return false; }
                        st.Id = pkg.ReadZDOID();
                        st.Flags = pkg.ReadByte();
                        st.StaggerDamage = pkg.ReadSingle();
                        st.Push = pkg.ReadVector3();
                        st.BackstabAge = pkg.ReadSingle();
                        st.SinceHurt = pkg.ReadSingle();
                        st.Target = pkg.ReadZDOID();
                        st.LastKnownPos = pkg.ReadVector3();
                        st.BeenAtLastPos = pkg.ReadBool();
                        st.SinceAttacking = pkg.ReadSingle();
                        st.SinceSensed = pkg.ReadSingle();
                        st.UpdateTargetTimer = pkg.ReadSingle();
                        st.SinceLastAttack = pkg.ReadSingle();
                        st.WeaponHash = pkg.ReadInt();
                        st.WeaponAge = pkg.ReadSingle();
                        st.Charge = pkg.ReadString();
                        if (pkg.GetPos() != pkg.Size()) { why = "trailing bytes"; return false; }
                }
                catch { why = "malformed"; return false; }

                // Without an object id there is no creature to apply the state to.
                if (st.Id.IsNone()) { why = "no object id"; return false; }
                // These are written straight into the creature's own fields, so a bad value must
                // never arrive there.
                if (!Finite(st.StaggerDamage) || st.StaggerDamage < 0f || st.StaggerDamage > 10_000_000f)
                        { why = "stagger out of range"; return false; }
                // Push must be finite and at most MaxCarriedPush long, so a carried knockback
                // cannot fling the creature.
                if (!Finite(st.Push) || st.Push.magnitude > MaxCarriedPush) { why = "push out of range"; return false; }
                if (!Finite(st.LastKnownPos)) { why = "position not finite"; return false; }
                // Every age must be finite and non-negative and within its own upper bound; the
                // weapon and backstab ages may not exceed the clamp the sender applies.
                if (!InRange(st.BackstabAge, MaxCarriedAge) || !InRange(st.SinceHurt, 1e6f)
                        || !InRange(st.SinceAttacking, 1e6f) || !InRange(st.SinceSensed, 1e6f)
                        || !InRange(st.UpdateTargetTimer, MaxCarriedTimer) || !InRange(st.SinceLastAttack, 1e6f)
                        || !InRange(st.WeaponAge, MaxCarriedAge))
                        { why = "timer out of range"; return false; }
                // The same limit SendState enforces on its side.
                if (st.Charge != null && st.Charge.Length > MaxChargeName) { why = "charge name too long"; return false; }
                return true;
        }

        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        private static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        /// <summary>
        /// Rejects NaN, infinities and negatives, and allows both 0 and max themselves.
        /// </summary>
        private static bool InRange(float f, float max) { return Finite(f) && f >= 0f && f <= max; }

        /// <summary>
        /// Cached result of AnyKeyOn, kept current by the settings' change handlers.
        /// </summary>
        private static bool s_anyKey;

        // early=true: applied before the creature's first AI update under this owner, so the
        // carried state is taken as it is. Otherwise it is merged: push left alone, backstab only
        // if later, hurt and attack timers only toward smaller.
        private static void Apply(Character c, BaseAI ai, FightState st, bool early)
        {
                // Stagger build-up always takes the larger of the local and carried values, in
                // both modes, so a hand-off never lowers it.
                float t = Time.time;

                s_staggerDamage(c) = Mathf.Max(s_staggerDamage(c), st.StaggerDamage);
                // Push is replaced only before the first AI update, and only if the carried push
                // is stronger; once the AI has run, the local physics already own the push.
                if (early && st.Push.sqrMagnitude > s_push(c).sqrMagnitude) s_push(c) = st.Push;
                // Converts the age back into a local time. For example, at t = 100 with an age of
                // 2, the candidate time is 98, and the later of it and the current value wins.
                if (st.BackstabAge < MaxCarriedAge)
                        s_backstabTime(c) = Mathf.Max(s_backstabTime(c), t - st.BackstabAge);

                if (ai != null)
                {
                        // Merged with Min, so whichever machine saw the more recent hurt wins.
                        s_sinceHurt(ai) = early ? st.SinceHurt : Mathf.Min(s_sinceHurt(ai), st.SinceHurt);
                        // A carried charge is set only if the local AI is not already charging,
                        // and only early.
                        if (early && !string.IsNullOrEmpty(st.Charge) && s_charging(ai) == null)
                                s_charging(ai) = st.Charge;
                }

                var monster = ai as MonsterAI;
                if (monster != null && (st.Flags & FlagMonster) != 0)
                {
                        bool adopted = false;
                        // A target is adopted only when the creature has none locally. It is
                        // looked up by network id on this machine, so a target not spawned here is
                        // skipped.
                        if (s_target(monster) == null && !st.Target.IsNone())
                        {
                                // Take over the target only if it is a live enemy close by and the
                                // creature is not tamed.
                                var tgt = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(st.Target) : null;
                                var tc = tgt != null ? tgt.GetComponent<Character>() : null;
                                if (tc != null && !tc.IsDead() && !c.IsTamed()
                                        && BaseAI.IsEnemy(c, tc)
                                        && Vector3.Distance(tc.transform.position, c.transform.position) <= AdoptMaxMeters)
                                { s_target(monster) = tc; adopted = true; }
                        }
                        // The chase timers and last known position belong to the carried target,
                        // so they are copied only if the state is early or the target was just
                        // adopted; otherwise they would overwrite the local AI's own pursuit.
                        if (early || adopted)
                        {
                                s_lastKnown(monster) = st.LastKnownPos;
                                s_beenAt(monster) = st.BeenAtLastPos;
                                s_sinceAttacking(monster) = st.SinceAttacking;
                                s_sinceSensed(monster) = st.SinceSensed;
                        }
                        // The target search timer is copied only early, so a local AI that has
                        // already run keeps its own timing.
                        if (early) s_updateTargetTimer(monster) = st.UpdateTargetTimer;
                }

                var humanoid = c as Humanoid;
                if (humanoid != null && (st.Flags & FlagHumanoid) != 0)
                {
                        // Early copies the carried time since the last attack; late keeps
                        // whichever attack was more recent.
                        s_sinceLastAttack(humanoid) = early ? st.SinceLastAttack
                                : Mathf.Min(s_sinceLastAttack(humanoid), st.SinceLastAttack);
                        // Only if this creature still carries the weapon the owner says was swung;
                        // otherwise the timer is not moved.
                        if (st.WeaponHash != 0)
                        {
                                // The weapon is matched by the stable hash of its shared name
                                // among all inventory items, and only the first match is moved.
                                // Its last attack time can only move later, by the same
                                // age-to-time conversion as backstab.
                                var items = humanoid.GetInventory()?.GetAllItems();
                                if (items != null)
                                        for (int i = 0; i < items.Count; i++)
                                        {
                                                var it = items[i];
                                                if (it?.m_shared != null && !string.IsNullOrEmpty(it.m_shared.m_name)
                                                        && it.m_shared.m_name.GetStableHashCode() == st.WeaponHash)
                                                { it.m_lastAttackTime = Mathf.Max(it.m_lastAttackTime, t - st.WeaponAge); break; }
                                        }
                        }
                }

                if (early) s_stateAppliedEarly++; else s_stateAppliedLate++;
                s_dirty = true;
                if (LoggerOptions.DebugEnabled && s_stateAppliedEarly + s_stateAppliedLate <= 3)
                        LoggerOptions.LogDebug($"[FightHandoff] state applied to {c.name} "
                                + $"({(early ? "before its first AI update" : "late, merged")}): "
                                + $"stagger {st.StaggerDamage:F1}, push {st.Push.magnitude:F1}, "
                                + $"target {(st.Target.IsNone() ? "none" : st.Target.ToString())}, "
                                + $"last attack {st.SinceLastAttack:F2} s ago, charge '{st.Charge}'");
        }

        /// <summary>
        /// Counts the rejection and keeps only the latest reason, for the report.
        /// </summary>
        private static void Reject(string why) { s_stateRejected++; s_lastReject = why; }

        // First AI update after taking a creature over: apply its parked state and the hits
        // held for it.
        [HarmonyPatch(typeof(BaseAI), "UpdateAI"), HarmonyPrefix]
        private static void BeforeAi(BaseAI __instance)
        {
                // Runs once per gained creature, on its first AI update under this machine. AiRan
                // is written back into the dictionary first, so a later state packet is merged
                // instead of applied early, even if something below throws.
                if (s_gained.Count == 0) return;
                try
                {
                        var view = s_aiView(__instance);
                        if (view == null) return;
                        var zdo = view.GetZDO();
                        if (zdo == null || !zdo.IsOwner()) return;
                        if (!s_gained.TryGetValue(zdo.m_uid, out var edge) || edge.AiRan) return;
                        edge.AiRan = true;
                        s_gained[zdo.m_uid] = edge;

                        var c = __instance.GetComponent<Character>();
                        if (c == null) return;
                        double now = Time.realtimeSinceStartupAsDouble;
                        // At most one parked state exists per id, so the loop stops after the
                        // first match whatever the outcome. A state from anyone but the recorded
                        // previous owner, or one older than StateWaitSeconds, is discarded.
                        if (s_parkedCount > 0)
                                for (int i = 0; i < s_parkedCount; i++)
                                {
                                        if (s_parked[i].State.Id != zdo.m_uid) continue;
                                        var p = s_parked[i];
                                        s_parked[i] = s_parked[--s_parkedCount]; s_parked[s_parkedCount] = default;
                                        if (p.Sender != edge.Peer) { Reject("parked state not from the previous owner"); break; }
                                        if (now - p.At > StateWaitSeconds) { s_stateExpired++; break; }
                                        // The parked entry is removed even if carrying was
                                        // switched off in the meantime.
                                        if (!CarryOn()) break;
                                        Apply(c, __instance, p.State, true);
                                        break;
                                }
                        // Held events are replayed after the state has been applied, with the
                        // recorded previous owner as the only sender accepted.
                        if (s_heldCount > 0) FlushHeld(c, zdo.m_uid, edge.Peer, now);
                }
                catch (Exception ex) { Warn("UpdateAI", ex); }
        }

        // ------------------------------------------------------------------
        // Shown position: ease (LateUpdate; only the drawn model is offset)
        // ------------------------------------------------------------------

        private struct Ease
        {
                /// <summary>
                /// One smoothing in progress. BaseLocal is the model's local position when easing
                /// began and is restored at the end; Offset is the world-space distance the model
                /// is drawn away from where it really is; LastRoot is the root position seen last
                /// frame; Until is the realtime after which no new jumps are caught.
                /// </summary>
                public Character C;
                public Transform Root;
                public Transform Visual;
                public Vector3 BaseLocal;
                public Vector3 LastRoot;
                public Vector3 Offset;
                public double Until;
                public bool Moved;
                public Vector3 LastSet;
        }

        /// <summary>
        /// A creature already being eased just has its window extended; otherwise a new entry is
        /// added if there is room and the creature has a live model.
        /// </summary>
        private static void StartEase(Character c, double now)
        {
                if (!EaseOn()) return;
                for (int i = 0; i < s_easeCount; i++)
                        if (s_eases[i].C == c) { s_eases[i].Until = now + EaseWindowSeconds; return; }
                if (s_easeCount >= MaxEases) { s_easeFull++; return; }

                var visual = s_visual(c);
                // Dead creatures and creatures without a model are not eased.
                if (visual == null || c.IsDead()) return;
                var root = c.transform;
                s_eases[s_easeCount++] = new Ease
                {
                        C = c, Root = root, Visual = visual.transform,
                        BaseLocal = visual.transform.localPosition, LastRoot = root.position,
                        Offset = Vector3.zero, Until = now + EaseWindowSeconds, Moved = false
                };
                s_easeStarted++;
        }

        /// <summary>
        /// Used when this machine takes the creature over; it puts the model back exactly and drops
        /// the entry.
        /// </summary>
        private static void RemoveEase(Character c)
        {
                for (int i = 0; i < s_easeCount; i++)
                        if (s_eases[i].C == c) { VerifyEnd(ref s_eases[i], EndGained); Restore(ref s_eases[i]); RemoveEaseAt(i); return; }
        }

        /// <summary>
        /// Swap-remove: the last entry moves into slot i, so callers looping forward must not
        /// advance past i.
        /// </summary>
        private static void RemoveEaseAt(int i) { s_eases[i] = s_eases[--s_easeCount]; s_eases[s_easeCount] = default; }

        /// <summary>
        /// Writes back only if this code moved the model, so a model never touched is left as it
        /// is.
        /// </summary>
        private static void Restore(ref Ease e)
        {
                if (e.Moved && e.Visual != null) e.Visual.localPosition = e.BaseLocal;
                e.Moved = false;
        }

        // After the game's per-frame updates.
        [HarmonyPatch(typeof(MonoUpdaters), "LateUpdate"), HarmonyPostfix]
        private static void AfterLateUpdate()
        {
                // Nothing to ease, report or prune: returns at once on every frame after the
                // tables empty.
                if (s_easeCount == 0 && !s_dirty && s_lost.Count == 0 && s_gained.Count == 0
                        && s_heldCount == 0 && s_parkedCount == 0) return;
                try
                {
                        double now = Time.realtimeSinceStartupAsDouble;
                        if (s_easeCount > 0) StepEases(now, Time.deltaTime);
                        // Pruning runs on a timer rather than every frame; reports run only when
                        // something changed and at least ReportSeconds have passed.
                        if (now >= s_nextPrune)
                        {
                                s_nextPrune = now + PruneEverySeconds;
                                PruneEdges(s_lost, now, WindowSeconds); PruneEdges(s_gained, now, WindowSeconds);
                                PruneHeld(now); PruneParked(now);
                        }
                        if (s_dirty && now >= s_nextReport) Report(now);
                }
                catch (Exception ex) { Warn("LateUpdate", ex); }
        }

        /// <summary>
        /// Per frame, measures how far the root moved beyond what the synced velocity explains,
        /// shifts the drawn model back by that jump, and lets the offset decay exponentially so the
        /// model glides to the true position.
        /// </summary>
        private static void StepEases(double now, float dt)
        {
                if (dt <= 0f) return;
                // Frame-rate independent decay. With dt = 0.016 s and tau 0.05 s, each frame keeps
                // e^-0.32 ≈ 0.73 of the offset. A 1 m offset falls below 1 mm, the threshold set
                // by sqrMagnitude 1e-6, after about 22 frames, roughly 0.35 s.
                float decay = Mathf.Exp(-dt / EaseTauSeconds);
                // Walks backward, so the swap in RemoveEaseAt brings in an entry that has already
                // been stepped this frame and none is skipped.
                for (int i = s_easeCount - 1; i >= 0; i--)
                {
                        ref var e = ref s_eases[i];
                        if (e.C == null || e.Visual == null || e.Root == null) { RemoveEaseAt(i); continue; }

                        // Took the creature for real, or it died: put the model back exactly and stop.
                        var view = s_charView(e.C);
                        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                        // If this machine now owns the creature, or the creature is dead or its
                        // network object is gone, the model is restored exactly and easing stops,
                        // with the reason passed to VerifyEnd.
                        if (zdo == null || zdo.IsOwner() || e.C.IsDead()) { VerifyEnd(ref e, zdo != null && zdo.IsOwner() ? EndGained : EndDead); Restore(ref e); RemoveEaseAt(i); continue; }

                        // Root motion since the last frame.
                        var rootPos = e.Root.position;
                        var rootDelta = rootPos - e.LastRoot;
                        // The root position is tracked every frame, even after the window ends, so
                        // a later extension of the window measures only new motion.
                        e.LastRoot = rootPos;

                        if (now <= e.Until)
                        {
                                // The part of the motion not explained by the synced velocity is the jump.
                                var vel = zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero);
                                // For example, with a synced velocity of 3 m/s and dt = 0.02 s,
                                // 0.06 m of motion is expected; a root step of 2 m leaves a 1.94 m
                                // gap. That is a pop, so the model is drawn 1.94 m back toward
                                // where it was.
                                var gap = rootDelta - vel * dt;
                                float gapMag = gap.magnitude;
                                // A gap of 8 m or more is a real warp: any pending offset is
                                // dropped so the model goes straight to the new place. Gaps of 0.5
                                // m or less are ordinary motion and are left alone.
                                if (gapMag >= TeleportMeters)
                                { e.Offset = Vector3.zero; s_easeTeleports++; }
                                else if (gapMag > PopMeters)
                                {
                                        // Place it where it was drawn before the jump, then let go.
                                        e.Offset -= gap;
                                        // Also records the largest eased jump for the report.
                                        s_easePops++;
                                        if (gapMag > s_maxPop) s_maxPop = gapMag;
                                        s_dirty = true;
                                }
                        }

                        // The clamp after the decay keeps stacked pops from drawing the model more
                        // than TeleportMeters away from the creature.
                        e.Offset *= decay;
                        if (e.Offset.sqrMagnitude > TeleportMeters * TeleportMeters)
                                e.Offset = e.Offset.normalized * TeleportMeters;   // never fight a genuine warp
                        // Near zero: once the window has ended the entry finishes; inside the
                        // window the model is put back but the entry stays, to catch another jump.
                        if (e.Offset.sqrMagnitude < 1e-6f)
                        {
                                if (now > e.Until)
                                { VerifyEnd(ref e, EndDone); Restore(ref e); RemoveEaseAt(i); s_easeDone++; }
                                else if (e.Moved) { e.Visual.localPosition = e.BaseLocal; e.Moved = false; }
                                continue;
                        }

                        // Our own writes each frame, measured against the visual's base transform.
                        e.Visual.localPosition = e.BaseLocal + e.Root.InverseTransformVector(e.Offset);
                        e.LastSet = e.Visual.localPosition;
                        e.Moved = true;
                }
        }

        // ------------------------------------------------------------------
        // Pruning and reporting
        // ------------------------------------------------------------------

        private static void PruneEdges(Dictionary<ZDOID, Edge> edges, double now, double maxAge)
        {
                // Works on either edge table. Keys are collected first and removed afterwards,
                // because a Dictionary cannot be changed while it is being enumerated.
                if (edges.Count == 0) return;
                s_stale.Clear();
                foreach (var kv in edges) if (now - kv.Value.At > maxAge) s_stale.Add(kv.Key);
                for (int i = 0; i < s_stale.Count; i++) edges.Remove(s_stale[i]);
        }

        /// <summary>
        /// Removes entries older than HoldSeconds; the index stays put after a swap, so the moved
        /// entry is checked too.
        /// </summary>
        private static void PruneHeld(double now)
        {
                for (int i = 0; i < s_heldCount;)
                {
                        if (now - s_held[i].At <= HoldSeconds) { i++; continue; }
                        s_held[i] = s_held[--s_heldCount]; s_held[s_heldCount] = default;
                        s_heldExpired++; s_dirty = true;
                }
        }

        /// <summary>
        /// Parked states expire after StateWaitSeconds, the same limit BeforeAi and ReceiveState
        /// apply.
        /// </summary>
        private static void PruneParked(double now)
        {
                for (int i = 0; i < s_parkedCount;)
                {
                        if (now - s_parked[i].At <= StateWaitSeconds) { i++; continue; }
                        s_parked[i] = s_parked[--s_parkedCount]; s_parked[s_parkedCount] = default;
                        s_stateExpired++; s_dirty = true;
                }
        }

        /// <summary>
        /// Schedules the next report and clears the dirty flag first. Counters are reset even when
        /// debug logging is off, so they never cover more than one report period.
        /// </summary>
        private static void Report(double now)
        {
                s_nextReport = now + ReportSeconds;
                s_dirty = false;
                if (!LoggerOptions.DebugEnabled) { ResetCounters(); return; }
                var sb = new StringBuilder(512);
                sb.Append("[FightHandoff] last 10 s: owner changes seen: lost ").Append(s_lostEdges)
                  .Append(", gained ").Append(s_gainedEdges).Append(", watched ").Append(s_observerEdges).Append('.');
                // Sections appear only for features that are on now, so counts gathered before a
                // feature was turned off are reset without being printed.
                if (ForwardOn())
                        sb.Append(" Hits: forwarded damage ").Append(s_fwdDamage).Append(", stagger ").Append(s_fwdStagger)
                          .Append(", heal ").Append(s_fwdHeal).Append("; not forwarded twice ").Append(s_fwdLoopSkipped)
                          .Append("; deduped at owner ").Append(s_dedupedAtOwner).Append("; held before the change arrived ")
                          .Append(s_heldTotal).Append(" (applied ").Append(s_heldApplied).Append(", expired ").Append(s_heldExpired)
                          .Append(", wrong sender ").Append(s_heldWrongSender).Append(", table full ").Append(s_heldFull).Append(").");
                if (CarryOn())
                        sb.Append(" State: sent ").Append(s_stateSent).Append(" (idle, not sent ").Append(s_stateSkippedIdle)
                          .Append(", rate cap ").Append(s_stateRateCapped).Append("); applied before first AI update ")
                          .Append(s_stateAppliedEarly).Append(", late (merged) ").Append(s_stateAppliedLate).Append("; parked ")
                          .Append(s_stateParked).Append(", expired ").Append(s_stateExpired).Append(", rejected ").Append(s_stateRejected)
                          .Append(s_lastReject != null ? " (last: " + s_lastReject + ")" : "").Append('.');
                if (EaseOn())
                        sb.Append(" Ease: started ").Append(s_easeStarted).Append(", pops eased ").Append(s_easePops)
                          .Append(" (largest ").Append(s_maxPop.ToString("F2")).Append(" m), teleports left alone ")
                          .Append(s_easeTeleports).Append(", finished ").Append(s_easeDone).Append(", table full ")
                          .Append(s_easeFull).Append(", active ").Append(s_easeCount).Append('.');
                if (EaseOn() && VerifyEaseOn())
                        sb.Append(" Ease verify: ended in place ").Append(s_vConverged)
                          .Append(", snapped on gaining ownership ").Append(s_vSnapGained)
                          .Append(", on death / leaving ").Append(s_vSnapDead)
                          .Append(", at the window end ").Append(s_vSnapWindow)
                          .Append(" (largest ").Append(s_vMaxResidual.ToString("F2")).Append(" m)")
                          .Append("; model moved by something else ").Append(s_vForeign).Append('.');
                LoggerOptions.LogDebug(sb.ToString());
                ResetCounters();
        }

        /// <summary>
        /// Zeroes every tally, including the verify ones, the largest pop and the last reject
        /// reason.
        /// </summary>
        private static void ResetCounters()
        {
                s_fwdDamage = s_fwdStagger = s_fwdHeal = s_fwdLoopSkipped = 0;
                s_dedupedAtOwner = s_heldTotal = s_heldFull = s_heldApplied = s_heldExpired = 0;
                s_heldWrongSender = 0;
                s_stateSent = s_stateSkippedIdle = s_stateRateCapped = 0;
                s_stateAppliedEarly = s_stateAppliedLate = s_stateParked = 0;
                s_stateRejected = s_stateExpired = 0;
                s_lostEdges = s_gainedEdges = s_observerEdges = 0;
                s_easeStarted = s_easePops = s_easeTeleports = s_easeDone = s_easeFull = 0;
                s_vConverged = s_vSnapGained = s_vSnapDead = s_vSnapWindow = s_vForeign = 0; s_vMaxResidual = 0f;
                s_lastReject = null; s_maxPop = 0f;
        }

        /// <summary>
        /// Logs at most one warning per 60 s of realtime, so an exception thrown every frame does
        /// not flood the log; the caller has already fallen back to the game's own handling.
        /// </summary>
        private static void Warn(string where, Exception ex)
        {
                float now = Time.realtimeSinceStartup;
                if (now < s_nextWarn) return;
                s_nextWarn = now + 60f;
                LoggerOptions.LogWarning("[FightHandoff] " + where + " threw " + ex.GetType().Name + ": " + ex.Message
                        + "; the game's own handling is untouched. Further warnings muted for 60 s.");
        }
}
