/*
 * Combines per-token speed factors for one object into Scale and reports changes through the
 * stored callback. Set and Clear change entries and recompute at once. Tick, fed unscaled seconds,
 * advances recovering entries and removes those whose recovery has ended. Each call that passes a
 * callback replaces the stored one, so the last non-null callback receives every later change.
 */
using System;
using System.Collections.Generic;

namespace TelnoLio.Timing
{
    /// <summary>
    /// Local time-scale modifiers of one object, keyed by token. Scale is the product of every
    /// modifier; a set modifier applies at once, a cleared one recovers linearly to 1 over its
    /// recovery time in Tick. The change callback last given is called whenever Scale changes.
    /// </summary>
    public class TimeScaleModifierState
    {
        private readonly Dictionary<object, Entry> entries = new Dictionary<object, Entry>();
        private readonly List<object> finished = new List<object>();
        private Action<float> changed;

        public float Scale { get; private set; } = 1f;

        public void Set(object token, float speed, Action<float> onChanged = null)
        {
            if (token == null)
                return;
            if (onChanged != null)
                changed = onChanged;
            // Replaces any entry for the token, including one that is recovering, so the new speed
            // applies at once. A NaN or infinite speed becomes 1 and a negative one becomes 0.
            entries[token] = new Entry { Scale = float.IsNaN(speed) || float.IsInfinity(speed) ? 1f : Math.Max(0f, speed) };
            Refresh();
        }

        public void Clear(object token, float recoveryDuration, Action<float> onChanged = null)
        {
            if (token == null || !entries.TryGetValue(token, out var entry))
                return;
            if (onChanged != null)
                changed = onChanged;
            // A zero, negative or NaN recovery removes the entry now. A second Clear while the
            // entry is already recovering keeps the first timing instead of restarting it.
            if (recoveryDuration <= 0f || float.IsNaN(recoveryDuration))
            {
                entries.Remove(token);
            }
            else if (!entry.Recovering)
            {
                entry.From = entry.Current;
                entry.Recovering = true;
                entry.Duration = recoveryDuration;
                entry.Elapsed = 0f;
            }
            Refresh();
        }

        public void Reset(Action<float> onChanged = null)
        {
            if (onChanged != null)
                changed = onChanged;
            entries.Clear();
            Refresh();
        }

        public void Tick(float unscaledDeltaTime)
        {
            if (unscaledDeltaTime <= 0f || entries.Count == 0)
                return;
            // Finished tokens are gathered first and removed after the loop, because removing from
            // the dictionary while enumerating it would throw.
            finished.Clear();
            foreach (var pair in entries)
            {
                var entry = pair.Value;
                if (!entry.Recovering)
                    continue;
                entry.Elapsed += unscaledDeltaTime;
                if (entry.Elapsed >= entry.Duration)
                    finished.Add(pair.Key);
            }
            foreach (var token in finished)
                entries.Remove(token);
            Refresh();
        }

        private void Refresh()
        {
            var scale = 1f;
            foreach (var entry in entries.Values)
                scale *= entry.Current;
            if (scale == Scale)
                return;
            Scale = scale;
            changed?.Invoke(scale);
        }

        private sealed class Entry
        {
            public float Scale;
            public bool Recovering;
            public float From;
            public float Duration;
            public float Elapsed;

            /// <summary>
            /// Recovery is linear from the value at Clear up to 1. For example, from 0.5 over 1
            /// second, 0.25 seconds in gives 0.5 + 0.5 * 0.25 = 0.625.
            /// </summary>
            public float Current => Recovering ? From + (1f - From) * Math.Min(1f, Elapsed / Duration) : Scale;
        }
    }
}
