// Stand-in for the host's BepInEx logging: only what src/ calls.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
    }

    // The shared sink every source writes to: the console, unless switched off.
    public static class Logger
    {
        public static bool ConsoleEnabled { get; set; } = true;
        // Every line of every source, for a host or a test that reads the log.
        public static event Action<LogEventArgs> LineLogged;

        internal static void Write(LogEventArgs e)
        {
            LineLogged?.Invoke(e);
            if (ConsoleEnabled)
                Console.Out.WriteLine(e.ToString());
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            LogEventArgs e = new LogEventArgs(data, level, this);
            LogEvent?.Invoke(this, e);
            // Every source reaches the shared sink here, registered or not. In BepInEx a
            // ManualLogSource reaches the log listeners only once it is in Logger.Sources, which
            // Logger.CreateLogSource does for you.
            Logger.Write(e);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
