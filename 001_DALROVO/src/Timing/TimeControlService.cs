/*
 * Keeps a time scale per domain and reports each change through DomainScaleChanged. SetBaseScale
 * and SetScaleModifier or Freeze change a domain's state and recompute its scale at once. Tick,
 * fed unscaled seconds each frame, moves base scales toward their targets, blends each modifier's
 * weight in or out and drops modifiers that have faded. The handles given to callers are the
 * private Modifier objects, which call back into the service when released, so the service and its
 * handles share each domain's modifier list. ResetAll returns everything to 1.
 */
using System;
using System.Collections.Generic;

namespace TelnoLio.Timing
{
    /// <summary>
    /// Time scales by domain. A domain's scale is its base scale times every modifier held on it;
    /// a modifier weighs in from 1 to its own scale over its blend-in time and back to 1 over its
    /// release time, and a freeze is a modifier of 0. Base scales move linearly to their targets.
    /// All transitions advance in Tick with unscaled seconds.
    /// </summary>
    public sealed class TimeControlService
    {
        /// <summary>
        /// GetState creates a domain on first write and none is ever removed; GetScale reads
        /// without creating one, so an unknown domain reports 1.
        /// </summary>
        private readonly Dictionary<TimeDomainId, DomainState> domains = new Dictionary<TimeDomainId, DomainState>();

        /// <summary>Raised with the new combined scale whenever a domain's scale changes.</summary>
        public event Action<TimeDomainId, float> DomainScaleChanged;

        public float GetScale(TimeDomainId id)
        {
            return domains.TryGetValue(id, out var state) ? state.Scale : 1f;
        }

        /// <summary>
        /// Starts a linear move from the current base, which may itself be mid-move, so chained
        /// calls do not jump. For example, a move from 1 toward 0.5 over 2 seconds gives 0.75 after
        /// 1 second of Tick. A duration of zero or less applies the target at once.
        /// </summary>
        public void SetBaseScale(TimeDomainId id, float scale, float duration)
        {
            var state = GetState(id);
            state.BaseFrom = state.Base;
            state.BaseTarget = Sanitize(scale);
            state.BaseDuration = Math.Max(0f, duration);
            state.BaseElapsed = 0f;
            if (state.BaseDuration <= 0f)
                state.Base = state.BaseTarget;
            Refresh(id, state);
        }

        public ITimeScaleHandle SetScaleModifier(object owner, TimeDomainId id, float scale, float blendIn, float blendOut, string reason)
        {
            var state = GetState(id);
            // A NaN or infinite scale becomes 1 and a negative one becomes 0. With a positive
            // blendIn the modifier starts at weight 0, so the domain's scale stays the same until
            // Tick.
            var modifier = new Modifier(this, id, Sanitize(scale), blendIn, blendOut);
            state.Modifiers.Add(modifier);
            Refresh(id, state);
            return modifier;
        }

        public ITimeScaleHandle Freeze(object owner, TimeDomainId id, float blendIn, float blendOut, string reason)
        {
            return SetScaleModifier(owner, id, 0f, blendIn, blendOut, reason);
        }

        public void Tick(float unscaledDeltaTime)
        {
            if (unscaledDeltaTime <= 0f || float.IsNaN(unscaledDeltaTime))
                return;
            // Iterates a copy because DomainScaleChanged handlers called from Refresh may create
            // domains through SetBaseScale or SetScaleModifier, which would otherwise change the
            // dictionary during enumeration.
            foreach (var pair in new List<KeyValuePair<TimeDomainId, DomainState>>(domains))
            {
                var state = pair.Value;
                if (state.Base != state.BaseTarget)
                {
                    state.BaseElapsed += unscaledDeltaTime;
                    var t = state.BaseDuration <= 0f ? 1f : Math.Min(1f, state.BaseElapsed / state.BaseDuration);
                    state.Base = t >= 1f ? state.BaseTarget : state.BaseFrom + (state.BaseTarget - state.BaseFrom) * t;
                }
                // Walks backwards so that RemoveAt does not shift an unvisited modifier into the
                // current index.
                for (var i = state.Modifiers.Count - 1; i >= 0; i--)
                {
                    if (state.Modifiers[i].Advance(unscaledDeltaTime))
                        state.Modifiers.RemoveAt(i);
                }
                Refresh(pair.Key, state);
            }
        }

        /// <summary>Drops every modifier and puts every domain back to scale 1 at once.</summary>
        public void ResetAll()
        {
            // Each modifier is marked dropped before the list is cleared, so a later Release on
            // its handle returns early and cannot touch the reset domain.
            foreach (var pair in new List<KeyValuePair<TimeDomainId, DomainState>>(domains))
            {
                var state = pair.Value;
                foreach (var modifier in state.Modifiers)
                    modifier.Drop();
                state.Modifiers.Clear();
                state.Base = state.BaseFrom = state.BaseTarget = 1f;
                state.BaseDuration = state.BaseElapsed = 0f;
                Refresh(pair.Key, state);
            }
        }

        private DomainState GetState(TimeDomainId id)
        {
            if (!domains.TryGetValue(id, out var state))
                domains[id] = state = new DomainState();
            return state;
        }

        private void Refresh(TimeDomainId id, DomainState state)
        {
            // The combined scale is the base times each modifier's Factor, clamped at 0. The event
            // fires only when this value differs exactly from the stored one, so a steady Tick
            // raises nothing.
            var scale = state.Base;
            foreach (var modifier in state.Modifiers)
                scale *= modifier.Factor;
            scale = Math.Max(0f, scale);
            if (scale == state.Scale)
                return;
            state.Scale = scale;
            DomainScaleChanged?.Invoke(id, scale);
        }

        private void OnReleased(Modifier modifier)
        {
            if (domains.TryGetValue(modifier.Domain, out var state))
            {
                // A modifier that is still fading keeps its place so Tick can blend it out. One
                // released with zero duration, or before any weight built up, has weight 0 and
                // leaves the list now.
                if (!modifier.IsFading)
                    state.Modifiers.Remove(modifier);
                Refresh(modifier.Domain, state);
            }
        }

        private static float Sanitize(float scale)
        {
            return float.IsNaN(scale) || float.IsInfinity(scale) ? 1f : Math.Max(0f, scale);
        }

        private sealed class DomainState
        {
            public float Base = 1f;
            public float BaseFrom = 1f;
            public float BaseTarget = 1f;
            public float BaseDuration;
            public float BaseElapsed;
            public float Scale = 1f;
            public readonly List<Modifier> Modifiers = new List<Modifier>();
        }

        /// <summary>
        /// Weight runs from 0 to 1 during blend-in and back down after Release. Factor maps the
        /// weight onto the scale, so a 0.2 modifier at weight 0.5 gives 1 + (0.2 - 1) * 0.5 = 0.6.
        /// </summary>
        private sealed class Modifier : ITimeScaleHandle
        {
            private readonly TimeControlService service;
            private readonly float scale;
            private readonly float blendIn;
            private float weight;
            private float releaseFrom;
            private float releaseDuration;
            private float releaseElapsed;
            private bool dropped;

            public Modifier(TimeControlService service, TimeDomainId domain, float scale, float blendIn, float blendOut)
            {
                this.service = service;
                Domain = domain;
                this.scale = scale;
                this.blendIn = Math.Max(0f, blendIn);
                releaseDuration = Math.Max(0f, blendOut);
                weight = this.blendIn > 0f ? 0f : 1f;
            }

            public TimeDomainId Domain { get; }
            public bool IsReleased { get; private set; }
            public bool IsFading => IsReleased && !dropped && weight > 0f;
            public float Factor => 1f + (scale - 1f) * weight;

            public void Release(float duration)
            {
                if (IsReleased)
                    return;
                IsReleased = true;
                // The fade starts from the weight reached so far, so a modifier released at weight
                // 0.4 with 2 seconds fades to 0.2 after 1 second.
                releaseFrom = weight;
                releaseDuration = Math.Max(0f, duration);
                releaseElapsed = 0f;
                if (releaseDuration <= 0f)
                    weight = 0f;
                service.OnReleased(this);
            }

            public void Drop()
            {
                IsReleased = true;
                dropped = true;
                weight = 0f;
            }

            /// <summary>Returns true once the modifier has faded out and can be removed.</summary>
            public bool Advance(float deltaTime)
            {
                // A dropped modifier reports finished at once. A released one follows its fade and
                // is removed when its weight reaches 0, while an active one only ever climbs
                // toward 1.
                if (dropped)
                    return true;
                if (IsReleased)
                {
                    releaseElapsed += deltaTime;
                    weight = releaseDuration <= 0f ? 0f : releaseFrom * Math.Max(0f, 1f - releaseElapsed / releaseDuration);
                    return weight <= 0f;
                }
                if (weight < 1f)
                    weight = blendIn <= 0f ? 1f : Math.Min(1f, weight + deltaTime / blendIn);
                return false;
            }
        }
    }
}
