// Stand-in for Unity's engine (UnityEngine): Color, Color32, Gradient, AnimationCurve, LayerMask and Random.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Random draws from System.Random, so a seed given to InitState yields a sequence other than
    /// Unity's, and value and the float Range never reach their upper bound, whereas Unity's
    /// include it.
    /// </summary>
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color yellow => new Color(1, 0.921568632f, 0.0156862754f, 1);
        public static Color cyan => new Color(0, 1, 1, 1);
        public static Color magenta => new Color(1, 0, 1, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1);
        public static Color grey => gray;
        public static Color clear => new Color(0, 0, 0, 0);
        public float this[int i] { get => i switch { 0 => r, 1 => g, 2 => b, 3 => a, _ => throw new IndexOutOfRangeException() }; set { switch (i) { case 0: r = value; break; case 1: g = value; break; case 2: b = value; break; case 3: a = value; break; default: throw new IndexOutOfRangeException(); } } }
        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static Color operator *(float d, Color x) => x * d;
        public static Color operator /(Color x, float d) => new Color(x.r / d, x.g / d, x.b / d, x.a / d);
        public static bool operator ==(Color x, Color y) => ((Vector4)x - (Vector4)y).sqrMagnitude < 1e-10f;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    [Serializable]
    public struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        private static byte B(float f) => (byte)Mathf.Clamp(MathF.Round(f * 255f), 0f, 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static Color32 Lerp(Color32 x, Color32 y, float t) { t = Mathf.Clamp01(t); return new Color32((byte)(x.r + (y.r - x.r) * t), (byte)(x.g + (y.g - x.g) * t), (byte)(x.b + (y.b - x.b) * t), (byte)(x.a + (y.a - x.a) * t)); }
        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        private GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Color.Clone(); set => m_Color = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alpha.Clone(); set => m_Alpha = Sorted(value, k => k.time); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        private static T[] Sorted<T>(T[] keys, Func<T, float> time) { var k = (T[])(keys ?? Array.Empty<T>()).Clone(); Array.Sort(k, (p, q) => time(p).CompareTo(time(q))); return k; }

        public Color Evaluate(float t)
        {
            // PerceptualBlend blends linearly here, like Blend, unlike Unity, which blends those
            // keys in perceptual space.
            bool fix = mode == GradientMode.Fixed;
            var c = Sample(m_Color, t, fix, k => k.time, k => (Vector4)k.color, (Vector4)Color.white);
            var al = Sample(m_Alpha, t, fix, k => k.time, k => new Vector4(k.alpha, 0, 0, 0), new Vector4(1, 0, 0, 0));
            return new Color(c.x, c.y, c.z, al.x);
        }

        private static Vector4 Sample<T>(T[] keys, float t, bool fix, Func<T, float> time, Func<T, Vector4> value, Vector4 none)
        {
            if (keys.Length == 0) return none;
            if (t <= time(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (t > time(keys[i])) continue;
                if (fix) return value(keys[i]);
                float span = time(keys[i]) - time(keys[i - 1]);
                float f = span > 0f ? (t - time(keys[i - 1])) / span : 1f;
                var a = value(keys[i - 1]); var b = value(keys[i]);
                return a + (b - a) * f;
            }
            return value(keys[keys.Length - 1]);
        }
    }

    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Keyframes here carry no weights, so every curve uses plain unweighted Hermite tangents,
        /// unlike Unity's Keyframe, which also has in and out weights and a weighted mode.
        /// </summary>
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    [Serializable]
    public class AnimationCurve
    {
        private List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => m_Keys.ToArray(); set { m_Keys = new List<Keyframe>(value ?? Array.Empty<Keyframe>()); m_Keys.Sort((p, q) => p.time.CompareTo(q.time)); } }
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public int length => m_Keys.Count;
        public Keyframe this[int i] => m_Keys[i];
        public void SmoothTangents(int index, float weight)
        {
            int n = m_Keys.Count; if (index < 0 || index >= n || n < 2) return;
            var k = m_Keys[index];
            float Slope(int a, int b) { float dt = m_Keys[b].time - m_Keys[a].time; return dt != 0f ? (m_Keys[b].value - m_Keys[a].value) / dt : 0f; }
            float s = index == 0 ? Slope(0, 1) : index == n - 1 ? Slope(n - 2, n - 1) : (Slope(index - 1, index) + Slope(index, index + 1)) * 0.5f;
            k.inTangent = k.outTangent = s * (1f - weight);
            m_Keys[index] = k;
        }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0, 0f, 0f), new Keyframe(t1, v1, 0f, 0f));
        public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v, 0f, 0f), new Keyframe(t1, v, 0f, 0f));

        // Cubic Hermite between neighbouring keys, with the keys' tangents; outside them, wrapped per the modes.
        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[n - 1].time, len = end - start;
            if (len > 0f && (time < start || time > end))
            {
                var mode = time < start ? preWrapMode : postWrapMode;
                if (mode == WrapMode.Loop) time = start + Mathf.Repeat(time - start, len);
                else if (mode == WrapMode.PingPong) { float r = Mathf.Repeat(time - start, len * 2f); time = start + len - Mathf.Abs(r - len); }
            }
            if (time <= start) return m_Keys[0].value;
            if (time >= end) return m_Keys[n - 1].value;
            int i = 1; while (m_Keys[i].time < time) i++;
            var a = m_Keys[i - 1]; var b = m_Keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }

    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };

        // Unity's builtin layers; the project's own are given names as they are asked for.
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
        }
        /// <summary>
        /// An unknown name takes the first free slot from 8 up instead of giving -1 as Unity does
        /// for a layer not defined in the project: the first unknown name, say "Enemy", gets 8 and
        /// the next 9, and later calls return those numbers; slots 3, 6 and 7 are never assigned,
        /// and -1 comes back only once slots 8 to 31 are all taken.
        /// </summary>
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            int free = -1;
            for (int i = 0; i < 32; i++)
            {
                if (Names[i] == name) return i;
                if (free < 0 && i >= 8 && Names[i] == null) free = i;
            }
            if (free < 0) return -1;
            Names[free] = name;
            return free;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Random
    {
        private static System.Random s_Random = new System.Random();
        public static void InitState(int seed) { s_Random = new System.Random(seed); }
        public static float value => (float)s_Random.NextDouble();
        public static Vector2 insideUnitCircle { get { float a = Range(0f, MathF.PI * 2f), r = MathF.Sqrt(value); return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r); } }
        public static float Range(float min, float max) => min + (float)s_Random.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : s_Random.Next(min, max);
    }
}
