/*
 * Wires a summon's live state into the owning entity's condition table so that state-machine
 * transitions can query it. Register walks from owner.Core to its Root and then to the Entity on
 * it, and stops with a logged message at the first missing link. It then makes sure the
 * ConditionChecks dictionary exists and stores one closure per summon condition. Each closure
 * captures the SummonComponent and reads it again whenever the condition is evaluated, so results
 * follow the summon's current state rather than its state at registration.
 */
using System;
using System.Reflection;
using UnityEngine;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;

namespace DALROVO.Summon
{
    internal static class SummonConditionRegistrar
    {
        internal static void Register(SummonComponent owner)
        {
            DALROVO.CoreSystem.Core summonCore = owner.Core;
            if (summonCore == null)
            {
                Debug.LogWarning($"[SummonComponent.RegisterSummonConditions] core is null! GameObject: {owner.gameObject.name}");
                return;
            }

            if (summonCore.Root == null)
            {
                Debug.LogWarning($"[SummonComponent.RegisterSummonConditions] core.Root is null! Core: {summonCore.name}");
                return;
            }

            Entity entity = summonCore.Root.GetComponent<Entity>();
            if (entity == null)
            {
                Debug.LogWarning($"[SummonComponent.RegisterSummonConditions] Entity not found on {summonCore.Root.name}");
                return;
            }

            // When the dictionary is null, it is created through the public instance property
            // found by reflection. The second null check covers the case where the property still
            // returns null after being set.
            if (entity.ConditionChecks == null)
            {
                var prop = typeof(Entity).GetProperty("ConditionChecks", BindingFlags.Public | BindingFlags.Instance);
                if (prop == null)
                {
                    Debug.LogError($"[SummonComponent.RegisterSummonConditions] Could not find ConditionChecks property via reflection!");
                    return;
                }
                prop.SetValue(entity, new System.Collections.Generic.Dictionary<StateConditionType, Func<bool>>());
            }

            if (entity.ConditionChecks == null)
            {
                Debug.LogError("[SummonComponent.RegisterSummonConditions] ConditionChecks still null after reflection!");
                return;
            }

            // The indexer replaces any earlier closure for the same key, so calling Register again
            // on the same entity rebinds the conditions to this owner instead of throwing on a
            // duplicate key.
            entity.ConditionChecks[StateConditionType.SummonHasTarget] = () => owner.HasTarget;
            entity.ConditionChecks[StateConditionType.SummonIsOwnerTooFar] = () => owner.IsOwnerTooFar;
            entity.ConditionChecks[StateConditionType.SummonIsNearOwner] = () => owner.IsNearOwner;
            entity.ConditionChecks[StateConditionType.SummonHasOwner] = () => owner.HasOwner;
            // Without an owner core, the null-conditional makes this condition read false rather
            // than throw.
            entity.ConditionChecks[StateConditionType.SummonOwnerHasTarget] = () => owner.OwnerCore?.CurrentTarget != null;
            entity.ConditionChecks[StateConditionType.SummonOwnerInBack] = () => owner.IsOwnerInBack;
            entity.ConditionChecks[StateConditionType.SummonShouldJump] = () => owner.ShouldJump();
            entity.ConditionChecks[StateConditionType.SummonIsGrounded] = () => owner.IsGrounded;
            entity.ConditionChecks[StateConditionType.SummonIsInAir] = () => owner.IsInAir;
            entity.ConditionChecks[StateConditionType.SummonShouldDropDown] = () => owner.ShouldDropDown();
            entity.ConditionChecks[StateConditionType.SummonHasJumpCommand] = () => owner.HasJumpCommand;
            entity.ConditionChecks[StateConditionType.SummonHasDropCommand] = () => owner.HasDropCommand;
            entity.ConditionChecks[StateConditionType.SummonNeedsTurn] = () => owner.NeedsTurn;
            entity.ConditionChecks[StateConditionType.SummonTargetInBack] = () => owner.IsTargetInBack;
            entity.ConditionChecks[StateConditionType.FloatingReachedOrbit] = () => owner.FloatingReachedOrbit;
            entity.ConditionChecks[StateConditionType.FloatingInAttackRange] = () => owner.FloatingInAttackRange;

        }
    }
}
