// Stand-in for BepInEx.Logging (LogLevel, ManualLogSource) writing "[Level  :Source] text" lines to stdout.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        /// <summary>Raised once per logged line with the full formatted text, so tests can capture output.</summary>
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? throw new ArgumentNullException(nameof(sourceName));
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + LevelName(level).PadRight(7) + ":" + SourceName + "] " + (data == null ? "null" : data.ToString());
            Action<string> handler;
            lock (WriteLock)
            {
                // Writes straight to standard output; a BepInEx log source only raises its
                // LogEvent, and attached listeners decide where lines go.
                Console.Out.WriteLine(line);
                handler = LineWritten;
            }
            handler?.Invoke(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        private static string LevelName(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal: return "Fatal";
                case LogLevel.Error: return "Error";
                case LogLevel.Warning: return "Warning";
                case LogLevel.Message: return "Message";
                case LogLevel.Info: return "Info";
                case LogLevel.Debug: return "Debug";
                default: return level.ToString();
            }
        }
    }
}
