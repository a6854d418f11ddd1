/*
 * Holds back position writes from an owned, idle, non-player creature that moved under 2 cm and
 * turned under 1 degree since the last write that went through. Skip is asked per write, and
 * eligibility is checked once per synced object and cached. The baseline position and rotation
 * change only on writes that are allowed. Counters feed a debug line every 30 seconds, which also
 * prunes destroyed entries.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// Owner side: an idle creature's position can jitter by millimetres between
    /// writes (its movement code settling), and ZSyncTransform sends on ANY change,
    /// so a pen of standing animals generates regular traffic.
    ///
    /// When a creature is standing still (own RB velocity under 10 cm/s), only a
    /// real move (more than a couple of centimetres / a degree) reaches the ZDO.
    /// Players, ships, carts and items are never held back.
    /// </summary>
    internal static class IdleCreatureDeadband
    {
        internal static ConfigEntry<bool> ConfigOn;
        sealed class Entry { public bool Checked, Eligible, Has; public Vector3 Pos; public Quaternion Rot; }
        static readonly Dictionary<ZSyncTransform, Entry> s_entries = new Dictionary<ZSyncTransform, Entry>();
        static readonly List<ZSyncTransform> s_gone = new List<ZSyncTransform>();
        /// <summary>
        /// Squared thresholds avoid square roots: 0.0004 is 2 cm squared, 0.01 is 10 cm/s squared,
        /// and 0.0025 is 0.05 rad/s squared.
        /// </summary>
        const float MoveSqr = 0.0004f, TurnDeg = 1f, StillSpeedSqr = 0.1f * 0.1f, StillSpinSqr = 0.05f * 0.05f;
        const int MaxTracked = 8192;
        static int s_skipped, s_allowed; static float s_nextLog;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigOn = config.Bind("04 - Networking", "Idle Creature Deadband", false,
                Cfg.Adv("A creature standing still stops sending tiny position jitters (under 2 cm / 1 degree) to other players; any real movement is sent at once. Players, ships, carts and items are not affected. Less traffic near pens and herds."));
            // Changing the setting calls ZSyncHookGate.Refresh with a reason text.
            ConfigOn.SettingChanged += (s, e) => ZSyncHookGate.Refresh("Idle Creature Deadband changed");
        }

        internal static bool On { get { return ConfigOn != null && ConfigOn.Value; } }

        /// <summary>Called between deserializing a position and applying it. true = skip the write.</summary>
        internal static bool Skip(ZSyncTransform sync, Rigidbody body, ZNetView nview, bool wasOwner)
        {
            // Any failed check returns false and lets the write through. The object must be owned
            // both now and when the write began.
            if (!On || ReferenceEquals(sync, null) || nview == null || !nview.IsValid() || !nview.IsOwner()) return false;
            if (!wasOwner) return false;
            // The velocity written to the ZDO: a creature that is moving is never held back.
            if (nview.GetZDO().GetVec3(ZDOVars.s_velHash, Vector3.zero).sqrMagnitude >= StillSpeedSqr) return false;
            Entry entry;
            if (!s_entries.TryGetValue(sync, out entry))
            {
                // At the cap, destroyed entries are dropped first; if none are destroyed, the
                // whole table is cleared.
                if (s_entries.Count >= MaxTracked) Prune();
                s_entries[sync] = entry = new Entry();
            }
            if (!entry.Checked)
            {
                entry.Checked = true;
                Character c = sync.GetComponent<Character>();
                entry.Eligible = c != null && !c.IsPlayer() && sync.GetComponent<Ship>() == null
                    && sync.GetComponent<ItemDrop>() == null && sync.GetComponent<Vagon>() == null;
            }
            if (!entry.Eligible) return false;
            Vector3 pos = sync.transform.position;
            Quaternion rot = sync.transform.rotation;
            // A missing rigidbody counts as still. The first call only records a baseline, since
            // Has is false. Worked: a drift of 1 cm per write is skipped until it totals 2 cm from
            // the baseline, then that write goes out and becomes the new baseline.
            bool still = (body == null || (body.velocity.sqrMagnitude < StillSpeedSqr && body.angularVelocity.sqrMagnitude < StillSpinSqr))
                && entry.Has
                && (pos - entry.Pos).sqrMagnitude < MoveSqr && Quaternion.Angle(rot, entry.Rot) < TurnDeg;
            if (still) { s_skipped++; Report(); return true; } // baseline unchanged; the jitter never builds up
            entry.Has = true; entry.Pos = pos; entry.Rot = rot; s_allowed++;
            Report();
            return false;
        }

        static void Prune()
        {
            s_gone.Clear();
            // Unity's overloaded == treats destroyed components as null, so this finds entries
            // whose object is gone.
            foreach (var p in s_entries) if (p.Key == null) s_gone.Add(p.Key);
            foreach (var k in s_gone) s_entries.Remove(k);
            if (s_entries.Count >= MaxTracked) s_entries.Clear();
        }

        static void Report()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_nextLog) return;
            s_nextLog = now + 30f;
            Prune();
            if (s_skipped + s_allowed > 0 && LoggerOptions.DebugEnabled)
                LoggerOptions.LogDebug($"[Deadband] last 30 s: {s_skipped} idle creature transform write(s) skipped (under 2 cm / 1 deg), {s_allowed} written; {s_entries.Count} object(s) tracked");
            s_skipped = s_allowed = 0;
        }

        internal static void OnShutdown() { s_entries.Clear(); }
    }
}
