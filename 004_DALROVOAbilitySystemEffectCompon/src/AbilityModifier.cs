/*
 * Applies stat modifiers and component modifications from this ability onto other AbilityDataSO
 * assets, resolving Addressable targets asynchronously first. Targets are preloaded in OnAdd, and
 * ExecuteEffect starts the async path without waiting for it. Every target is resolved before
 * anything is applied. A failure aborts the effect chain with nothing applied, and a cancellation
 * just returns. Changes are applied only if the target version and the ability execution token are
 * still current. Each one goes through targets.Apply with a paired removal callback, and OnRemove
 * hands cleanup to targets.Clear.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Ability effect that applies Ability stat and component modifications.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AbilityModifier : EffectComponent<AbilityModifierData>
    {
        private readonly AddressableModifierTargets<AbilityDataSO> targets;

        /// <summary>
        /// The default constructor builds a target set with a null argument. The internal
        /// constructor lets a prepared set be supplied instead.
        /// </summary>
        public AbilityModifier() : this(new AddressableModifierTargets<AbilityDataSO>(null))
        {
        }

        internal AbilityModifier(AddressableModifierTargets<AbilityDataSO> targets)
        {
            this.targets = targets;
        }

        public override void OnAdd()
        {
            if (data.AbilityStatModifiers != null)
            {
                // Null entries hand a null reference to Preload rather than being skipped.
                foreach (AbilityModification modification in data.AbilityStatModifiers)
                    targets.Preload(modification?.AbilityReference);
            }

            if (data.ComponentModifications != null)
            {
                foreach (AbilityComponentModification modification in data.ComponentModifications)
                    targets.Preload(modification?.AbilityReference);
            }
        }

        public override void ExecuteEffect(Core target)
        {
            ExecuteEffectAsync(target).Forget();
        }

        public override async UniTask ExecuteEffectAsync(Core target)
        {
            // The version and execution token are captured before any await, so the checks after
            // resolution can tell whether either changed meanwhile.
            int version = targets.Version;
            AbilityHandler.AbilityExecutionToken execution = AbilityHandler.CurrentExecutionToken;
            AbilityDataSO source = abilityDataSo;
            var statChanges = new List<(AbilityDataSO Ability, AbilityModification Modification)>();
            var componentChanges = new List<(AbilityDataSO Ability, List<ComponentData> Components)>();
            try
            {
                // ToArray iterates a snapshot, so edits to the list during the awaits cannot break
                // the loop.
                foreach (AbilityModification modification in data.AbilityStatModifiers?.ToArray()
                             ?? Array.Empty<AbilityModification>())
                {
                    if (modification?.Modifiers is not { Count: > 0 })
                        continue;
                    // Stat modifications pass AbilityData as a direct fallback. Component
                    // modifications below pass null, so they must resolve through the Addressable
                    // or they throw.
                    AbilityDataSO ability = await targets.ResolveAsync(
                        modification.AbilityReference, modification.AbilityData, version);
                    statChanges.Add((ability, modification));
                }

                foreach (AbilityComponentModification modification in data.ComponentModifications?.ToArray()
                             ?? Array.Empty<AbilityComponentModification>())
                {
                    if (modification?.Components is not { Count: > 0 })
                        continue;
                    AbilityDataSO ability = await targets.ResolveAsync(modification.AbilityReference, null, version);
                    if (!ability)
                        throw new InvalidOperationException("Component modifier requires an Ability Addressable.");
                    componentChanges.Add((ability, modification.Components));
                }

                // Legacy entries are keyed by the asset itself, so they skip resolution and are
                // only filtered for missing keys or empty lists.
                if (data.ComponentModifiers != null)
                {
                    foreach (KeyValuePair<AbilityDataSO, List<ComponentData>> legacy in data.ComponentModifiers)
                    {
                        if (!legacy.Key || legacy.Value is not { Count: > 0 })
                            continue;
                        componentChanges.Add((legacy.Key, legacy.Value));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                // One failing modification abandons the whole batch, including entries that
                // resolved fine.
                AbortEffectChain($"{source?.name}: target preparation failed; no modifiers applied. " +
                    exception.Message);
                return;
            }

            // && binds tighter than ||. So this stops when the version is stale, or when an
            // execution token exists and is no longer current. A null token leaves only the
            // version check.
            if (!targets.IsCurrent(version) || execution != null && !execution.IsCurrent)
                return;

            foreach ((AbilityDataSO ability, AbilityModification modification) in statChanges)
            {
                // Passing source as the owner lets the removal callback take off exactly these
                // modifiers.
                targets.Apply(
                    () => StatModifierManagerBase<AbilityDataSO, AbilityStatType>.AddModifiers(ability, modification.Modifiers, source),
                    () => StatModifierManagerBase<AbilityDataSO, AbilityStatType>.RemoveModifiers(ability, modification.Modifiers, source));
            }

            foreach ((AbilityDataSO ability, List<ComponentData> components) in componentChanges)
            {
                // The removal callback drops every component modifier this source placed on that
                // ability. If two entries target the same ability, either callback removes both.
                targets.Apply(
                    () => ComponentModifierManagerBase<AbilityDataSO, AbilityHandler, ComponentData>.AddModifier(ability, components, source),
                    () => ComponentModifierManagerBase<AbilityDataSO, AbilityHandler, ComponentData>.RemoveAllModifierFromSource(ability, source));
            }
        }

        public override void OnRemove() => targets.Clear();
    }
}
