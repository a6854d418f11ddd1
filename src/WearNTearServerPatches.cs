using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    /// <summary>
    ///     Server-side fast-path for vanilla WearNTear pieces whose m_damages
    ///     all resolve to Ignore or Immune. Skipping WearNTear.UpdateWear on
    ///     those pieces avoids no-change ZDO writebacks for pieces that can
    ///     never take damage.
    /// </summary>
    [HarmonyPatch]
    public static class WearNTearServerPatches
    {
        /// <summary>
        ///     Prefix on WearNTear.UpdateWear. Skips the original only under these
        ///     conditions, in this order:
        ///       1. ConfigEnableWNTServerOptimization is true.
        ///       2. ZNet.instance is not null and IsDedicated() is true.
        ///       3. The piece's ZNetView is valid and IsOwner() is true.
        ///       4. WearNTearClassifier.IsFullyInvulnerable(__instance) is true.
        ///     On the listen-host path (ZNet.instance.IsDedicated() == false) this
        ///     prefix returns true immediately, leaving vanilla behaviour intact
        ///     for SP and listen-host play.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
        [HarmonyPrefix]
        public static bool UpdateWear_Prefix(WearNTear __instance)
        {
            // Returning true runs the original UpdateWear, and returning false skips it.
            if (!BelriRio.ConfigEnableWNTServerOptimization.Value)
                return true;

            // Single-player and listen-host play always take the vanilla path.
            if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                return true;

            ZNetView nv = __instance.m_nview;
            // The skip applies only to valid views this server owns. Every other piece runs the
            // original unchanged.
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
                return true;

            // The result is not cached, so a later change to m_damages takes effect on the next
            // call.
            return !WearNTearClassifier.IsFullyInvulnerable(__instance);
        }
    }
}
