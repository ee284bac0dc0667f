// Stand-in for Esoteric Software's Spine runtime (Spine): skeleton data, animations and the
// AnimationState that keeps each track's entry, its queue, time scales and start/complete/end events.
// Bones are not posed: nothing is drawn here.
using System;
using System.Collections.Generic;

namespace Spine
{
    public class Animation
    {
        public Animation(string name, float duration)
        {
            Name = name;
            Duration = duration;
        }

        public string Name { get; }
        public float Duration { get; set; }
        public override string ToString() => Name;
    }

    public class SkeletonData
    {
        public List<Animation> Animations { get; } = new List<Animation>();
        public Animation FindAnimation(string animationName) => Animations.Find(a => a.Name == animationName);
    }

    public class AnimationStateData
    {
        public AnimationStateData(SkeletonData skeletonData) => SkeletonData = skeletonData;
        public SkeletonData SkeletonData { get; }
        public float DefaultMix { get; set; }
    }

    public class TrackEntry
    {
        internal TrackEntry next;
        internal float lastTime;

        public Animation Animation { get; internal set; }
        public bool Loop { get; set; }
        public float TimeScale { get; set; } = 1f;
        public float MixDuration { get; set; }
        /// <summary>Seconds after the previous entry started that a queued entry starts.</summary>
        public float Delay { get; set; }
        public float TrackTime { get; set; }
        public bool IsComplete => TrackTime >= Animation.Duration;

        /// <summary>
        /// Only Start, End and Complete exist in this stub; Spine's runtime also has Interrupt,
        /// Dispose and Event on entries and on the state.
        /// </summary>
        public event AnimationState.TrackEntryDelegate Start, End, Complete;

        internal void OnStart() => Start?.Invoke(this);
        internal void OnEnd() => End?.Invoke(this);
        internal void OnComplete() => Complete?.Invoke(this);
        public override string ToString() => Animation?.Name ?? "<none>";
    }

    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);

        private readonly List<TrackEntry> tracks = new List<TrackEntry>();

        public AnimationState(AnimationStateData data) => Data = data;

        public AnimationStateData Data { get; }
        public float TimeScale { get; set; } = 1f;

        public event TrackEntryDelegate Start, End, Complete;

        public TrackEntry GetCurrent(int trackIndex) => trackIndex < tracks.Count ? tracks[trackIndex] : null;

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop) => SetAnimation(trackIndex, Find(animationName), loop);

        /// <summary>Replaces what plays on the track (its queue is dropped) and starts the animation.</summary>
        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            while (tracks.Count <= trackIndex) tracks.Add(null);
            TrackEntry old = tracks[trackIndex];
            TrackEntry entry = NewEntry(animation, loop);
            tracks[trackIndex] = entry;
            // The old entry ends here at once and nothing is mixed; Spine's runtime raises
            // Interrupt on it instead and gives its End only once the mix to the new entry has
            // finished.
            if (old != null) Raise(old, e => e.OnEnd(), End);
            Raise(entry, e => e.OnStart(), Start);
            return entry;
        }

        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay) => AddAnimation(trackIndex, Find(animationName), loop, delay);

        /// <summary>
        /// Queues the animation after the track's last entry; a delay of 0 or less counts from the end of
        /// that entry (its duration less the mix), so 0 starts it as the previous one completes.
        /// </summary>
        public TrackEntry AddAnimation(int trackIndex, Animation animation, bool loop, float delay)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            TrackEntry last = GetCurrent(trackIndex);
            if (last == null) { TrackEntry first = SetAnimation(trackIndex, animation, loop); first.Delay = delay; return first; }
            while (last.next != null) last = last.next;
            TrackEntry entry = NewEntry(animation, loop);
            entry.Delay = delay <= 0f ? Math.Max(0f, last.Animation.Duration - entry.MixDuration + delay) : delay;
            last.next = entry;
            return entry;
        }

        /// <summary>Advances every track by delta seconds times the state's and each entry's time scale.</summary>
        public void Update(float delta)
        {
            delta *= TimeScale;
            for (int i = 0; i < tracks.Count; i++)
            {
                TrackEntry entry = tracks[i];
                if (entry == null) continue;
                entry.lastTime = entry.TrackTime;
                entry.TrackTime += delta * entry.TimeScale;
                float duration = entry.Animation.Duration;
                if (entry.Loop ? duration > 0f && (int)(entry.TrackTime / duration) > (int)(entry.lastTime / duration)
                               : entry.lastTime < duration && entry.TrackTime >= duration)
                    Raise(entry, e => e.OnComplete(), Complete);
                TrackEntry next = entry.next;
                if (next != null && entry.TrackTime >= next.Delay)
                {
                    next.TrackTime = (entry.TrackTime - next.Delay) * next.TimeScale;
                    tracks[i] = next;
                    Raise(entry, e => e.OnEnd(), End);
                    Raise(next, e => e.OnStart(), Start);
                }
            }
        }

        private Animation Find(string animationName)
        {
            Animation animation = Data?.SkeletonData?.FindAnimation(animationName);
            if (animation == null) throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));
            return animation;
        }

        /// <summary>
        /// Every entry takes DefaultMix as its mix duration, even the first on an empty track;
        /// Spine's runtime uses the per-pair mix of AnimationStateData and 0 when nothing plays
        /// before the entry.
        /// </summary>
        private TrackEntry NewEntry(Animation animation, bool loop) =>
            new TrackEntry { Animation = animation, Loop = loop, MixDuration = Data?.DefaultMix ?? 0f };

        private void Raise(TrackEntry entry, Action<TrackEntry> onEntry, TrackEntryDelegate onState)
        {
            onEntry(entry);
            onState?.Invoke(entry);
        }
    }
}
