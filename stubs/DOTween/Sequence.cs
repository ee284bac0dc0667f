// Stand-in for DOTween (DG.Tweening): sequences. A sequence places tweens and callbacks on its own
// timeline (Append, Join, Insert, AppendInterval, AppendCallback) and drives them from its position:
// a nested tween reads its start values when the sequence first reaches it.
using System;
using System.Collections.Generic;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        private sealed class Item
        {
            public float At;
            public Tween Tween;
            public TweenCallback Callback;
            public bool Fired;
        }

        private readonly List<Item> items = new List<Item>();
        private float lastAppendAt;

        internal Sequence() { easeType = Ease.Linear; }

        public Sequence Append(Tween t) => Insert(duration, t, true);
        public Sequence Join(Tween t) => Insert(lastAppendAt, t, false);
        public Sequence Insert(float atPosition, Tween t) => Insert(atPosition, t, false);

        public Sequence AppendInterval(float interval)
        {
            lastAppendAt = duration;
            duration += Math.Max(0f, interval);
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback) => InsertCallback(duration, callback);

        public Sequence InsertCallback(float atPosition, TweenCallback callback)
        {
            if (callback != null) items.Add(new Item { At = atPosition, Callback = callback });
            duration = Math.Max(duration, atPosition);
            return this;
        }

        private Sequence Insert(float at, Tween t, bool append)
        {
            if (t == null || !t.active || t.parent != null) return this;
            if (startedUp) { UnityEngine.Debug.LogWarning("DOTween: a sequence can't be changed once it has started."); return this; }
            t.parent = this;
            t.isPlaying = true;
            if (append) lastAppendAt = at;
            items.Add(new Item { At = at, Tween = t });
            duration = Math.Max(duration, at + t.delay + t.FullDuration);
            return this;
        }

        internal override void Apply(int loop, float position, bool forward)
        {
            float time = Eased(loopType == LoopType.Yoyo && loop % 2 == 1 ? duration - position : position) * duration;
            if (loop != currentLoop)
            {
                currentLoop = loop;
                if (loop > 0) Rewind();
            }
            if (forward)
            {
                foreach (var item in items)
                {
                    if (!active) return;
                    if (item.Callback != null)
                    {
                        if (!item.Fired && item.At <= time) { item.Fired = true; Fire(item.Callback); }
                    }
                    else if (item.At <= time) Drive(item, time);
                }
            }
            else
            {
                for (int i = items.Count - 1; i >= 0 && active; i--)
                {
                    var item = items[i];
                    // Moving backward only re-arms a callback here. DOTween also fires a
                    // sequence's callbacks when playback moves backward past them.
                    if (item.Callback != null) { if (item.At > time) item.Fired = false; }
                    else if (item.Tween.startedUp) Drive(item, time);
                }
            }
        }

        private int currentLoop;

        private static void Drive(Item item, float time)
        {
            var t = item.Tween;
            float local = time - item.At - t.delay;
            if (local < 0f && !t.startedUp || t.isComplete && local >= t.FullDuration) return;
            t.Goto(Math.Max(0f, local), false);
        }

        /// <summary>Puts the children back at their start, last first, and re-arms the callbacks.</summary>
        private void Rewind()
        {
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                item.Fired = false;
                if (item.Tween != null && item.Tween.startedUp)
                {
                    item.Tween.ResetForRestart();
                    item.Tween.Goto(0f, false);
                }
            }
        }

        internal override void ResetForRestart()
        {
            Rewind();
            currentLoop = 0;
        }

        internal void KillChildren()
        {
            foreach (var item in items) item.Tween?.Kill();
        }
    }
}
