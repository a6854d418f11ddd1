using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BelriRio
{
    // When a player teleports, their map icon jumps with them instead of sliding.
    // On the client, icons more than JumpMeters from the player list are moved at once.
    // On the server, the player list is sent right away when a player's reported
    // position is more than JumpMeters from their last listed position.
    [HarmonyPatch]
    internal static class MapPinJump
    {
        internal static ConfigEntry<bool> ConfigEnabled;

        private const float JumpMeters = 64f;

        // At most one player list per this interval.
        private const float ListSeconds = 0.5f;

        // Log spacing, so frequent moves are summed up rather than reported one by one.
        private const float LogSeconds = 5f;

        private static float s_nextList;
        private static float s_nextPinLog;
        private static float s_nextServerLog;
        private static int s_pinsSinceLog;
        private static int s_sentSinceLog;
        private static int s_heldSinceLog;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("03 - Player Sync", "Map Icons Jump With Teleports", true,
                Cfg.Adv("When another player teleports, their map icon goes straight to the new place "
                    + "instead of sliding across the map.", null));
        }

        /// <summary>
        /// Before InitConfig binds the entry, the feature counts as off.
        /// </summary>
        private static bool On => ConfigEnabled != null && ConfigEnabled.Value;

        // -------- Client: the icon follows the player, not the 5 s list --------

        [HarmonyPatch(typeof(Minimap), "UpdatePlayerPins")]
        [HarmonyPostfix]
        private static void PinsPostfix(Minimap __instance)
        {
            if (!On)
                return;

            var pins = __instance.m_playerPins;
            var list = __instance.m_tempPlayerInfo;
            // The pin and list counts can differ, so only the shared prefix is walked; pins are
            // paired by index, and the name check below guards that pairing.
            int n = Mathf.Min(pins.Count, list.Count);
            for (int i = 0; i < n; i++)
            {
                var pin = pins[i];
                var info = list[i];

                // Only touch a pin that belongs to the same player as the list entry.
                if (pin.m_name != info.m_name)
                    continue;

                // Distance ignores height, so a purely vertical move never counts, and a gap of
                // exactly 64 m does not count either.
                float gap = Utils.DistanceXZ(pin.m_pos, info.m_position);
                if (gap <= JumpMeters)
                    continue;

                pin.m_pos = info.m_position;
                __instance.m_pinUpdateRequired = true;

                s_pinsSinceLog++;
                // Unscaled time keeps the log spacing in real seconds when the time scale changes.
                float now = Time.unscaledTime;
                if (now >= s_nextPinLog)
                {
                    s_nextPinLog = now + LogSeconds;
                    LoggerOptions.LogDebug($"[MapPin] {info.m_name}'s icon was {gap:0} m from the player list "
                        + $"(over {JumpMeters:0} m): moved at once instead of sliding at 200 m/s; "
                        + $"{s_pinsSinceLog} icon move(s) since the last line");
                    s_pinsSinceLog = 0;
                }
            }
        }

        // -------- Server: say it now, in the same beat the pin jumps --------

        [HarmonyPatch(typeof(ZNet), "RPC_ServerSyncedPlayerData")]
        [HarmonyPostfix]
        private static void ReportPostfix(ZNet __instance, ZRpc rpc)
        {
            if (!On || !__instance.IsServer())
                return;

            ZNetPeer peer = __instance.GetPeer(rpc);
            // A hidden position or a missing character leaves nothing to compare against.
            if (peer == null || !peer.m_publicRefPos || peer.m_characterID.IsNone())
                return;

            // With no public position in the list there is no earlier point to measure from, so
            // nothing is sent.
            if (!LastListed(__instance, peer.m_characterID, out var from))
                return;

            float gap = Utils.DistanceXZ(from, peer.m_refPos);
            if (gap <= JumpMeters)
                return;

            // Rate-limited: a move inside the interval waits for the next list.
            float now = Time.unscaledTime;
            // With a 0.5 s interval at most two lists go out per second. s_nextList starts at
            // zero, so the first jump sends at once.
            bool sending = now >= s_nextList;
            if (sending)
            {
                s_nextList = now + ListSeconds;
                s_sentSinceLog++;
                __instance.SendPlayerList();
            }
            else
                s_heldSinceLog++;

            if (now >= s_nextServerLog)
            {
                s_nextServerLog = now + LogSeconds;
                string what = sending ? "list sent now"
                    : "a list went out under " + ListSeconds + " s ago, the next one carries it";
                LoggerOptions.LogDebug($"[MapPin] {peer.m_playerName} moved {gap:0} m since the last player list: "
                    + $"{what}; {s_sentSinceLog} sent, {s_heldSinceLog} held since the last line");
                // Counters reset only when a line is written, so each line totals every move since
                // the one before.
                s_sentSinceLog = s_heldSinceLog = 0;
            }
        }

        // The public position the server's player list holds for this character.
        private static bool LastListed(ZNet net, ZDOID character, out Vector3 position)
        {
            foreach (var player in net.m_players)
            {
                if (player.m_characterID == character && player.m_publicPosition)
                {
                    position = player.m_position;
                    return true;
                }
            }
            position = default;
            return false;
        }
    }
}
