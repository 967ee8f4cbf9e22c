// Stand-in for the engine's particle system: ParticleSystem with its main module (a struct whose
// properties write through to the system), MinMaxGradient, MinMaxCurve, and Gradient with colour and
// alpha keys and a real Evaluate.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        // Both hand out copies, sorted by time.
        public GradientColorKey[] colorKeys => (GradientColorKey[])colors.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Pick(colors.Length, i => colors[i].time, i => colors[i].color, time);
            c.a = Pick(alphas.Length, i => alphas[i].time, i => new Color(0f, 0f, 0f, alphas[i].alpha), time).a;
            return c;
        }

        // Blend interpolates between the keys around the time; Fixed takes the first key at or after it.
        Color Pick(int count, Func<int, float> at, Func<int, Color> value, float time)
        {
            if (count == 0) return Color.white;
            int next = 0;
            while (next < count && at(next) < time) next++;
            if (next == 0) return value(0);
            if (next == count) return value(count - 1);
            if (mode == GradientMode.Fixed) return value(next);
            float span = at(next) - at(next - 1);
            // PerceptualBlend falls through to this plain linear Lerp here, whereas Unity blends
            // that mode in a perceptual colour space.
            return Color.Lerp(value(next - 1), value(next), span > 0f ? (time - at(next - 1)) / span : 1f);
        }
    }

    public sealed class ParticleSystem : Component
    {
        MinMaxGradient startColor = new MinMaxGradient(Color.white);
        MinMaxCurve startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f;
        bool startSize3D;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public bool startSize3D { get => system.startSize3D; set => system.startSize3D = value; }
            public MinMaxCurve startSizeX { get => system.startSizeX; set => system.startSizeX = value; }
            public MinMaxCurve startSizeY { get => system.startSizeY; set => system.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => system.startSizeZ; set => system.startSizeZ = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Color color => colorMax;
            public Gradient gradient => gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MinMaxCurve
        {
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public float constant => constantMax;

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }
}
