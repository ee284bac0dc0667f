// Stand-in for Unity's engine (UnityEngine.Playables): a director plays its timeline asset. Nothing is
// animated; its time advances each frame while it plays, wrapping, holding or stopping at the asset's
// duration, and the bindings set on it are kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A name compared by its hash, as Unity's exposed-reference keys are.</summary>
    public struct PropertyName : IEquatable<PropertyName>
    {
        private readonly int id;

        public PropertyName(string name) { id = name == null ? 0 : Animator.StringToHash(name); }

        public bool Equals(PropertyName other) => id == other.id;
        public override bool Equals(object obj) => obj is PropertyName p && Equals(p);
        public override int GetHashCode() => id;
        public static bool operator ==(PropertyName a, PropertyName b) => a.id == b.id;
        public static bool operator !=(PropertyName a, PropertyName b) => a.id != b.id;
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1 }
    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public abstract class PlayableAsset : ScriptableObject
    {
        public virtual double duration => 0d;
    }

    public class PlayableDirector : Behaviour
    {
        private static readonly List<PlayableDirector> directors = new List<PlayableDirector>();
        private readonly ValueMap<Object, Object> bindings = new ValueMap<Object, Object>();
        private readonly ValueMap<PropertyName, Object> references = new ValueMap<PropertyName, Object>();

        static PlayableDirector()
        {
            EngineLoop.AfterUpdate += () =>
            {
                directors.RemoveAll(d => d == null);
                foreach (var d in directors.ToArray())
                    if (d != null && d.isActiveAndEnabled && d.state == PlayState.Playing) d.Advance();
            };
        }

        public PlayableDirector() { directors.Add(this); }

        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        public PlayableAsset playableAsset { get; set; }
        public PlayState state { get; private set; }
        public double time { get; set; }
        public double initialTime { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0d;
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        public DirectorUpdateMode timeUpdateMode { get; set; } = DirectorUpdateMode.GameTime;
        public bool playOnAwake { get; set; } = true;

        internal override void OnEngineEnable()
        {
            if (playOnAwake && state != PlayState.Playing) Play();
        }

        public void Play()
        {
            if (state == PlayState.Playing) return;
            state = PlayState.Playing;
            played?.Invoke(this);
        }

        public void Pause()
        {
            if (state != PlayState.Playing) return;
            state = PlayState.Paused;
            paused?.Invoke(this);
        }

        public void Resume() => Play();

        public void Stop()
        {
            bool was = state == PlayState.Playing;
            state = PlayState.Paused;
            time = initialTime;
            if (was) stopped?.Invoke(this);
        }

        public void Evaluate() { }
        public void RebindPlayableGraphOutputs() { }

        public void SetGenericBinding(Object key, Object value) { if (key != null) bindings.Set(key, value); }
        public void SetReferenceValue(PropertyName id, Object value) => references.Set(id, value);

        private void Advance()
        {
            double dt = timeUpdateMode switch
            {
                DirectorUpdateMode.Manual => 0d,
                DirectorUpdateMode.GameTime => Time.deltaTime,
                _ => Time.unscaledDeltaTime
            };
            time += dt;
            double end = duration;
            if (time < end) return;
            switch (extrapolationMode)
            {
                case DirectorWrapMode.Loop: time = end > 0d ? time % end : 0d; break;
                case DirectorWrapMode.Hold: time = end; break;
                default: Stop(); break;
            }
        }
    }
}
