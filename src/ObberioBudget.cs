/*
 * Registers three off-by-default toggles and hands them to FrameHeadroom as lambdas. Because the
 * lambdas read the setting on every call, changes apply without calling Configure again. This
 * plugin takes parity slot 2, so its deferrable work runs on frames where frameCount mod 3 is 2.
 * It also sets a 0.5 ms pool floor and routes the budget's reports to the debug and info loggers.
 */
using BepInEx.Configuration;

namespace BelriRio
{
    /// <summary>This plugin's settings for the shared frame budget.</summary>
    internal static class ObberioBudget
    {
        internal static ConfigEntry<bool> ConfigBudgetPool;
        internal static ConfigEntry<bool> ConfigBudgetParity;
        internal static ConfigEntry<bool> ConfigBudgetBusy;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigBudgetPool = config.Bind("02 - Client Performance", "Budget Pool", false,
                "OBBERIO's time-sliced work (sending to players, the server ownership sweep, server creates) shares one per-frame time pool sized from the measured frame headroom, so it never stacks into one frame with other mods' work. Each setting stays that work's maximum; sending never gets less than its own budget.");
            ConfigBudgetParity = config.Bind("02 - Client Performance", "Budget Parity", false,
                "On a tight frame, OBBERIO's deferrable work (the server ownership sweep) runs only every third frame (its slot).");
            ConfigBudgetBusy = config.Bind("02 - Client Performance", "Budget Busy Window Measure", false,
                "Measure the frame as the main thread's busy span instead of the frame time, so a vsync or fps cap does not hide the headroom. A/B key.");
            FrameHeadroom.Configure("OBBERIO", 2, 0.5f,
                () => ConfigBudgetPool.Value,
                () => ConfigBudgetParity.Value,
                () => ConfigBudgetBusy.Value,
                LoggerOptions.LogDebug, LoggerOptions.LogInfo);
        }
    }
}
