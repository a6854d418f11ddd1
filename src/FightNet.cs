/*
 * Measures fight network timing and reorders outgoing world updates so fight objects go first.
 * Census hooks on Character.Damage, RPC_Damage, RPC_Stagger and ApplyPushback record a hit when it
 * is sent. When the hit runs on the target's owner, the owner sends an answer back through a
 * routed RPC. Matching that answer against the pending table gives one latency sample per hit. The
 * sort-order postfixes read the shared fight table, which hits mark and Tick expires, and lift
 * those objects ahead of the rest. Tick prunes all tables every half second and logs one debug
 * report per ten-second window.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Harmony patch class whose methods are static hooks; all state lives in static fields shared
    /// by every hook on the main thread.
    /// </summary>
    [HarmonyPatch]
    public static class FightNet
    {
        // Debug-only latency census: log how long each attack takes to land on its target's owner, and how long staggers and knockbacks take.
        public static ConfigEntry<bool> ConfigHitCensus = null!;
        /// <summary>
        /// Census keys take effect through HitOn, StaggerOn and CensusOn, which every hook checks
        /// before doing any work.
        /// </summary>
        public static ConfigEntry<bool> ConfigStaggerCensus = null!;

        // Fight Traffic First: put fight objects at the head of each world-update list. Reorder-only; nothing is cut off or held back.
        public static ConfigEntry<bool> ConfigFightFirst = null!;

        // Fight objects lifted per list, at most.
        internal const int MaxFightPerList = 8;

        // Every fourth list a peer gets keeps the game's own order.
        internal const int VanillaTurnEvery = 4;

        /// <summary>
        /// How long a MarkFight call keeps an object counted as a fight object; each new hit on it
        /// pushes the expiry out again.
        /// </summary>
        private const double FightMemorySeconds = 5.0;

        // Bound on the fight table.
        private const int MaxFightObjects = 1024;

        // Routed RPC name; both peers must use the same.
        private const string AckRpc = "OBBERIO_FightHitAck";

        /// <summary>
        /// Exact size of an answer package: 12 bytes for the target ZDOID, then the int hash, the
        /// long timestamp and one flags byte, 25 in all, in SendAck's write order; RPC_HitAck
        /// rejects any other size.
        /// </summary>
        private const int AckBytes = 12 + sizeof(int) + sizeof(long) + 1;

        // A hit with no answer after this long counts as lost.
        private const double LostAfterSeconds = 2.0;

        /// <summary>
        /// Length of one report window; counters are reset after each report whether or not it was
        /// logged.
        /// </summary>
        private const double ReportSeconds = 10.0;
        /// <summary>
        /// Tick does nothing until this much time has passed since its last prune, so callers can
        /// invoke it on every hit and every list.
        /// </summary>
        private const double PruneSeconds = 0.5;

        // Clocks are per PC here; a difference bigger than this means the PCs' clocks are not the same, so the sample is thrown away rather than counted.
        private const double MaxPlausibleSeconds = 10.0;

        /// <summary>
        /// Caps on the pending, watch and recent-hit tables so a flood of hits cannot grow them
        /// without bound; each overflow is counted, not stored.
        /// </summary>
        private const int MaxPending = 512;
        private const int MaxWatches = 256;
        private const int MaxRecentHits = 512;

        // Receivers that sent at least one answer; a silent one is just one that runs no census.
        private const int MaxAnsweringPeers = 64;

        // "Has it moved" is measured from the position when the watch started.
        private const float MovedMetresSqr = 0.05f * 0.05f;

        /// <summary>
        /// Answer flags are bits combined in one byte; OnAck checks NotOwner and Skipped first and
        /// only takes a latency sample when Applied is set.
        /// </summary>
        private const byte FlagApplied = 1;
        private const byte FlagNotOwner = 2;
        private const byte FlagSkipped = 4;
        private const byte FlagStaggered = 8;
        private const byte FlagKnocked = 16;
        private const byte FlagBlocked = 32;

        /// <summary>
        /// The ZRoutedRpc instance the answer handler was registered on; a new instance, such as
        /// one from a new session, gets registered again.
        /// </summary>
        private static ZRoutedRpc? s_ackRegisteredOn;
        /// <summary>
        /// Set by the first Fail call; later failures are not logged, but the hooks keep running.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// Stopwatch timestamps of the next prune and the next report; s_nextReport starting at
        /// zero marks the very first window.
        /// </summary>
        private static long s_nextPrune;
        private static long s_nextReport;

        // As the attacker:
        private static int s_sent;
        /// <summary>
        /// Hits sent to a target that another peer owns; the rest were applied on this peer.
        /// </summary>
        private static int s_sentRemote;
        private static int s_lost;       // the owner answers other hits but not this one: lost in transit
        private static int s_unanswered; // the owner never sent an answer at all: it runs no census
        /// <summary>
        /// Drops the owner reported back through the NotOwner flag, as opposed to s_dropHere,
        /// counted on this peer.
        /// </summary>
        private static int s_dropReported;
        private static int s_dropHere;   // dropped here because this peer no longer owned the target
        /// <summary>
        /// Answers with the Skipped flag, where another hook stopped the original RPC_Damage.
        /// </summary>
        private static int s_skipped;
        /// <summary>
        /// Applied hits whose target was blocking a blockable hit; they still give a latency
        /// sample.
        /// </summary>
        private static int s_blocked;
        /// <summary>
        /// Answers whose latency was negative or over MaxPlausibleSeconds, so they were not added
        /// to any window.
        /// </summary>
        private static int s_clockOff;
        private static int s_unmatched;  // an answer that matches no pending hit
        /// <summary>
        /// Hits sent while the pending table was full; they are counted in s_sent but can never be
        /// matched.
        /// </summary>
        private static int s_overflow;

        // As the owner:
        private static int s_appliedHere;
        /// <summary>
        /// Answers sent to another peer over the RPC; an answer to this peer itself goes straight
        /// to OnAck and is not counted here.
        /// </summary>
        private static int s_acksSent;

        // Receiver-side sequences, each against the time it started (all on this PC's clock).
        private static int s_noMove;
        /// <summary>
        /// Stagger starts with no damage in flight and no hit applied here in the last
        /// LostAfterSeconds.
        /// </summary>
        private static int s_staggerNoHit;

        // Fight Traffic First, list sorting.
        private static int s_lists;
        /// <summary>
        /// Lists actually rewritten, and how many fight objects were moved inside the head group
        /// and after it.
        /// </summary>
        private static int s_reordered;
        private static int s_movedHead;
        private static int s_movedAfter;
        /// <summary>
        /// Lists where the local player's ZDO was moved to index 0.
        /// </summary>
        private static int s_ownFirst;
        // Lists left in the game's own order for bulk's turn.
        private static int s_vanillaTurns;
        /// <summary>
        /// Fight objects left in place because the per-list lift cap was reached, and marks refused
        /// because the fight table was full.
        /// </summary>
        private static int s_capped;
        private static int s_marksFull;

        // The send lane's counts, reported with the order log.
        internal static int LaneFight;       // hit and stagger messages sent
        /// <summary>
        /// Lane counters are bumped by FightLane and reset here with the rest of the window.
        /// </summary>
        internal static int LaneQueued;      // had to wait
        internal static int LaneJumped;      // went ahead of world updates
        internal static int LaneJumpedOver;  // the world-update packets they went ahead of
        internal static int LaneJumpedBytes; // bytes of those
        internal static int LaneCapped;      // kept their place at the byte cap
        internal static int LaneMarked;      // objects marked in a fight by relayed hits
        // The RPC_Damage in flight on this peer, between its prefix and postfix.
        private static Character? s_inDamage;
        /// <summary>
        /// Timestamp, hit hash, answer flags and ownership captured by RpcDamage_Prefix; stagger
        /// and pushback hooks add flags while the damage runs, and the postfix sends them.
        /// </summary>
        private static long s_inDamageAt;
        private static int s_inDamageHash;
        private static byte s_inDamageFlags;
        private static bool s_inDamageOwner;
        // How many of the scene's prefabs ScanProjectiles has looked at.
        private static int s_projectileScanned;

        /// <summary>
        /// Hits sent and not yet answered, keyed by target and hit hash; Tick removes entries older
        /// than LostAfterSeconds.
        /// </summary>
        private static readonly Dictionary<HitKey, Sent> s_pending = new Dictionary<HitKey, Sent>();
        private static readonly List<HitKey> s_staleKeys = new List<HitKey>();
        /// <summary>
        /// Owner session ids that have answered at least once, used by Tick to tell a lost hit from
        /// an owner that runs no census.
        /// </summary>
        private static readonly HashSet<long> s_answering = new HashSet<long>();
        /// <summary>
        /// Targets of pushing hits sent to a remote owner, with the position at send time;
        /// OnDeserialize closes a watch on the first real move.
        /// </summary>
        private static readonly Dictionary<ZDOID, Watch> s_watches = new Dictionary<ZDOID, Watch>();
        /// <summary>
        /// Last time a hit was applied here per target, so a stagger that arrives by its own RPC
        /// can be tied back to that hit.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> s_recentHits = new Dictionary<ZDOID, long>();
        /// <summary>
        /// Fight marks: object id to the Stopwatch time when the mark expires.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> s_fightObjects = new Dictionary<ZDOID, long>();
        private static readonly List<ZDOID> s_staleIds = new List<ZDOID>();
        /// <summary>
        /// One latency window per measured interval, reset each report.
        /// </summary>
        private static readonly Window s_landRemote = new Window();
        private static readonly Window s_landLocal = new Window();
        private static readonly Window s_sendToStagger = new Window();
        private static readonly Window s_sendToKnock = new Window();
        private static readonly Window s_arriveToStagger = new Window();
        private static readonly Window s_arriveToKnock = new Window();
        private static readonly Window s_staggerByCall = new Window();
        private static readonly Window s_sendToMove = new Window();
        /// <summary>
        /// Per-peer list counter that decides which lists keep the game's order.
        /// </summary>
        private static readonly Dictionary<ZDOMan.ZDOPeer, int> s_turns = new Dictionary<ZDOMan.ZDOPeer, int>();
        /// <summary>
        /// Stable name hashes of every prefab with a Projectile component, matched against
        /// ZDO.GetPrefab.
        /// </summary>
        private static readonly HashSet<int> s_projectiles = new HashSet<int>();
        /// <summary>
        /// Scratch lists for one Reorder call: fight and other objects inside the head group and
        /// after it, cleared at the end of each call.
        /// </summary>
        private static readonly List<ZDO> s_fightHead = new List<ZDO>();
        private static readonly List<ZDO> s_restHead = new List<ZDO>();
        private static readonly List<ZDO> s_fightAfter = new List<ZDO>();
        private static readonly List<ZDO> s_restAfter = new List<ZDO>();

        /// <summary>
        /// Binds the three keys; the hooks read their values on each call.
        /// </summary>
        internal static void InitConfig(ConfigFile config)
        {
            ConfigHitCensus = config.Bind(
                "14 - Diagnostics",
                "Fight Census Hit Latency",
                false,
                Cfg.Adv("Debug log every 10 s: how long hits take from the attacker to the target's owner, and hits lost or dropped. Needs OBBERIO Log Level Debug, and this key on for the attacker and the owner. Read at start: turning it on needs a restart."));

            ConfigStaggerCensus = config.Bind(
                "14 - Diagnostics",
                "Fight Census Stagger And Knockback",
                false,
                Cfg.Adv("Debug log every 10 s: how long stagger and knockback take to show after a hit, on the owner and on the attacker. Needs OBBERIO Log Level Debug. Read at start: turning it on needs a restart."));

            ConfigFightFirst = config.Bind(
                "04 - Networking",
                "Fight Traffic First",
                false,
                Cfg.Adv("Your own character, creatures in a fight, projectiles, and hits are sent ahead of other world updates. Nothing is held back: other updates still go in the same send, and every fourth send keeps the game's order. Read at start: turning it on needs a restart."));
        }

        /// <summary>
        /// True when any of the three keys is on; the null checks cover calls made before
        /// InitConfig has bound them.
        /// </summary>
        internal static bool AnyKeyOn =>
            (ConfigHitCensus != null && ConfigHitCensus.Value) ||
            (ConfigStaggerCensus != null && ConfigStaggerCensus.Value) ||
            (ConfigFightFirst != null && ConfigFightFirst.Value);

        private static bool HitOn() =>
            ConfigHitCensus != null && ConfigHitCensus.Value;

        private static bool StaggerOn() =>
            ConfigStaggerCensus != null && ConfigStaggerCensus.Value;

        private static bool CensusOn() =>
            HitOn() || StaggerOn();

        internal static bool OrderOn() =>
            ConfigFightFirst != null && ConfigFightFirst.Value;

        private static long Now() => Stopwatch.GetTimestamp();

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000 ticks a second,
        /// 5,000,000 ticks give 500 ms.
        /// </summary>
        private static float Ms(long ticks) => (float)(ticks * 1000d / Stopwatch.Frequency);

        private static long Ticks(double seconds) => (long)(seconds * Stopwatch.Frequency);

        /// <summary>
        /// Clears the tables, the projectile scan position and the in-flight damage, and forgets
        /// the RPC registration so the next session registers again; window counters and the report
        /// timer are left as they are.
        /// </summary>
        internal static void OnShutdown()
        {
            s_pending.Clear();
            s_answering.Clear();
            s_watches.Clear();
            s_recentHits.Clear();
            s_fightObjects.Clear();
            s_turns.Clear();
            s_projectiles.Clear();
            s_projectileScanned = 0;
            s_inDamage = null;
            s_ackRegisteredOn = null;
            FightLane.OnShutdown();
        }

        /// <summary>
        /// Logs only the first exception from any hook, so a repeating failure does not flood the
        /// log; the caller has already caught it.
        /// </summary>
        private static void Fail(string where, Exception e)
        {
            if (s_failed)
                return;
            s_failed = true;
            LoggerOptions.LogWarning("[FightNet] " + where + " threw (" + e.GetType().Name + ": " + e.Message + "); the game's own handling is untouched. Logged once.");
        }

        // Point, direction and attacker of the hit; the pending key adds the target's id.
        private static int HitHash(HitData hit)
        {
            // Seven-term 31-multiplier hash over the float hash codes; an answer matches only if
            // the owner hashes the same point, direction and attacker that the sender hashed.
            return ((((((17 * 31 + hit.m_point.x.GetHashCode()) * 31 + hit.m_point.y.GetHashCode()) * 31 + hit.m_point.z.GetHashCode()) * 31 + hit.m_dir.x.GetHashCode()) * 31 + hit.m_dir.y.GetHashCode()) * 31 + hit.m_dir.z.GetHashCode()) * 31 + hit.m_attacker.GetHashCode();
        }

        /// <summary>
        /// Sets or refreshes the expiry of a fight mark; an id already in the table is refreshed
        /// even when the table is at MaxFightObjects, while a new id is refused and counted.
        /// </summary>
        internal static void MarkFight(ZDOID id, bool byRelay)
        {
            if (id.IsNone())
                return;
            if (s_fightObjects.Count >= MaxFightObjects && !s_fightObjects.ContainsKey(id))
            {
                s_marksFull++;
                return;
            }
            s_fightObjects[id] = Now() + Ticks(FightMemorySeconds);
            if (byRelay)
                LaneMarked++;
        }

        // Runs last, so a hit another hook cancelled is not counted.
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Damage_Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix cancelled the call, so the hit is
            // neither marked nor counted.
            if (!__runOriginal || hit == null || __instance == null)
                return;
            bool census = CensusOn();
            bool order = OrderOn();
            if (!census && !order)
                return;
            try
            {
                NoteSent(__instance, hit, census, order);
            }
            catch (Exception e)
            {
                Fail("Character.Damage census", e);
            }
        }

        /// <summary>
        /// Runs on the attacking peer: marks both sides as fighting when ordering is on, then
        /// records the hit as pending with the owner known at send time.
        /// </summary>
        private static void NoteSent(Character target, HitData hit, bool census, bool order)
        {
            ZDOID id = target.GetZDOID();
            if (id.IsNone() || ZDOMan.instance == null)
                return;
            // Without the target's ZDO there is no owner to compare against, so nothing is marked
            // or recorded.
            ZDO? zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null)
                return;
            if (order)
            {
                MarkFight(id, false);
                MarkFight(hit.m_attacker, false);
            }
            if (!census)
                return;
            long now = Now();
            // Registration is done lazily here, so answers can be received once this peer has sent
            // a hit.
            EnsureAckRpc();
            long owner = zdo.GetOwner();
            bool remote = owner != ZDOMan.GetSessionID();
            // When the table is full the hit is still counted as sent, but it has no pending
            // entry, so its answer later counts as unmatched.
            if (s_pending.Count >= MaxPending)
                s_overflow++;
            else
                s_pending[new HitKey { Target = id, Hash = HitHash(hit) }] = new Sent { At = now, Owner = owner };
            s_sent++;
            if (remote)
                s_sentRemote++;
            // Only pushing hits on a remotely owned target are watched, since the move then has to
            // come back over the network to this peer.
            if (StaggerOn() && remote && hit.m_pushForce > 0f && s_watches.Count < MaxWatches)
                s_watches[id] = new Watch { At = now, From = zdo.GetPosition() };
            // Tick gets the same timestamp as the pending entry, so a new entry can never be
            // pruned in the same call.
            Tick(now);
        }

        private static void EnsureAckRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == s_ackRegisteredOn)
                return;
            // Stored before registering, so a failed or duplicate registration is not tried again
            // on the same instance.
            s_ackRegisteredOn = rpc;
            try
            {
                rpc.Register<ZPackage>(AckRpc, RPC_HitAck);
            }
            catch (ArgumentException)
            {
                // The name is already registered on this instance.
            }
        }

        /// <summary>
        /// Receives an answer from a remote owner; packages with the wrong size, a zero sender or
        /// this peer's own id are ignored.
        /// </summary>
        private static void RPC_HitAck(long sender, ZPackage? pkg)
        {
            try
            {
                if (!CensusOn() || pkg == null || sender == 0 || pkg.Size() != AckBytes)
                    return;
                if (ZDOMan.instance == null || sender == ZDOMan.GetSessionID())
                    return;
                // Reads the fields in the order SendAck wrote them.
                pkg.SetPos(0);
                ZDOID target = pkg.ReadZDOID();
                int hash = pkg.ReadInt();
                long at = pkg.ReadLong();
                byte flags = pkg.ReadByte();
                OnAck(sender, target, hash, at, flags);
            }
            catch (Exception e)
            {
                Fail("hit answer", e);
            }
        }

        /// <summary>
        /// Matches an answer to its pending hit and removes the entry, so a second answer for the
        /// same key counts as unmatched.
        /// </summary>
        private static void OnAck(long from, ZDOID target, int hash, long at, byte flags)
        {
            HitKey key = new HitKey { Target = target, Hash = hash };
            if (!s_pending.TryGetValue(key, out Sent sent))
            {
                s_unmatched++;
                return;
            }
            s_pending.Remove(key);
            // The answering set stops growing at MaxAnsweringPeers; owners not in it are later
            // counted as unanswered rather than lost.
            if (s_answering.Count < MaxAnsweringPeers)
                s_answering.Add(from);
            if ((flags & FlagNotOwner) != 0)
            {
                // The peer no longer owned the target when the hit arrived.
                s_dropReported++;
                return;
            }
            if ((flags & FlagSkipped) != 0)
            {
                // Another hook skipped the damage.
                s_skipped++;
                return;
            }
            if ((flags & FlagApplied) == 0)
                return;
            if ((flags & FlagBlocked) != 0)
                s_blocked++;
            // at is the owner's timestamp when RPC_Damage arrived and sent.At is the attacker's
            // timestamp at send; for a remote owner these come from two different PCs' counters.
            long latency = at - sent.At;
            // Example: a 40 ms true delay between PCs whose counters differ by hours gives a huge
            // or negative value, so the sample is counted as clockOff instead.
            if (latency < 0 || latency > Ticks(MaxPlausibleSeconds))
            {
                s_clockOff++;
                return;
            }
            float ms = Ms(latency);
            // Answers from this peer come from SendAck's local shortcut, where attacker and owner
            // are the same peer.
            if (from == ZDOMan.GetSessionID())
                s_landLocal.Add(ms);
            else
                s_landRemote.Add(ms);
            // Stagger and knockback samples reuse the same send-to-arrival latency, so they
            // measure from the attacker's send.
            if ((flags & FlagStaggered) != 0)
                s_sendToStagger.Add(ms);
            if ((flags & FlagKnocked) != 0)
                s_sendToKnock.Add(ms);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)] // run before another mod's hook can return early
        private static void RpcDamage_Prefix(Character __instance, HitData hit)
        {
            // Cleared first, so a value left by an earlier call whose postfix did not match cannot
            // be taken for this one.
            s_inDamage = null;
            if (hit == null || __instance == null)
                return;
            bool census = CensusOn();
            bool order = OrderOn();
            if (!census && !order)
                return;
            try
            {
                if (order)
                {
                    // The target and the attacker are marked in a fight on every peer the hit reaches, owner or not.
                    MarkFight(__instance.GetZDOID(), false);
                    MarkFight(hit.m_attacker, false);
                }
                if (!census)
                    return;
                // Captured before the original runs: ownership and blocking state as they were
                // when the hit arrived.
                s_inDamage = __instance;
                s_inDamageAt = Now();
                s_inDamageHash = HitHash(hit);
                s_inDamageOwner = __instance.IsOwner();
                // FlagBlocked is set only for a blockable hit on a target that is blocking at
                // arrival.
                s_inDamageFlags = hit.m_blockable && __instance.IsBlocking() ? FlagBlocked : (byte)0;
            }
            catch (Exception e)
            {
                s_inDamage = null;
                Fail("Character.RPC_Damage census", e);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPostfix]
        private static void RpcDamage_Postfix(Character __instance, long sender, bool __runOriginal)
        {
            // Only the call the prefix recorded answers; with the census off, or after a failed
            // prefix, s_inDamage is null.
            if (s_inDamage == null || s_inDamage != __instance)
                return;
            s_inDamage = null;
            try
            {
                byte flags = s_inDamageFlags;
                ZDOID id = __instance.GetZDOID();
                // Skipped takes precedence: if another hook stopped RPC_Damage, ownership is not
                // checked.
                if (!__runOriginal)
                    flags |= FlagSkipped;
                else if (!s_inDamageOwner)
                {
                    flags |= FlagNotOwner;
                    s_dropHere++;
                }
                else
                {
                    flags |= FlagApplied;
                    s_appliedHere++;
                    // A new target is stored only while the table has room; an existing one is
                    // always refreshed.
                    if (s_recentHits.Count < MaxRecentHits || s_recentHits.ContainsKey(id))
                        s_recentHits[id] = s_inDamageAt;
                }
                // Every recorded RPC_Damage answers its sender, so skipped and not-owner cases
                // reach the attacker too.
                SendAck(sender, id, s_inDamageHash, s_inDamageAt, flags);
                Tick(Now());
            }
            catch (Exception e)
            {
                Fail("Character.RPC_Damage answer", e);
            }
        }

        /// <summary>
        /// Sends the answer to the attacking peer; when that is this peer, the answer goes straight
        /// to OnAck with no RPC.
        /// </summary>
        private static void SendAck(long to, ZDOID target, int hash, long at, byte flags)
        {
            if (ZDOMan.instance == null)
                return;
            if (to == ZDOMan.GetSessionID())
            {
                OnAck(to, target, hash, at, flags);
                return;
            }
            ZRoutedRpc? rpc = ZRoutedRpc.instance;
            if (to == 0 || rpc == null)
                return;
            ZPackage pkg = new ZPackage();
            pkg.Write(target);
            pkg.Write(hash);
            pkg.Write(at);
            pkg.Write(flags);
            // Routed to the sender's session id, using the RPC name that EnsureAckRpc registered
            // on that side.
            rpc.InvokeRoutedRPC(to, AckRpc, pkg);
            s_acksSent++;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
        [HarmonyPrefix]
        private static void RpcStagger_Prefix(Character? __instance, out bool __state)
        {
            // Defaults to true, meaning already staggering, so the postfix does nothing when the
            // key is off or the instance is null.
            __state = true;
            if (__instance == null || !StaggerOn())
                return;
            __state = __instance.IsStaggering();
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
        [HarmonyPostfix]
        private static void RpcStagger_Postfix(Character? __instance, bool __state)
        {
            // Only a change from not staggering to staggering is counted, so repeated stagger
            // calls during one stagger are ignored.
            if (__state || __instance == null || !StaggerOn())
                return;
            try
            {
                long now = Now();
                // A stagger during the damage in flight, or within 2 s of a recent hit applied here.
                if (__instance == s_inDamage)
                {
                    s_inDamageFlags |= FlagStaggered;
                    s_arriveToStagger.Add(Ms(now - s_inDamageAt));
                }
                else if (s_recentHits.TryGetValue(__instance.GetZDOID(), out long hitAt) && now - hitAt <= Ticks(LostAfterSeconds))
                    s_staggerByCall.Add(Ms(now - hitAt));
                else
                    s_staggerNoHit++;
            }
            catch (Exception e)
            {
                Fail("Character.RPC_Stagger census", e);
            }
        }

        // A knockback during the damage in flight.
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), typeof(Vector3), typeof(float))]
        [HarmonyPostfix]
        private static void Pushback_Postfix(Character __instance, float pushForce)
        {
            // Counts only pushbacks inside the recorded damage call with a positive force that
            // left the character knocked back.
            if (pushForce <= 0f || __instance == null || __instance != s_inDamage || !StaggerOn())
                return;
            if (!__instance.IsKnockedBack())
                return;
            s_inDamageFlags |= FlagKnocked;
            s_arriveToKnock.Add(Ms(Now() - s_inDamageAt));
        }

        // The first position change seen after a pushing hit was sent. The watches are dropped when the key is off.
        internal static void OnDeserialize(ZDO? zdo)
        {
            // Cheap early exit for the common case of no open watches.
            if (s_watches.Count == 0 || zdo == null)
                return;
            if (!StaggerOn())
            {
                s_watches.Clear();
                return;
            }
            if (!s_watches.TryGetValue(zdo.m_uid, out Watch watch))
                return;
            // Compared in squared metres, so any move under 5 cm from the start position leaves
            // the watch open.
            if ((zdo.GetPosition() - watch.From).sqrMagnitude < MovedMetresSqr)
                return;
            s_watches.Remove(zdo.m_uid);
            s_sendToMove.Add(Ms(Now() - watch.At));
        }

        /// <summary>
        /// Runs at most once per PruneSeconds; on each run it expires pending hits, watches, recent
        /// hits and fight marks, then reports and resets when the window has ended.
        /// </summary>
        private static void Tick(long now)
        {
            if (now < s_nextPrune)
                return;
            s_nextPrune = now + Ticks(PruneSeconds);
            // Hits, watches and recent hits older than LostAfterSeconds are pruned against this
            // cutoff.
            long oldest = now - Ticks(LostAfterSeconds);
            if (s_pending.Count > 0)
            {
                s_staleKeys.Clear();
                foreach (KeyValuePair<HitKey, Sent> entry in s_pending)
                {
                    if (entry.Value.At > oldest)
                        continue;
                    s_staleKeys.Add(entry.Key);
                    // The owner recorded at send time decides the class; the owner might have
                    // changed since.
                    long owner = entry.Value.Owner;
                    // Lost only if the owner is this peer or has answered before; otherwise the owner runs no census.
                    if (owner == ZDOMan.GetSessionID() || s_answering.Contains(owner))
                        s_lost++;
                    else
                        s_unanswered++;
                }
                // Removal runs after the loop because a Dictionary cannot be changed while it is
                // being enumerated.
                foreach (HitKey key in s_staleKeys)
                    s_pending.Remove(key);
            }
            if (s_watches.Count > 0)
            {
                s_staleIds.Clear();
                foreach (KeyValuePair<ZDOID, Watch> entry in s_watches)
                    if (entry.Value.At <= oldest)
                        s_staleIds.Add(entry.Key);
                foreach (ZDOID id in s_staleIds)
                    s_watches.Remove(id);
                // Every expired watch is a pushing hit whose target did not move within
                // LostAfterSeconds.
                s_noMove += s_staleIds.Count;
            }
            // Recent hits are pruned only once the table holds more than MaxWatches entries;
            // smaller tables keep stale entries, which the stagger check rejects by age.
            if (s_recentHits.Count > MaxWatches)
            {
                s_staleIds.Clear();
                foreach (KeyValuePair<ZDOID, long> entry in s_recentHits)
                    if (entry.Value <= oldest)
                        s_staleIds.Add(entry.Key);
                foreach (ZDOID id in s_staleIds)
                    s_recentHits.Remove(id);
            }
            if (s_fightObjects.Count > 0)
            {
                // Expired fight marks drop out here.
                s_staleIds.Clear();
                foreach (KeyValuePair<ZDOID, long> entry in s_fightObjects)
                    if (entry.Value <= now)
                        s_staleIds.Add(entry.Key);
                foreach (ZDOID id in s_staleIds)
                    s_fightObjects.Remove(id);
            }
            if (now < s_nextReport)
                return;
            // The first window starts at the first Tick, not at a window boundary, so it is reset
            // without being logged.
            bool firstWindow = s_nextReport == 0;
            s_nextReport = now + Ticks(ReportSeconds);
            // Counters are reset even when debug logging is off, so each report covers only its
            // own window.
            if (!firstWindow && LoggerOptions.DebugEnabled)
                Report();
            ResetWindow();
        }

        /// <summary>
        /// Writes up to three debug lines, one for each key that is on and has something to show.
        /// </summary>
        private static void Report()
        {
            if (HitOn() && (s_sent > 0 || s_appliedHere > 0 || s_dropHere > 0 || s_unmatched > 0))
                LoggerOptions.LogDebug("[FightCensus] hits, last 10 s: sent " + s_sent + " (" + s_sentRemote + " to a target another peer owns). " +
                    "Landed at the other owner: " + s_landRemote.Describe() + "; landed here: " + s_landLocal.Describe() + ". " +
                    "Lost (no answer in " + (long)LostAfterSeconds + " s from an owner that answers) " + s_lost + "; unanswered (owner runs no census) " + s_unanswered + "; " +
                    "dropped at a peer that no longer owned the target: " + s_dropReported + " reported back, " + s_dropHere + " here; " +
                    "taken by another hook (forwarded or dodged) " + s_skipped + "; blocked " + s_blocked + "; clock mismatch (other PC) " + s_clockOff + "; " +
                    "answers matching no hit " + s_unmatched + "; not tracked (table full) " + s_overflow + ". " +
                    "As owner here: " + s_appliedHere + " applied, " + s_acksSent + " answers sent. Times are this PC's performance counter.");

            // The stagger line is skipped when every window and counter in it is zero.
            if (StaggerOn() && s_arriveToStagger.Total + s_arriveToKnock.Total + s_sendToStagger.Total + s_sendToKnock.Total + s_staggerByCall.Total + s_sendToMove.Total + s_noMove + s_staggerNoHit > 0)
                LoggerOptions.LogDebug("[FightCensus] stagger and knockback, last 10 s: " +
                    "hit sent to stagger on the owner " + s_sendToStagger.Describe() + "; hit sent to knockback on the owner " + s_sendToKnock.Describe() + "; " +
                    "on the owner here, hit arrival to stagger " + s_arriveToStagger.Describe() + ", to knockback " + s_arriveToKnock.Describe() + "; " +
                    "stagger by its own call after a hit " + s_staggerByCall.Describe() + " (" + s_staggerNoHit + " with no hit in the last 2 s); " +
                    "seen here: pushing hit sent to the target's first position change " + s_sendToMove.Describe() + ", no change within 2 s " + s_noMove + ".");

            if (OrderOn() && (s_lists > 0 || LaneFight > 0))
                LoggerOptions.LogDebug("[FightOrder] last 10 s: world-update lists " + s_lists + ", reordered " + s_reordered + "; " +
                    "fight objects moved ahead " + (s_movedHead + s_movedAfter) + " (" + s_movedHead + " inside the group the game sends first, " + s_movedAfter + " right after it); " +
                    "own character put first " + s_ownFirst + "; lists left in the game's order for bulk's turn " + s_vanillaTurns + "; " +
                    "fight objects over the cap of " + MaxFightPerList + " a list " + s_capped + "; fight table full " + s_marksFull + ". " +
                    "Steam hits and staggers sent " + LaneFight + ", " + LaneQueued + " had to wait, " + LaneJumped + " went ahead of " + LaneJumpedOver + " " +
                    "world-update packet(s) (" + LaneJumpedBytes + " bytes), " + LaneCapped + " kept their place (byte cap " + FightLane.MaxJumpBytesPerFrame + " a frame); " +
                    "objects marked in a fight by relayed hits " + LaneMarked + ".");
        }

        /// <summary>
        /// Zeroes only the per-window counters and windows; pending hits, watches, answering peers
        /// and fight marks carry over into the next window.
        /// </summary>
        private static void ResetWindow()
        {
            s_sent = s_sentRemote = s_lost = s_unanswered = s_dropReported = s_dropHere = s_skipped = s_blocked = s_clockOff = s_unmatched = s_overflow = 0;
            s_appliedHere = s_acksSent = 0;
            s_landRemote.Reset();
            s_landLocal.Reset();
            s_sendToStagger.Reset();
            s_sendToKnock.Reset();
            s_arriveToStagger.Reset();
            s_arriveToKnock.Reset();
            s_staggerByCall.Reset();
            s_sendToMove.Reset();
            s_noMove = s_staggerNoHit = 0;
            s_marksFull = s_capped = s_vanillaTurns = s_ownFirst = s_movedAfter = s_movedHead = s_reordered = s_lists = 0;
            LaneMarked = LaneCapped = LaneJumpedBytes =
                LaneJumpedOver = LaneJumped = LaneQueued = LaneFight = 0;
        }

        // --- Fight-first world-update order -------------------------------------------------

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ServerSortSendZDOS))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // after other hooks on the same list
        private static void ServerSort_Postfix(List<ZDO>? objects, ZDOMan.ZDOPeer? peer)
        {
            // Lists under two entries are left alone, since there is nothing to reorder.
            if (!OrderOn() || objects == null || objects.Count < 2 || peer?.m_peer == null)
                return;
            try
            {
                Reorder(objects, peer, server: true);
            }
            catch (Exception e)
            {
                Fail("server send order", e);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ClientSortSendZDOS))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void ClientSort_Postfix(List<ZDO>? objects, ZDOMan.ZDOPeer? peer)
        {
            if (!OrderOn() || objects == null || objects.Count < 2 || peer?.m_peer == null)
                return;
            try
            {
                Reorder(objects, peer, server: false);
            }
            catch (Exception e)
            {
                Fail("client send order", e);
            }
        }

        /// <summary>
        /// Rewrites the list in place as own ZDO, fight objects in the head group, other head
        /// objects, fight objects after the head, then the rest. Each group keeps its relative
        /// order and no entry is added or removed. Example: six objects with head 2, where B and E
        /// are fight objects and the cap is min(8, 3) = 3. A, B, C, D, E, F becomes B, A, E, C, D,
        /// F.
        /// </summary>
        private static void Reorder(List<ZDO> objects, ZDOMan.ZDOPeer peer, bool server)
        {
            long now = Now();
            // Tick runs first so expired fight marks are gone before IsFight reads the table.
            Tick(now);
            s_lists++;

            // Every fourth list a peer gets keeps the game's own order.
            s_turns.TryGetValue(peer, out int turn);
            // The table is emptied only when it is full and this peer is new; every peer's count
            // then restarts from zero.
            if (s_turns.Count >= MaxWatches && turn == 0)
                s_turns.Clear(); // a disconnected peer left its entry behind
            // Turns 1, 2 and 3 are reordered and turn 4 keeps the game's order, then the pattern
            // repeats.
            s_turns[peer] = turn = turn + 1;
            if (turn % VanillaTurnEvery == 0)
            {
                s_vanillaTurns++;
                return;
            }

            // Runs before the empty check, so projectiles added to the scene are picked up even
            // while no object is marked.
            ScanProjectiles();

            // On a client, the local player's own ZDO goes first.
            ZDOID ownId = !server && Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            if (s_fightObjects.Count == 0 && s_projectiles.Count == 0 && ownId.IsNone())
                return; // nothing to lift

            long receiver = peer.m_peer.m_uid;
            int n = objects.Count;
            // The group the game sends first, then the rest.
            int head = 0;
            // The head is the leading run only; matching objects after the first non-matching one
            // are not in it.
            while (head < n && IsFirstGroup(objects[head], server, receiver))
                head++;
            // At most half the list, and no more than MaxFightPerList, is lifted.
            int max = Math.Max(1, Math.Min(MaxFightPerList, n / 2));
            int lifted = 0;
            int firstFight = -1;
            ZDO? own = null;
            for (int i = 0; i < n; i++)
            {
                ZDO zdo = objects[i];
                // The own ZDO is promoted only if it lies inside the head group; found later, it
                // is handled like any other object.
                if (i < head && own == null && !ownId.IsNone() && zdo.m_uid.Equals(ownId))
                {
                    own = zdo; // placed first below
                    continue;
                }
                bool fight = IsFight(zdo, now);
                // Fight objects past the cap stay where they are, in order with the rest.
                if (fight && lifted >= max)
                {
                    s_capped++;
                    fight = false;
                }
                if (fight)
                {
                    lifted++;
                    if (firstFight < 0)
                        firstFight = i;
                }
                // One forward pass keeps each group in the game's order.
                if (i < head)
                    (fight ? s_fightHead : s_restHead).Add(zdo);
                else
                    (fight ? s_fightAfter : s_restAfter).Add(zdo);
            }
            // promote is false when the own ZDO is already at index 0, so that case alone does not
            // rewrite the list.
            bool promote = own != null && objects[0] != own;
            if ((lifted > 0 && !AlreadyInPlace(firstFight, head)) || promote)
            {
                // The four groups plus the optional own ZDO hold exactly n objects, so writing
                // them back fills the list with no gap and no leftover.
                int w = 0;
                if (own != null)
                    objects[w++] = own;
                for (int i = 0; i < s_fightHead.Count; i++)
                    objects[w++] = s_fightHead[i];
                for (int i = 0; i < s_restHead.Count; i++)
                    objects[w++] = s_restHead[i];
                for (int i = 0; i < s_fightAfter.Count; i++)
                    objects[w++] = s_fightAfter[i];
                for (int i = 0; i < s_restAfter.Count; i++)
                    objects[w++] = s_restAfter[i];
                s_reordered++;
                s_movedHead += s_fightHead.Count;
                s_movedAfter += s_fightAfter.Count;
                if (promote)
                    s_ownFirst++;
            }
            // Cleared in every case, including when the list was not rewritten.
            s_fightHead.Clear();
            s_restHead.Clear();
            s_fightAfter.Clear();
            s_restAfter.Clear();
        }

        // A single fight object that already sits first, or first after the head group.
        private static bool AlreadyInPlace(int firstFightAt, int head)
        {
            // Only one fight object is checked; with two or more the list is always rewritten.
            return s_fightHead.Count + s_fightAfter.Count == 1 && (firstFightAt == 0 || firstFightAt == head);
        }

        // The leading run of prioritized objects; on a server list, only those owned by a peer other than the receiver.
        private static bool IsFirstGroup(ZDO zdo, bool server, long receiver)
        {
            if (zdo.Type != ZDO.ObjectType.Prioritized)
                return false;
            // On a client every prioritized object qualifies; on a server an object with no owner
            // or owned by the receiver ends the head group.
            return !server || (zdo.HasOwner() && zdo.GetOwner() != receiver);
        }

        // Marked in a fight and not yet expired, or a projectile prefab.
        private static bool IsFight(ZDO zdo, long now)
        {
            // An expired mark still in the table counts as no fight until Tick removes it.
            return (s_fightObjects.TryGetValue(zdo.m_uid, out long until) && until > now)
                || s_projectiles.Contains(zdo.GetPrefab());
        }

        // Only prefabs added since the last scan are looked at.
        private static void ScanProjectiles()
        {
            // Scanning resumes at s_projectileScanned, so prefabs before that index are not looked
            // at again.
            List<GameObject>? prefabs = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null;
            if (prefabs == null || prefabs.Count <= s_projectileScanned)
                return;
            int before = s_projectiles.Count;
            for (int i = s_projectileScanned; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab != null && prefab.GetComponent<Projectile>() != null)
                    s_projectiles.Add(prefab.name.GetStableHashCode());
            }
            s_projectileScanned = prefabs.Count;
            // Logs each time the scan runs, which happens only when the prefab count has grown.
            LoggerOptions.LogDebug("[FightOrder] " + (s_projectiles.Count - before) + " projectile prefab(s) found (" + s_projectiles.Count + " in all); they count as fight objects.");
        }

        /// <summary>
        /// Pending-hit key: equal only when both target id and hit hash match.
        /// </summary>
        private struct HitKey : IEquatable<HitKey>
        {
            public ZDOID Target;
            public int Hash;

            public bool Equals(HitKey other) => Hash == other.Hash && Target.Equals(other.Target);

            public override bool Equals(object obj) => obj is HitKey key && Equals(key);

            /// <summary>
            /// Multiplies the ZDOID hash by 397 and XORs in the hit hash, so keys that differ only
            /// in Hash still spread across buckets.
            /// </summary>
            public override int GetHashCode() => (Target.GetHashCode() * 397) ^ Hash;
        }

        /// <summary>
        /// Latency samples for one window: Total and Max count every sample, while percentiles use
        /// only the first 256 stored.
        /// </summary>
        private sealed class Window
        {
            /// <summary>
            /// Reset only zeroes the count; old values beyond it are overwritten before they are
            /// read.
            /// </summary>
            private readonly float[] m_values = new float[256];
            private int m_count;

            public int Total;
            public float Max;

            public void Add(float ms)
            {
                Total++;
                if (ms > Max)
                    Max = ms;
                if (m_count < m_values.Length)
                    m_values[m_count++] = ms;
            }

            public void Reset()
            {
                m_count = 0;
                Total = 0;
                Max = 0;
            }

            public string Describe()
            {
                if (Total == 0)
                    return "none";
                // Sorts the stored samples in place; the insertion order is not needed after this.
                Array.Sort(m_values, 0, m_count);
                return Total + " (p50 " + At(0.5).ToString("F0") + " ms, p95 " + At(0.95).ToString("F0") + " ms, max " + Max.ToString("F0") + " ms)";
            }

            /// <summary>
            /// Nearest-rank percentile over stored samples: with 10 samples, p50 picks index
            /// ceil(5) - 1 = 4 and p95 picks ceil(9.5) - 1 = 9; the clamp keeps the index in range.
            /// </summary>
            private float At(double q) => m_values[Mathf.Clamp((int)Math.Ceiling(q * m_count) - 1, 0, m_count - 1)];
        }

        /// <summary>
        /// Send timestamp on this peer and the owner's session id at send time, used for latency
        /// and for classifying a timed-out hit.
        /// </summary>
        private struct Sent
        {
            public long At;
            public long Owner;
        }

        /// <summary>
        /// When a pushing hit was sent and where the target was then, used for the send-to-move
        /// sample.
        /// </summary>
        private struct Watch
        {
            public long At;
            public Vector3 From;
        }
    }
}
