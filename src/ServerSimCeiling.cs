using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace BelriRio
{

    /// <summary>
    /// Lets the host choose how much of the world a DEDICATED server simulates. Vanilla
    /// always uses the setting the SERVER runs itself. A joining player then arrives, not
    /// even aware there was a number to discuss, and the server hands them its own level.
    /// </summary>
    [HarmonyPatch]
    internal static class ServerSimCeiling
    {

        internal static ConfigEntry<int> ConfigLevel;

        static bool s_said;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigLevel = config.Bind("04 - Networking",
                "Server Simulation Distance Ceiling", -1,
                new ConfigDescription(
                    "Dedicated server: the highest simulation distance a joining player is granted, "
                    + "as the game's own setting level (0 = smallest). -1 = the server's own setting, "
                    + "as in vanilla. A higher ceiling means the server streams more to each player.",
                    new AcceptableValueRange<int>(-1, 10)));
        }

        // While the request is answered, the server's simulation distance is swapped for the
        // configured ceiling; the finalizer puts the server's own value back.
        [HarmonyPatch(typeof(ZNet), "RPC_RequestValidSimulationDistance")]
        [HarmonyPrefix]
        static void Before(ZNet __instance, out Saved __state)
        {
            // The out parameter must be assigned before the early return; default leaves Set
            // false, so After restores nothing.
            __state = default(Saved);
            // If InitConfig never ran, this behaves as -1, the vanilla setting.
            int level = ConfigLevel != null ? ConfigLevel.Value : -1;
            if (level < 0 || __instance == null || !__instance.IsServer() || !__instance.IsDedicated())
                return;

            try
            {
                // The level is looked up before the field is touched, so if the lookup throws
                // nothing has changed yet.
                SimulationDistance ceiling = SimulationDistance.GetSimulationDistance(level);
                __state.Old = s_sd(__instance);
                // Old is saved before the overwrite, so After and the catch only ever restore a
                // value that was really read.
                __state.Set = true;              // flips back unconditionally in After
                s_sd(__instance) = ceiling;

                if (!s_said)
                {
                    s_said = true;
                    LoggerOptions.LogInfo($"[SimDistance] server ceiling on: joining players are granted at most "
                        + $"level {level} (near {ceiling.NearSimulationDistance}, total {ceiling.TotalSimulationDistance} zones)");
                }
                else if (LoggerOptions.DebugEnabled)
                    LoggerOptions.LogDebug($"[SimDistance] a simulation distance request answered under the level {level} ceiling");
            }
            catch (Exception e)
            {
                // A failure after the swap, such as in logging, restores the field here, and
                // clearing Set stops After from restoring it again.
                if (__state.Set)
                    s_sd(__instance) = __state.Old;
                __state.Set = false;
                LoggerOptions.LogDebug("[SimDistance] ceiling skipped: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_RequestValidSimulationDistance")]
        [HarmonyFinalizer]
        static Exception After(ZNet __instance, Saved __state, Exception __exception)
        {
            if (__state.Set && __instance != null)
                s_sd(__instance) = __state.Old;
            // Returning the incoming exception keeps any failure of the original method visible
            // instead of swallowing it.
            return __exception;
        }

        static readonly AccessTools.FieldRef<ZNet, SimulationDistance> s_sd = AccessTools.FieldRefAccess<ZNet, SimulationDistance>("m_simulationDistance");

        struct Saved
        {
            public bool Set;
            public SimulationDistance Old;
        }

    }

}
