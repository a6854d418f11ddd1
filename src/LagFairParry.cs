using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    /// The parry window as the attacker saw it. A block only counts as perfect
    /// inside the first 0.25 s after it is raised, timed at the local client, so
    /// a parry timed on what you saw lands on a block raised earlier than it
    /// looked. When a hit from a creature another game runs meets the local
    /// player's block, the block counts as raised that much earlier for the call.
    /// </summary>
    [HarmonyPatch]
    internal static class LagFairParry
    {
        internal static ConfigEntry<bool> ConfigEnabled;
        internal static ConfigEntry<bool> ConfigVerify;

        /// <summary>The most the block timer is moved back, however high the ping.</summary>
        private const float MaxShiftSeconds = 0.15f;

        /// <summary>The game's own parry window, ItemDrop: blockTimer less than this.</summary>
        private const float VanillaWindowSeconds = 0.25f;

        /// <summary>How often, and only if something happened, the counts go to the debug log.</summary>
        private const float CensusSeconds = 30f;

        private struct Shift
        {
            public bool On;
            public float Original;
            public float Shifted;
            public float Delay;
            public bool Granted;
        }

        private static readonly AccessTools.FieldRef<Humanoid, float> s_blockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        private static readonly AccessTools.FieldRef<Character, ZNetView> s_view =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private static int c_seen;              // the local player blocking an attacker
        private static int c_vanillaPerfect;    // perfect by the game's own timing
        private static int c_granted;           // perfect only through the shift
        private static int c_localAttacker;     // the attacker's creature is ours, so no change
        private static int c_notBlocking;
        private static int c_verifyBad;
        private static float s_nextCensus;
        private static bool s_said;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("10 - Server Authority", "Lag-Fair Parry", false,
                Cfg.Basic("A hit from a monster or player run by another game counts your block as raised a "
                        + "little earlier (2 × ping, at most 150 ms) for the perfect-block (parry) timing, so a "
                        + "parry timed to what you see works with lag. Set on the server; off = the game's timing."));
            ConfigVerify = config.Bind("10 - Server Authority", "Verify Lag-Fair Parry", false,
                Cfg.Adv("Testing aid: checks after every adjusted block that the block timer is back to its exact value, and logs each parry the adjustment made."));
        }

        /// <summary>
        /// Puts the adjusted block timer in place for the duration of
        /// Humanoid.BlockAttack; the finalizer below restores it on every way out.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyPrefix]
        private static void Prefix(Humanoid __instance, Character attacker, out Shift __state)
        {
            // Starts with On false, so every early return below leaves the finalizer nothing to
            // undo.
            __state = default(Shift);
            // The casts to object compare references, skipping Unity's overloaded == for destroyed
            // objects.
            if (!LagFairParryInputs.ParryOn || __instance == null || (object)__instance != Player.m_localPlayer)
            {
                return;
            }

            if (attacker == null || (object)attacker == __instance)
            {
                return;
            }

            ZNetView view = s_view(attacker);
            if (view == null || !view.IsValid())
            {
                return;
            }

            c_seen++;

            // The attacker is run by this game: its timing is already local, so nothing moves.
            if (view.IsOwner())
            {
                c_localAttacker++;
                Census();
                return;
            }

            float now = s_blockTimer(__instance);
            // A negative timer is counted as not blocking and is left alone.
            if (now < 0f)
            {
                c_notBlocking++;
                Census();
                return;
            }

            // 2 × ping, capped.
            float shift = Mathf.Min(2f * LagFairParryInputs.PingSeconds, MaxShiftSeconds);
            // Written as !(shift > 0) so that a NaN ping is rejected along with zero or negative
            // values.
            if (!(shift > 0f))
            {
                Census();
                return;
            }

            // Clamped at zero so the timer never goes negative. For example, a 300 ms block with
            // 50 ms ping is shifted by 100 ms to 200 ms, which falls under the 250 ms window and
            // is granted. At 100 ms ping the shift is capped at 150 ms.
            float shifted = Mathf.Max(0f, now - shift);
            bool vanillaPerfect = now < VanillaWindowSeconds;
            bool shiftedPerfect = shifted < VanillaWindowSeconds;
            if (vanillaPerfect)
            {
                c_vanillaPerfect++;
            }

            // Granted marks only the parries the shift created; blocks that were already perfect
            // keep Granted false.
            __state = new Shift
            {
                On = true, Original = now, Shifted = shifted, Delay = shift,
                Granted = shiftedPerfect && !vanillaPerfect,
            };
            // This write is temporary. The finalizer must put Original back, or the player's block
            // timer would stay shifted after the hit.
            s_blockTimer(__instance) = shifted;

            if (__state.Granted)
            {
                c_granted++;
                // Static, so this info line appears once per process, not once per block.
                if (!s_said)
                {
                    s_said = true;
                    LoggerOptions.LogInfo("[LagFairParry] Lag-Fair Parry is on: a parry that lag would have missed counted (first one this session)");
                }

                LoggerOptions.LogDebug($"[LagFairParry] parry by {attacker.m_name}'s hit counted: block raised "
                    + $"{now * 1000f:F0} ms before it arrived, {shift * 1000f:F0} ms path delay taken off "
                    + $"(game window {VanillaWindowSeconds * 1000f:F0} ms)");
            }

            Census();
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyFinalizer]
        private static Exception Finalizer(Humanoid __instance, Shift __state, bool __result, Exception __exception)
        {
            if (!__state.On || __instance == null)
            {
                return __exception;
            }

            // A finalizer runs whether BlockAttack returns or throws, so the restore happens on
            // every exit.
            s_blockTimer(__instance) = __state.Original;

            if (ConfigVerify != null && ConfigVerify.Value)
            {
                float now = s_blockTimer(__instance);
                // An exact comparison fits here because Original was just assigned back. Any
                // difference means something else wrote the timer.
                if (now != __state.Original)
                {
                    c_verifyBad++;
                    LoggerOptions.LogWarning($"[LagFairParry] verify: block timer {now} after the call, expected {__state.Original}");
                }

                if (__state.Granted)
                {
                    LoggerOptions.LogDebug($"[LagFairParry] verify: granted parry, BlockAttack returned {__result}"
                        + (__exception != null ? $", threw {__exception.GetType().Name}" : "")
                        + $", timer restored to {__state.Original * 1000f:F0} ms");
                }
            }

            // Returning the exception unchanged keeps Harmony rethrowing it, so the game sees the
            // same failure as before.
            return __exception;
        }

        private static void Census()
        {
            float now = Time.realtimeSinceStartup;
            // Census runs only from the prefix, so a report can come later than 30 s when no
            // blocks happen.
            if (now < s_nextCensus)
            {
                return;
            }

            // The next slot is booked even when nothing was seen, so idle periods write nothing.
            s_nextCensus = now + CensusSeconds;
            if (c_seen == 0)
            {
                return;
            }

            LoggerOptions.LogDebug($"[LagFairParry] last 30 s: {c_seen} block(s) against an attacker, "
                + $"{c_localAttacker} from one this game runs (no change), {c_notBlocking} not blocking, "
                + $"{c_vanillaPerfect} perfect by the game's own timing, {c_granted} perfect only through "
                + $"the path delay (ping {LagFairParryInputs.PingSeconds * 1000f:F0} ms)"
                + (ConfigVerify != null && ConfigVerify.Value ? $", verify failures {c_verifyBad}" : ""));

            // Each report covers only the counts gathered since the previous one.
            c_seen = c_vanillaPerfect = c_granted = c_localAttacker = c_notBlocking = c_verifyBad = 0;
        }
    }
}
