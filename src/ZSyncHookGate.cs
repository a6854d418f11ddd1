/*
 * Decides at runtime whether two Harmony prefixes on ZSyncTransform are attached. The OwnerSync
 * prefix from TransformWriteRate is attached while any of five roles is on. The CustomFixedUpdate
 * prefix from OwnershipHandoffPatches is attached on a dedicated server or while peers are
 * connected. Each gate keeps a flag and patches or unpatches only when the wanted state differs
 * from it. Config change events and ZNet lifecycle postfixes re-run the gates, and any exception
 * is logged as a warning instead of being thrown.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace BelriRio
{
    /// <summary>
    /// OwnerSync is shared by several features (the transform write limiter,
    /// remote motion stamps, the authoritative-simulation rescue, the idle
    /// creature deadband and the floating item deadband), so it can't belong
    /// to any one of them.
    ///
    /// Installed on demand, once any of those roles is switched on, and
    /// removed again once all of them are off. The write limiter and stamp
    /// settings are watched, so changes to them take effect without
    /// restarting.
    /// </summary>
    [HarmonyPatch]
    internal static class ZSyncHookGate
    {
        /// <summary>
        /// Each gate has its own Harmony id, so Unpatch with that owner id removes only this gate's
        /// prefix and leaves other patches on the method alone.
        /// </summary>
        private const string HarmonyId = "com.example.BelriRio.ownersync";
        private static Harmony s_harmony;
        private static bool s_attached;
        /// <summary>
        /// Guards the event subscriptions so a second Init call adds no duplicate handlers but
        /// still re-evaluates the gate.
        /// </summary>
        private static bool s_hooked;

        internal static bool OwnerSyncAttached { get { return s_attached; } }

        private const string HandoffId = "com.example.BelriRio.handoff";
        private static Harmony s_handoffHarmony;
        private static bool s_handoffAttached;
        internal static bool HandoffAttached { get { return s_handoffAttached; } }

        /// <summary>Call once config is bound. Watches the settings that can turn the hook on.</summary>
        internal static void Init(ConfigEntry<bool> limiter, ConfigEntry<string> prefabs,
            ConfigEntry<float> rate, ConfigEntry<bool> stamps)
        {
            if (!s_hooked)
            {
                s_hooked = true;
                // Null entries are skipped, and each handler passes a reason that ends up in the
                // debug log.
                if (limiter != null) limiter.SettingChanged += (_, __) => Refresh("Limit Transform Write Rate changed");
                if (prefabs != null) prefabs.SettingChanged += (_, __) => Refresh("Transform Write Rate Objects changed");
                if (rate != null) rate.SettingChanged += (_, __) => Refresh("Transform Writes Per Second changed");
                if (stamps != null) stamps.SettingChanged += (_, __) => Refresh("Send Remote Motion Timestamps changed");
            }
            // Runs on every Init call, even when the handlers were already subscribed earlier.
            Refresh("startup");
        }

        internal static void RefreshHandoff(string why, int peersAfter)
        {
            try
            {
                bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
                // For example, a listen host with 0 peers stays detached, and the first connection
                // (count 1) attaches the prefix. Without a ZNet instance this is false whatever
                // count is passed.
                bool want = ZNet.instance != null && (dedicated || peersAfter > 0);
                // Skips patching when nothing changed, so the prefix is never applied twice.
                if (want == s_handoffAttached) return;
                if (s_handoffHarmony == null) s_handoffHarmony = new Harmony(HandoffId);
                System.Reflection.MethodInfo sync = AccessTools.Method(typeof(ZSyncTransform), "CustomFixedUpdate");
                if (want)
                    s_handoffHarmony.Patch(sync, prefix: new HarmonyMethod(AccessTools.Method(typeof(OwnershipHandoffPatches), "ZSyncTransform_CustomFixedUpdate_Prefix")));
                else
                    s_handoffHarmony.Unpatch(sync, HarmonyPatchType.Prefix, HandoffId);
                // Set only after Patch or Unpatch returned, so if either throws the flag keeps its
                // old value and the next call tries again.
                s_handoffAttached = want;
                BelriRio.Log?.LogDebug("[ZSyncHooks] handoff prefix " + (want ? "attached" : "detached")
                    + " (" + why + "; " + (dedicated ? "dedicated" : peersAfter + " peer(s)") + ")");
            }
            catch (Exception ex)
            {
                BelriRio.Log?.LogWarning("[ZSyncHooks] handoff gate failed (" + why + "): " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// These postfixes run after the original ZNet method and read the peer count at that
        /// point.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
        private static void SessionStart() =>
            RefreshHandoff("session start", ZNet.instance != null ? ZNet.instance.GetPeers().Count : 0);

        [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPostfix]
        private static void PeerJoined() =>
            RefreshHandoff("a peer connected", ZNet.instance != null ? ZNet.instance.GetPeers().Count : 1);

        [HarmonyPatch(typeof(ZNet), "Disconnect"), HarmonyPostfix]
        private static void PeerLeft() =>
            RefreshHandoff("a peer left", ZNet.instance != null ? ZNet.instance.GetPeers().Count : 0);

        [HarmonyPatch(typeof(ZNet), "Shutdown"), HarmonyPostfix]
        private static void SessionEnd() => RefreshHandoff("session end", 0);

        internal static void Refresh(string why)
        {
            try
            {
                // The limiter counts only when it is enabled, the object list is not blank and the
                // rate is above zero, so a rate of 0 leaves it off even when enabled.
                bool limiter = TransformWriteRate.ConfigEnabled != null && TransformWriteRate.ConfigEnabled.Value
                    && !string.IsNullOrWhiteSpace(TransformWriteRate.ConfigPrefabs?.Value)
                    && TransformWriteRate.ConfigWritesPerSecond != null && TransformWriteRate.ConfigWritesPerSecond.Value > 0f;
                bool stamps = RemoteMotion.ConfigSendStamps != null && RemoteMotion.ConfigSendStamps.Value;
                bool rescue = ServerAuthorityPatches.SimulationActive;
                bool deadband = IdleCreatureDeadband.On;
                bool floating = TransformWriteRate.FloatOn;
                // A single active role is enough to keep the prefix attached, and it is removed
                // only when all five are off.
                bool want = limiter || stamps || rescue || deadband || floating;
                string roles = "write limit " + (limiter ? "on" : "off") + ", motion stamps " + (stamps ? "on" : "off")
                    + ", SSS rescue " + (rescue ? "on" : "off") + ", idle deadband " + (deadband ? "on" : "off")
                    + ", floating item deadband " + (floating ? "on" : "off");
                // When nothing changed, the current state is logged and Harmony is left untouched.
                if (want == s_attached)
                {
                    BelriRio.Log?.LogDebug("[ZSyncHooks] OwnerSync stays " + (want ? "attached" : "detached") + " (" + why + "; " + roles + ")");
                    return;
                }
                if (s_harmony == null) s_harmony = new Harmony(HarmonyId);
                System.Reflection.MethodInfo sync = AccessTools.Method(typeof(ZSyncTransform), "OwnerSync");
                if (want)
                    s_harmony.Patch(sync, prefix: new HarmonyMethod(AccessTools.Method(typeof(TransformWriteRate), "OwnerSync_Prefix")));
                else
                    s_harmony.Unpatch(sync, HarmonyPatchType.Prefix, HarmonyId);
                // Updated only after Harmony succeeded, which keeps the flag matching the real
                // patch state.
                s_attached = want;
                BelriRio.Log?.LogDebug("[ZSyncHooks] OwnerSync " + (want ? "attached" : "detached") + " (" + why + "; " + roles + ")");
            }
            catch (Exception ex)
            {
                // Failures leave the attached flag as it was, so the next settings change or call
                // retries the switch.
                BelriRio.Log?.LogWarning("[ZSyncHooks] OwnerSync gate failed (" + why + "): " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
