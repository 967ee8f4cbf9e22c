// Stand-in for BepInEx.Logging: log sources that write "[Level  :Source] text" lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        void Log(string level, object data)
        {
            // This writes straight to the console. BepInEx instead passes each log event to its
            // registered listeners.
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }
}
