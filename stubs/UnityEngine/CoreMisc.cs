// Stand-in for the Unity engine: Debug (the console log), Application, Random (a seeded xorshift128
// generator).
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            var text = message?.ToString() ?? "Null";
            var level = type switch { LogType.Log => "Info", LogType.Warning => "Warning", _ => "Error" };
            Console.WriteLine($"[{level,-7}:Unity Log] {text}");
            Application.Raise(text, message is Exception e ? e.StackTrace ?? "" : "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        // Quit ends no process here: it raises quitting once, and a run reads isQuitting.
        public static bool isQuitting { get; private set; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (isQuitting) return;
            isQuitting = true;
            quitting?.Invoke();
        }
        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Random
    {
        static uint s_x, s_y, s_z, s_w;
        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            s_x = (uint)seed;
            s_y = s_x * 1812433253u + 1u;
            s_z = s_y * 1812433253u + 1u;
            s_w = s_z * 1812433253u + 1u;
        }

        static uint Next()
        {
            var t = s_x ^ (s_x << 11);
            s_x = s_y; s_y = s_z; s_z = s_w;
            return s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
        }

        // In [0, 1], both ends included.
        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (uint)((long)maxExclusive - minInclusive));
        }
    }
}
