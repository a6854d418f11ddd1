using System;
using BepInEx.Configuration;

namespace BelriRio
{
    // The mod's log front end: every line goes to the plugin's log source, filtered by "OBBERIO Log Level".
    internal static class LoggerOptions
    {
        internal enum Level { Warning, Info, Debug }

        internal static ConfigEntry<Level> ConfigLogLevel;

        // Cached, because hot paths ask before building a line.
        internal static bool DebugEnabled { get; private set; }
        private static bool s_info = true;

        internal static void InitConfig(ConfigFile config)
        {
            ConfigLogLevel = config.Bind("14 - Diagnostics", "OBBERIO Log Level", Level.Info,
                Cfg.Basic("How much OBBERIO writes to the log: Warning (problems only), Info (what switched on or off), Debug (the diagnostics and census lines)."));
            Follow();
            ConfigLogLevel.SettingChanged += (s, e) => Follow();
        }

        private static void Follow()
        {
            DebugEnabled = ConfigLogLevel.Value >= Level.Debug;
            s_info = ConfigLogLevel.Value >= Level.Info;
        }

        internal static void LogDebug(string message)
        {
            if (DebugEnabled)
                BelriRio.Log?.LogDebug(message);
        }

        internal static void LogInfo(string message)
        {
            if (s_info)
                BelriRio.Log?.LogInfo(message);
        }

        internal static void LogWarning(string message) => BelriRio.Log?.LogWarning(message);

        // What the user asked to see, such as console output on a dedicated server.
        internal static void LogMessage(string message) => BelriRio.Log?.LogMessage(message);

        // A setting switched while playing: its name, its new state and what followed.
        internal static void LogLive(string key, bool on, string detail)
        {
            LogInfo("[Live] '" + key + "' switched " + (on ? "on" : "off") + ": " + detail);
        }
    }

    internal static class ServerClientUtils
    {
        // ZNet is the first object of a world, so this is already right in ZNetScene.Awake.
        internal static bool ZNetIsDedicated() => ZNet.instance != null && ZNet.instance.IsDedicated();
    }
}
