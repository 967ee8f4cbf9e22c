// Stand-in for the engine's input: KeyCode and UnityEngine.Input answering from state a run sets.
// Input.PressKey(key) makes the key "down" for the current frame and, when pressed between
// frames, for the next frame step too; Input.Scroll(y) turns the wheel for as long.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        // For each press: the first and the last frame it counts in.
        static readonly Dictionary<KeyCode, (int from, int until)> pressed = new Dictionary<KeyCode, (int, int)>();
        static (int from, int until) wheelFrames = (1, 0);
        static float wheel;
        static int ended;

        // Hooked when the assembly loads: remembers which frame last ended and drops presses that are
        // over (or from before FrameLoop.Reset).
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            FrameLoop.FrameEnded += () => ended = Time.frameCount;
            FrameLoop.FrameStarted += () =>
            {
                foreach (var key in pressed.Keys.ToArray()) if (!Live(pressed[key])) pressed.Remove(key);
            };
        }

        static (int, int) Frames() =>
            (Time.frameCount, ended == Time.frameCount || Time.frameCount == 0 ? Time.frameCount + 1 : Time.frameCount);
        static bool Live((int from, int until) f) => f.from <= Time.frameCount && Time.frameCount <= f.until;

        public static void PressKey(KeyCode key) => pressed[key] = Frames();

        public static void Scroll(float y)
        {
            wheel = y;
            wheelFrames = Frames();
        }

        public static bool GetKeyDown(KeyCode key) => pressed.TryGetValue(key, out var f) && Live(f);
        public static Vector2 mouseScrollDelta => Live(wheelFrames) ? new Vector2(0f, wheel) : Vector2.zero;
    }
}
