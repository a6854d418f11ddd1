using HarmonyLib;

namespace BelriRio
{
    // Guards ZPlayFabMatchmaking.OnCheckJoinCodeSuccess: when the join-code search
    // returns no lobby list, null entries or lobbies without an owner, vanilla throws
    // a NullReferenceException inside its PlayFab callback. The check is retried
    // instead, and the server is unregistered once no retries are left.
    [HarmonyPatch]
    public static class PlayFabJoinCodeGuard
    {
        [HarmonyPatch(typeof(ZPlayFabMatchmaking), "OnCheckJoinCodeSuccess")]
        [HarmonyPrefix]
        private static bool CheckJoinCodeResult(ZPlayFabMatchmaking __instance, PlayFab.MultiplayerModels.FindLobbiesResult result)
        {
            var lobbies = result?.Lobbies;
            // -1 marks a missing result or lobby list. An empty list counts 0 and passes through
            // to vanilla.
            var count = lobbies?.Count ?? -1;
            var nullEntries = 0;
            var ownerless = 0;
            if (lobbies != null)
                foreach (var lobby in lobbies)
                {
                    if (lobby == null) { nullEntries++; continue; }
                    if (lobby.Owner == null) ownerless++;
                }
            LoggerOptions.LogDebug("[PlayFabJoinCode] join-code check result: "
                + (count < 0 ? "no lobby list" : $"{count} lobby(ies)") + ", " + $"{nullEntries} null entry(ies), {ownerless} without an owner; retries left {__instance.m_retries}");

            // Only a list with no null entries and no ownerless lobbies reaches the game.
            if (count >= 0 && nullEntries == 0 && ownerless == 0)
                return true; // genuine result: hand it to the game untouched

            if (__instance.m_retries > 0)
            {
                // Each bad result consumes a retry, so rechecks stop after m_retries of them.
                __instance.m_retries--;
                LoggerOptions.LogWarning("[PlayFabJoinCode] GUARD: the join-code check got "
                    + (count < 0 ? "no lobby list" : $"{nullEntries} null / {ownerless} ownerless of {count} lobby(ies)") + "; " + $"vanilla would throw (NullReferenceException in OnCheckJoinCodeSuccess). Checking again ({__instance.m_retries} retries left).");
                __instance.ScheduleJoinCodeCheck();
            }
            else
            {
                LoggerOptions.LogWarning("[PlayFabJoinCode] GUARD: the join-code check still has no usable lobby after every retry; unregistering, as vanilla does when none comes back.");
                __instance.UnregisterServer();
            }
            // Both guard branches skip the vanilla method, so it never sees the bad result.
            return false;
        }
    }
}
