/*
 * Turns combat and player-state events into quest and objective signals. A death is counted only
 * when a friendly core kills a non-friendly one, with extra skill-scoped signals for skill kills.
 * Damage is rounded to a whole amount and emitted through the hub under several target variants,
 * so a quest can match any hit, a damage type, an entity, or a type and entity together. The
 * player-state bridge keeps at most one player core's state handler registered and reports dodges.
 */
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Utilities.Interfaces;
using UnityEngine;

namespace DALROVO
{
    internal static class POBQuestCombatSignalBridge
    {
        public static void HandleDeath(DamageData data)
        {
            if (!IsFriendlyKill(data))
            {
                return;
            }

            // The entity id may be null when the target has no entity data, and it is passed on as
            // is.
            string entityId = data.TargetCore.EntityData?.EntityName;
            NotifyEntityKilled(entityId);
            // Only skill-sourced kills get the skill-scoped signals; the cast reads the shared
            // item ID from the skill asset.
            if (data.Source is SkillDataSO skill)
            {
                NotifySkillEntityKilled(((POBItemDataSO)skill).ID, entityId);
            }
        }

        public static void NotifyEntityKilled(string entityId, int amount = 1)
        {
            POBQuestSignalBridge.TryEmitAutomatic("Quest.EntityKilled", entityId, amount);
        }

        public static void NotifySkillEntityKilled(string skillId, string entityId, int amount = 1)
        {
            if (string.IsNullOrWhiteSpace(skillId) || amount <= 0)
            {
                return;
            }

            // A kill by skill s on entity e emits one signal targeting s and one targeting "s:e".
            // Quests can then count any kill by a skill or kills of one entity by it. The second
            // signal is skipped when the entity id is blank.
            string normalizedSkillId = skillId.Trim();
            POBQuestSignalBridge.TryEmitAutomatic("POB.Quest.SkillEntityKilled", normalizedSkillId, amount);
            if (!string.IsNullOrWhiteSpace(entityId))
            {
                POBQuestSignalBridge.TryEmitAutomatic(
                    "POB.Quest.SkillEntityKilled",
                    normalizedSkillId + ":" + entityId.Trim(),
                    amount);
            }
        }

        private static bool IsFriendlyKill(DamageData data)
        {
            return data.SourceCore != null
                && data.TargetCore != null
                && data.SourceCore.IsFriendly
                && !data.TargetCore.IsFriendly;
        }
    }

    internal static class POBQuestDamageSignalBridge
    {
        private static bool initialized;

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            DamageReceiver.OnDamage += HandleDamage;
        }

        public static void Dispose()
        {
            if (!initialized)
            {
                return;
            }

            initialized = false;
            DamageReceiver.OnDamage -= HandleDamage;
        }

        private static void HandleDamage(Core targetCore, DamageData data)
        {
            // Zero or negative damage never counts, and heals are skipped as well.
            if (data.DamageAmount <= 0f)
            {
                return;
            }

            if (data.DamageType == DamageType.Heal)
            {
                return;
            }

            // Fractional damage is rounded to a count but never goes below 1: 0.4 becomes 1 and
            // 12.7 becomes 13.
            int amount = Mathf.Max(1, Mathf.RoundToInt(data.DamageAmount));
            POBObjectiveSignalContext context = POBObjectiveSignalContext.Capture(
                data.SourceCore,
                targetCore,
                data.DamageType);

            // One hit can produce both a dealt set and a taken set. Each set has the Any target
            // plus type, entity and "type:entity" variants, all sharing one captured context.
            if (data.SourceCore != null && data.SourceCore.IsFriendly && targetCore != null && !targetCore.IsFriendly)
            {
                EmitDamageVariants(
                    "POB.Quest.DamageDealt",
                    amount,
                    context,
                    data.DamageType.ToString(),
                    context.TargetEntityId,
                    FormatCompositeTarget(data.DamageType.ToString(), context.TargetEntityId));
            }

            // Damage taken is keyed by the source entity, so a quest can target damage from a
            // specific attacker.
            if (targetCore != null && targetCore.IsPlayer)
            {
                EmitDamageVariants(
                    "POB.Quest.DamageTaken",
                    amount,
                    context,
                    data.DamageType.ToString(),
                    context.SourceEntityId,
                    FormatCompositeTarget(data.DamageType.ToString(), context.SourceEntityId));
            }
        }

        private static void EmitDamageVariants(string eventName, int amount, POBObjectiveSignalContext context, params string[] targetIds)
        {
            // The Any variant always goes first. Null entries, such as a missing entity id or
            // composite, are rejected by Emit's blank check, and Emit's default of ignoring
            // training rooms applies.
            POBObjectiveSignalHub.Emit(eventName, "Any", amount, context: context);
            if (targetIds == null)
            {
                return;
            }

            foreach (string targetId in targetIds)
            {
                POBObjectiveSignalHub.Emit(eventName, targetId, amount, context: context);
            }
        }

        /// <summary>
        /// Returns null instead of a half-built key such as "type:" when either part is blank.
        /// </summary>
        private static string FormatCompositeTarget(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return null;
            }

            return left.Trim() + ":" + right.Trim();
        }
    }

    internal static class POBQuestPlayerStateSignalBridge
    {
        private static bool initialized;
        /// <summary>
        /// The core whose state events are subscribed right now, kept so it can be unregistered
        /// before another core is bound.
        /// </summary>
        private static Core registeredPlayerCore;

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            TryRegisterPlayerCore();
        }

        public static void Dispose()
        {
            if (!initialized)
            {
                return;
            }

            initialized = false;
            UnregisterPlayerCore();
        }

        /// <summary>
        /// Does nothing before Initialize; until then the player is picked up only through the
        /// singleton lookup inside Initialize.
        /// </summary>
        public static void BindPlayer(Player player)
        {
            if (!initialized)
            {
                return;
            }

            TryRegisterPlayerCore(player?.Core);
        }

        private static void TryRegisterPlayerCore()
        {
            TryRegisterPlayerCore(PersistentSingleton<Player>.Instance?.Core);
        }

        private static void TryRegisterPlayerCore(Core playerCore)
        {
            if (playerCore == null || playerCore == registeredPlayerCore)
            {
                return;
            }

            // The previous core is unsubscribed first, so state changes on an old player core stop
            // producing signals.
            UnregisterPlayerCore();
            SubjectEvent<StateEvent, Core, StateType>.Register(playerCore, HandleStateChanged);
            registeredPlayerCore = playerCore;
        }

        private static void UnregisterPlayerCore()
        {
            if (registeredPlayerCore == null)
            {
                return;
            }

            SubjectEvent<StateEvent, Core, StateType>.Unregister(registeredPlayerCore, HandleStateChanged);
            registeredPlayerCore = null;
        }

        private static void HandleStateChanged(StateType stateType)
        {
            // Only SpecialAbility_0 counts as a dodge. It emits once under Any and once under the
            // state's name.
            if (stateType != StateType.SpecialAbility_0)
            {
                return;
            }

            POBQuestSignalBridge.TryEmitAutomatic("POB.Quest.DodgePerformed", "Any", 1);
            POBQuestSignalBridge.TryEmitAutomatic("POB.Quest.DodgePerformed", stateType.ToString());
        }
    }
}
