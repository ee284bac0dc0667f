/*
 * Decides whether a chosen core's stat value, or a formula over its stats, falls inside an
 * optional minimum and maximum. CheckCondition reads one float through TryReadValue, which first
 * picks the subject core (ability owner, effect target or the core behind the trigger source) and
 * then either reads a single stat or evaluates a formula asset. The nested value context feeds
 * that formula: stats come from the picked subject in the configured current-or-max mode, while
 * resources and buff stacks come from the ability owner. When a subject, component or formula
 * cannot be resolved, the condition is false.
 */
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using UnityEngine;
using TelnoLio.Formula;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class StatRangeCondition : ConditionComponent<StatRangeConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            // A value that cannot be read fails the condition outright, before either bound is
            // looked at.
            if (!TryReadValue(target, source, out float value))
                return false;

            // Both bounds must pass; a disabled bound passes, so with neither enabled any readable
            // value passes.
            return CheckMin(value) && CheckMax(value);
        }

        private bool TryReadValue(Core target, object source, out float value)
        {
            value = 0f;

            if (!TryResolveSubject(target, source, out Core subjectCore))
                return false;

            if (data.ValueSource == StatRangeValueSource.Formula)
            {
                // Formula mode without an assigned formula asset fails instead of falling back to
                // the single stat.
                if (!data.Formula)
                    return false;

                // The context keeps the owning core for resources and buffs and the resolved
                // subject for stats.
                var context = new StatRangeFormulaValueContext(
                    core,
                    subjectCore,
                    data.ValueMode);
                // The evaluator's success flag becomes the result; its second out value is
                // discarded.
                return PobFormulaEvaluation.TryEvaluate(data.Formula, context, out value, out _);
            }

            if (!subjectCore.TryGetCoreComponent(out Stats stats))
                return false;

            var stat = stats.GetStat(data.StatType);
            // In single-stat mode, Current reads the live value and Max the stat's maximum.
            value = data.ValueMode == StatRangeValueMode.Current
                ? stat.CurrentValue
                : stat.MaxValue;

            return true;
        }

        private bool TryResolveSubject(Core target, object source, out Core subjectCore)
        {
            // An enum value outside the three cases yields null, which makes resolution fail.
            subjectCore = data.Subject switch
            {
                StatRangeSubject.AbilityOwner => core,
                StatRangeSubject.EffectTarget => target,
                StatRangeSubject.TriggerSource => ResolveTriggerSource(source),
                _ => null
            };

            // Relies on Core's conversion to bool, so a null subject returns false.
            return subjectCore;
        }

        private static Core ResolveTriggerSource(object source)
        {
            // Each supported source type is unwrapped to the core behind it; any other object,
            // including null, gives no subject.
            return source switch
            {
                Core coreSource => coreSource,
                IncomingHitContext hitContext => hitContext.SourceCore,
                Projectile projectile => projectile.Core,
                Weapons.ShadowAttackContext shadowContext => shadowContext.OwnerCore,
                _ => null
            };
        }

        private bool CheckMin(float value)
        {
            if (!data.UseMinValue)
                return true;

            // With MinValue 100, a value of 100 passes when the bound is inclusive and fails when
            // it is exclusive.
            return data.IncludeMinValue
                ? value >= data.MinValue
                : value > data.MinValue;
        }

        private bool CheckMax(float value)
        {
            if (!data.UseMaxValue)
                return true;

            // Mirror of CheckMin: with MaxValue 50, a value of 50 passes only when IncludeMaxValue
            // is set.
            return data.IncludeMaxValue
                ? value <= data.MaxValue
                : value < data.MaxValue;
        }

        /// <summary>
        /// Value provider handed to the formula evaluator; it is built for each read and holds only
        /// the two cores and the value mode.
        /// </summary>
        private sealed class StatRangeFormulaValueContext : IValueContext, IPobFormulaValueContext
        {
            private readonly Core abilityOwnerCore;
            private readonly Core statSourceCore;
            private readonly StatRangeValueMode valueMode;

            public StatRangeFormulaValueContext(
                Core abilityOwnerCore,
                Core statSourceCore,
                StatRangeValueMode valueMode)
            {
                this.abilityOwnerCore = abilityOwnerCore;
                this.statSourceCore = statSourceCore;
                this.valueMode = valueMode;
            }

            /// <summary>
            /// Room counts and difficulty come from global managers, not from either core.
            /// </summary>
            public int TotalRoomCount => POBSceneManager.TotalRoomCount;
            public int LevelRoomCount => POBSceneManager.LevelRoomCount;
            public float ExtraDifficultyAmount => DifficultyPanel.CurrentDifficultyAmount;
            public float Coin => GetResource(ResourceType.Coin);
            /// <summary>
            /// These three are fixed defaults: 1 for rarity, 0 for enhancement level and card
            /// count.
            /// </summary>
            public float WeaponRarityFactor => 1f;
            public float EnhancementLevel => 0f;
            public int CardCount => 0;

            public float GetResource(global::ResourceType type)
            {
                if (!TryGetAbilityOwnerComponent(out PlayerInventory playerInventory))
                    return 0f;

                // A resource missing from the owner's inventory reads as 0.
                return playerInventory.ResourceInventory.CurrentResources.TryGetValue(type, out int value)
                    ? value
                    : 0f;
            }

            public int GetBuffStacks(BuffType type)
            {
                if (!TryGetAbilityOwnerComponent(out BuffReceiver buffReceiver))
                    return 0;

                return buffReceiver.GetTotalStacks(type);
            }

            public int GetBuffStacks(int type)
            {
                return GetBuffStacks((BuffType)type);
            }

            public float GetStat(global::StatType type)
            {
                // Stats follow the resolved subject, not the ability owner, and read as 0 when it
                // is missing or has no Stats component.
                if (!statSourceCore || !statSourceCore.TryGetCoreComponent(out Stats stats))
                    return 0f;

                var stat = stats.GetStat(type);
                return valueMode == StatRangeValueMode.Current
                    ? stat.CurrentValue
                    : stat.MaxValue;
            }

            /// <summary>
            /// Integer overloads cast straight to the enum, so the formula can address stats and
            /// buffs by number.
            /// </summary>
            public float GetStat(int type)
            {
                return GetStat((global::StatType)type);
            }

            private bool TryGetAbilityOwnerComponent<T>(out T component)
                where T : CoreComponent
            {
                component = default;

                // Requires a present owner, a found component and that component testing true;
                // otherwise callers return their zero default.
                return abilityOwnerCore
                    && abilityOwnerCore.TryGetCoreComponent(out component)
                    && component;
            }
        }
    }
}
