// Stand-in for BepInEx's logging: a log source writes "[Level  :Source] text" to the console and
// to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel also has None = 0, Fatal = 1 and All = 63, and its log sources have
    /// LogFatal; this stub has no Fatal level.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32
    }

    public static class Logger
    {
        private static readonly object WriteLock = new object();

        /// <summary>Where log lines are appended; set by the Chainloader.</summary>
        public static string LogFilePath { get; set; }

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string sourceName, object data)
        {
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, sourceName, data);
            lock (WriteLock)
            {
                Console.WriteLine(line);
                if (!string.IsNullOrEmpty(LogFilePath))
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
