// Stand-in for Unity's engine (UnityEngine): particle systems. No particle is simulated or drawn; the
// modules keep the values set on them, and Play / Pause / Stop keep the playing state (a system loops, as
// Unity's does by default: nothing here sets otherwise).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public class ParticleSystem : Component
    {
        [NonSerialized] private bool playing, paused;
        private readonly Main mainValues = new Main();

        [Serializable]
        internal sealed class Main
        {
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public float simulationSpeed = 1f;
        }

        public struct MainModule
        {
            private readonly Main m;
            internal MainModule(Main values) { m = values; }
            public MinMaxGradient startColor { get => m.startColor; set => m.startColor = value; }
            public float simulationSpeed { get => m.simulationSpeed; set => m.simulationSpeed = value; }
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

        /// <summary>
        /// This stub always plays on enable; Unity does so only when the main module's playOnAwake
        /// is set, which it is by default.
        /// </summary>
        internal override void OnEngineEnable()
        {
            if (!playing) Play(false); // Unity's playOnAwake
        }

        public bool isPlaying => playing && !paused;

        /// <summary>
        /// With no particles, this turns false as soon as Stop is called; Unity's default Stop only
        /// stops emitting, so IsAlive stays true until the particles already emitted have died.
        /// </summary>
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
            foreach (var ps in Systems(withChildren)) { ps.playing = true; ps.paused = false; }
        }

        public void Pause() => Pause(true);

        public void Pause(bool withChildren)
        {
            foreach (var ps in Systems(withChildren))
                if (ps.playing) ps.paused = true;
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.playing = ps.paused = false;
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren) { }
    }

    public class ParticleSystemRenderer : Renderer { }
}
