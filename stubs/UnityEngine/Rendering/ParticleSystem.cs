// Stand-in for Unity's engine (UnityEngine): particle systems. No particle is simulated or drawn; the
// modules keep the values set on them, and Play / Pause / Stop keep the playing state, which ends after
// the system's duration (plus its particles' lifetime) unless it loops.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public class ParticleSystem : Component
    {
        [NonSerialized] private bool playing, paused;
        [NonSerialized] private float elapsed;
        [NonSerialized] private double lastClock;
        private readonly Main mainValues = new Main();
        private const float StartLifetime = 5f; // Unity's default particle lifetime; nothing sets another here

        [Serializable]
        internal sealed class Main
        {
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public float duration = 5f, simulationSpeed = 1f;
            public bool loop = true, playOnAwake = true, useUnscaledTime;
        }

        public struct MainModule
        {
            private readonly Main m;
            internal MainModule(Main values) { m = values; }
            public MinMaxGradient startColor { get => m.startColor; set => m.startColor = value; }
            public float duration { get => m.duration; set => m.duration = value; }
            public float simulationSpeed { get => m.simulationSpeed; set => m.simulationSpeed = value; }
            public bool loop { get => m.loop; set => m.loop = value; }
            public bool playOnAwake { get => m.playOnAwake; set => m.playOnAwake = value; }
            public bool useUnscaledTime { get => m.useUnscaledTime; set => m.useUnscaledTime = value; }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public MainModule main => new MainModule(mainValues);

        internal override void OnEngineEnable()
        {
            if (mainValues.playOnAwake && !playing) Play(false);
        }

        private double Clock => mainValues.useUnscaledTime ? Time.unscaledTimeAsDouble : Time.timeAsDouble;

        /// <summary>Seconds played, by the system's clock and simulation speed.</summary>
        public float time
        {
            get
            {
                if (playing && !paused) { elapsed += (float)(Clock - lastClock) * mainValues.simulationSpeed; lastClock = Clock; }
                return mainValues.loop || mainValues.duration <= 0f ? elapsed % Mathf.Max(1e-4f, mainValues.duration) : Mathf.Min(elapsed, mainValues.duration);
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!playing || paused) return false;
                _ = time;
                return mainValues.loop || elapsed < mainValues.duration + StartLifetime;
            }
        }

        public bool IsAlive(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren)) if (ps.isPlaying || ps.paused) return true;
            return false;
        }

        public bool isPaused => paused;

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (!ps.paused && !ps.isPlaying) ps.elapsed = 0f;
                ps.playing = true;
                ps.paused = false;
                ps.lastClock = ps.Clock;
            }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
                if (ps.playing && !ps.paused) { _ = ps.time; ps.paused = true; }
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) { ps.playing = ps.paused = false; ps.elapsed = 0f; }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren) { }
    }

    public class ParticleSystemRenderer : Renderer { }
}
