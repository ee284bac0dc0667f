// Stand-in for Unity's engine (UnityEngine.Playables): a director plays a timeline. Nothing is animated;
// the bindings set on it are kept.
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

    public class PlayableDirector : Behaviour
    {
        private static readonly List<PlayableDirector> directors = new List<PlayableDirector>();
        private readonly ValueMap<Object, Object> bindings = new ValueMap<Object, Object>();
        private readonly ValueMap<PropertyName, Object> references = new ValueMap<PropertyName, Object>();

        static PlayableDirector()
        {
            // No timeline asset stands here, so a director's duration is 0: one played ends at the next
            // frame's end, back at time 0 (Unity's DirectorWrapMode.None).
            EngineLoop.AfterUpdate += () =>
            {
                directors.RemoveAll(d => d == null);
                foreach (var d in directors.ToArray())
                    if (d != null && d.isActiveAndEnabled && d.state == PlayState.Playing) { d.state = PlayState.Paused; d.time = 0d; }
            };
        }

        public PlayableDirector() { directors.Add(this); }

        public event Action<PlayableDirector> played;

        public PlayState state { get; private set; }
        public double time { get; set; }

        internal override void OnEngineEnable()
        {
            if (state != PlayState.Playing) Play(); // Unity's playOnAwake
        }

        public void Play()
        {
            if (state == PlayState.Playing) return;
            state = PlayState.Playing;
            played?.Invoke(this);
        }

        public void RebindPlayableGraphOutputs() { }

        public void SetGenericBinding(Object key, Object value) { if (key != null) bindings.Set(key, value); }
        public void SetReferenceValue(PropertyName id, Object value) => references.Set(id, value);
    }
}
