// Stand-in for the Unity engine: Debug (the console log), Application, Random (a seeded xorshift128
// generator).
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message) => Write(message);
        public static void LogException(Exception exception) => Write(exception);

        static void Write(object message)
        {
            var text = message?.ToString() ?? "Null";
            Console.WriteLine($"[Error  :Unity Log] {text}");
        }
    }

    public static class Application
    {
        /// <summary>
        /// This is always false in this stub, unlike Unity, where it reports whether the player was
        /// started in batch mode.
        /// </summary>
        public static bool isBatchMode => false;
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
