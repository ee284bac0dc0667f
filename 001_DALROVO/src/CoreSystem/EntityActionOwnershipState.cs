/*
 * Resolves an entity's dodge flag and super-armor level from a default plus any number of keyed
 * sources, each identified by a non-null token object. Dodge is true when the default or any
 * source says true. Super armor takes the highest level among the baseline, the explicit sources
 * and the sources attached to the current cycle. Any real change to the baseline or to the
 * explicit sources advances CurrentCycle and drops every attached source. It then raises
 * AttachedSourceInvalidated once per dropped token, after EffectiveLevel has already been updated.
 * A token is held as either explicit or attached, never both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Sources can only add dodge: a source set to false never overrides a true default or another
    /// source's true.
    /// </summary>
    public sealed class DodgeOwnershipState
    {
        /// <summary>
        /// Keyed by token, so setting the same token again replaces its value rather than adding a
        /// second entry.
        /// </summary>
        private readonly Dictionary<object, bool> activeSources = new Dictionary<object, bool>();
        private bool defaultDodge;

        public DodgeOwnershipState()
            : this(defaultDodge: false)
        {
        }

        public DodgeOwnershipState(bool defaultDodge)
        {
            this.defaultDodge = defaultDodge;
            this.EffectiveDodge = defaultDodge;
        }

        public bool EffectiveDodge { get; private set; }

        public void SetDefault(bool defaultDodge)
        {
            this.defaultDodge = defaultDodge;
            this.Recalculate();
        }

        public void SetSource(object sourceToken, bool dodge)
        {
            if (sourceToken == null)
            {
                throw new ArgumentNullException(nameof(sourceToken));
            }

            this.activeSources[sourceToken] = dodge;
            this.Recalculate();
        }

        public void ClearSource(object sourceToken)
        {
            if (sourceToken == null)
            {
                throw new ArgumentNullException(nameof(sourceToken));
            }

            // Unknown tokens are ignored, so clearing twice is harmless and skips the
            // recalculation.
            if (this.activeSources.Remove(sourceToken))
            {
                this.Recalculate();
            }
        }

        public void ClearAllSources()
        {
            if (this.activeSources.Count == 0)
            {
                return;
            }

            this.activeSources.Clear();
            this.Recalculate();
        }

        private void Recalculate()
        {
            // Example: default false with sources {A: false, B: true} gives true; clearing B
            // leaves only A and gives false.
            this.EffectiveDodge = this.defaultDodge ||
                this.activeSources.Values.Any(value => value);
        }
    }

    public sealed class SuperArmorOwnershipState
    {
        private readonly Dictionary<object, SuperArmorLevel> activeSources =
            new Dictionary<object, SuperArmorLevel>();
        /// <summary>
        /// Sources registered through SetAttachedToCurrentCycle; they last only until the next
        /// cycle advance.
        /// </summary>
        private readonly Dictionary<object, SuperArmorLevel> attachedSources =
            new Dictionary<object, SuperArmorLevel>();
        private SuperArmorLevel baseline;

        public SuperArmorOwnershipState()
            : this(SuperArmorLevel.None)
        {
        }

        public SuperArmorOwnershipState(SuperArmorLevel baseline)
        {
            this.baseline = baseline;
            this.EffectiveLevel = baseline;
        }

        public SuperArmorLevel EffectiveLevel { get; private set; }

        /// <summary>
        /// Counts cycle advances and is never reset; it rises on every baseline change and on every
        /// explicit-source change that is not a no-op.
        /// </summary>
        public int CurrentCycle { get; private set; }

        /// <summary>
        /// Receives each attached token dropped by a cycle advance; it is not raised for attached
        /// sources removed by ClearSource, or by ClearAllSources when no explicit source existed.
        /// </summary>
        public event Action<object> AttachedSourceInvalidated;

        public void SetBaseline(SuperArmorLevel baseline)
        {
            if (this.baseline == baseline)
            {
                return;
            }

            this.baseline = baseline;
            // Attached sources are collected and cleared before Recalculate so the new level
            // excludes them, and listeners run last so they see the committed EffectiveLevel and
            // CurrentCycle.
            var invalidatedTokens = this.AdvanceCycleAndCollectAttachedSources();
            this.Recalculate();
            this.NotifyAttachedSourcesInvalidated(invalidatedTokens);
        }

        public void SetSource(object sourceToken, SuperArmorLevel level)
        {
            if (sourceToken == null)
            {
                throw new ArgumentNullException(nameof(sourceToken));
            }

            // Re-setting an explicit token to its current level returns before the cycle advance,
            // so attached sources survive; a token that is currently only attached does not take
            // this shortcut.
            if (this.activeSources.TryGetValue(sourceToken, out var currentLevel) &&
                currentLevel == level)
            {
                return;
            }

            // Removing the token from the attached set first keeps it out of the invalidation
            // list, so the token now being set explicitly is not reported as invalidated.
            this.attachedSources.Remove(sourceToken);
            this.activeSources[sourceToken] = level;
            var invalidatedTokens = this.AdvanceCycleAndCollectAttachedSources();
            this.Recalculate();
            this.NotifyAttachedSourcesInvalidated(invalidatedTokens);
        }

        public void SetAttachedToCurrentCycle(
            object sourceToken,
            SuperArmorLevel level)
        {
            if (sourceToken == null)
            {
                throw new ArgumentNullException(nameof(sourceToken));
            }

            // Turning an explicit token into an attached one removes it without advancing the
            // cycle, so other attached sources stay in place.
            this.activeSources.Remove(sourceToken);
            this.attachedSources[sourceToken] = level;
            this.Recalculate();
        }

        public void ClearSource(object sourceToken)
        {
            if (sourceToken == null)
            {
                throw new ArgumentNullException(nameof(sourceToken));
            }

            if (this.activeSources.Remove(sourceToken))
            {
                var invalidatedTokens = this.AdvanceCycleAndCollectAttachedSources();
                this.Recalculate();
                this.NotifyAttachedSourcesInvalidated(invalidatedTokens);
                return;
            }

            // Dropping an attached source only recalculates; it does not advance the cycle or
            // notify.
            if (this.attachedSources.Remove(sourceToken))
            {
                this.Recalculate();
            }
        }

        public void ClearAllSources()
        {
            if (this.activeSources.Count == 0 && this.attachedSources.Count == 0)
            {
                return;
            }

            // With explicit sources present, the attached ones are dropped through the cycle
            // advance and notified; with only attached sources they are cleared silently and
            // CurrentCycle stays the same.
            bool removedExplicitSource = this.activeSources.Count > 0;
            this.activeSources.Clear();
            if (removedExplicitSource)
            {
                var invalidatedTokens = this.AdvanceCycleAndCollectAttachedSources();
                this.Recalculate();
                this.NotifyAttachedSourcesInvalidated(invalidatedTokens);
                return;
            }

            this.attachedSources.Clear();
            this.Recalculate();
        }

        /// <summary>
        /// Closes the current cycle first. Callers invoke listeners only after the owner has
        /// committed the new effective value.
        /// </summary>
        private object[] AdvanceCycleAndCollectAttachedSources()
        {
            this.CurrentCycle++;
            if (this.attachedSources.Count == 0)
            {
                return Array.Empty<object>();
            }

            // The snapshot array lets listeners change either dictionary during notification,
            // including attaching to the new cycle, without altering which tokens get notified.
            var invalidatedTokens = this.attachedSources.Keys.ToArray();
            this.attachedSources.Clear();
            return invalidatedTokens;
        }

        private void NotifyAttachedSourcesInvalidated(object[] invalidatedTokens)
        {
            for (int index = 0; index < invalidatedTokens.Length; index++)
            {
                this.AttachedSourceInvalidated?.Invoke(invalidatedTokens[index]);
            }
        }

        private void Recalculate()
        {
            if (this.activeSources.Count == 0 && this.attachedSources.Count == 0)
            {
                this.EffectiveLevel = this.baseline;
                return;
            }

            // The baseline is always a candidate, so a source below the baseline never lowers the
            // level; Max compares SuperArmorLevel by its underlying enum value.
            this.EffectiveLevel = this.activeSources.Values
                .Concat(this.attachedSources.Values)
                .Append(this.baseline)
                .Max();
        }
    }
}
