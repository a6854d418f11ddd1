using BepInEx.Configuration;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;

namespace BelriRio
{
    // Counts how often the network paths that allocate run (ZDO.Deserialize,
    // ZDOMan.SendZDOs, routed RPCs) and writes the counts, the gen0 GC count
    // and the managed heap size to the debug log every 30 s.
    [HarmonyPatch]
    internal static class AllocationSiteCensus
    {
        public static ConfigEntry<bool> ConfigEnabled;
        private static int s_deserialize, s_send, s_routed;
        private static float s_next;
        private static int s_lastGc;

        public static void InitConfig(ConfigFile config)
        {
            ConfigEnabled = config.Bind("14 - Diagnostics", "Log Allocation Sites", false,
                Cfg.Adv("Debug log: how often the network paths that allocate run, every 30 s. " +
                        "Restart to change."));
        }

        /// <summary>
        /// Harmony calls Prepare before patching and skips the class when it returns false. The
        /// setting is therefore only read at load, hence "Restart to change".
        /// </summary>
        static bool Prepare() => ConfigEnabled != null && ConfigEnabled.Value;

        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        [HarmonyPostfix]
        private static void AfterDeserialize()
        {
            if (!Prepare()) return;
            s_deserialize++;
            Tick();
        }

        static ProfilerMarker s_pm_AscAfterSend;
        static bool s_pm_AscAfterSend_ok;

        [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
        [HarmonyPostfix]
        private static void AfterSend()
        {
            // This hook never calls Tick. Its count only appears when a deserialize or routed RPC
            // hook reaches the 30 s mark.
            using (ObberioPm.Auto(ref s_pm_AscAfterSend, ref s_pm_AscAfterSend_ok, "OBBERIO AllocationSiteCensus.AfterSend"))
            {
            if (!Prepare()) return;
            s_send++;
            }
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        [HarmonyPostfix]
        private static void AfterRouted()
        {
            if (!Prepare()) return;
            s_routed++;
            Tick();
        }

        private static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            if (now < s_next) return;
            // The first call only opens a window, and nothing is logged until 30 s later; it still
            // records the collection count, so the first line counts from the window's start.
            int gc = System.GC.CollectionCount(0);
            if (s_next > 0f)
            {
                // Integer division gives whole MB, for example 157286400 bytes shows as 150 MB.
                LoggerOptions.LogDebug($"[AllocSites] last 30 s: ZDO.Deserialize {s_deserialize}, SendZDOs {s_send}, routed RPC {s_routed}; GC gen0 +{gc - s_lastGc}, Mono used {System.GC.GetTotalMemory(false) / (1024 * 1024)} MB");
            }
            s_lastGc = gc;
            s_deserialize = s_send = s_routed = 0;
            s_next = now + 30f;
        }
    }
}
