/*
 * Projects the extraction profile's character and equipment onto a player. It builds a plan of
 * stat modifiers, player parameter modifiers and an action disable mask, then applies it under one
 * shared modifier source. Route events trigger a projection or a clear; a projection request first
 * preloads equipment assets asynchronously and applies only if nothing changed during the wait.
 * All state is static, including a version counter that Clear and each new request bump so stale
 * async work drops out. Every apply clears the previous projection first, so repeated calls do not
 * stack.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.ModifierSystem;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Applies a resolved slot snapshot to the runtime owned by one Player.
    /// </summary>
    public static class ExtractionCharacterProjector
    {
        /// <summary>
        /// Tags every modifier this class adds, so removing by this source strips exactly those and
        /// nothing else.
        /// </summary>
        private static readonly object ModifierSource = new object();
        /// <summary>
        /// The registry and token from the last Add, kept so ClearActionDisable can undo it even if
        /// the next target differs.
        /// </summary>
        private static PlayerActionDisableRegistry actionRegistry;
        private static object actionDisableToken;
        private static ExtractionCharacterProjectionReceipt lastReceipt;
        /// <summary>
        /// Pending async applies compare against this; any bump after a request captured its value
        /// makes that request give up.
        /// </summary>
        private static int projectionRequestVersion;
        /// <summary>
        /// Severity is clamped to 0..3, so the injury multiplier ranges from 0 down to -0.3;
        /// severity 2 gives -0.2.
        /// </summary>
        private const float InjuryPenaltyPerSeverity = -0.1f;

        static ExtractionCharacterProjector()
        {
            SubscribeRouteEvents();
        }

        /// <summary>
        /// Runs from the static constructor and again at subsystem registration; removing the
        /// handlers before adding keeps one subscription each when both run.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void SubscribeRouteEvents()
        {
            projectionRequestVersion++;
            ExtractionRouteRuntime.OnCharacterProjectionRequested -= HandleProjectionRequested;
            ExtractionRouteRuntime.OnCharacterProjectionClearRequested -= HandleProjectionClearRequested;
            ExtractionRouteRuntime.OnCharacterProjectionRequested += HandleProjectionRequested;
            ExtractionRouteRuntime.OnCharacterProjectionClearRequested += HandleProjectionClearRequested;
        }

        public static bool TryApplyCurrentProfileToPlayer(Player player = null)
        {
            // Defaults to the persistent player singleton. Every failure path clears before
            // returning false, so no partial projection stays on the player.
            player ??= PersistentSingleton<Player>.Instance;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                Clear(player);
                return false;
            }
            if (player == null || !ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) || service?.Profile == null)
            {
                Clear(player);
                return false;
            }

            ExtractionProfileSaveData profile = service.Profile;
            ExtractionCharacterProjectionTarget target = ExtractionCharacterProjectionTarget.FromPlayer(player);
            if (TryApply(profile.Character, profile.Equipment, target, out ExtractionCharacterProjectionReceipt receipt, out string issue))
            {
                // Equipment effects run only after the character projection succeeded; if they
                // fail, Clear also removes the character modifiers.
                if (!ExtractionEquipmentEffectRegistry.TryApplyCurrentEquipment(player))
                {
                    Clear(player);
                    Debug.LogWarning("[Extraction] Equipment effect projection failed.");
                    return false;
                }
                lastReceipt = receipt;
                return true;
            }
            Debug.LogWarning($"[Extraction] Character projection failed: {issue}");
            Clear(player);
            return false;
        }

        public static void Clear(Player player = null)
        {
            // Bumping the version invalidates any async apply still waiting on preload.
            projectionRequestVersion++;
            player ??= PersistentSingleton<Player>.Instance;
            ExtractionEquipmentEffectRegistry.Clear(player);
            if (player?.Stats != null)
                player.Stats.RemoveAllModifierFromSource(ModifierSource);
            player?.PlayerParams?.RemoveAllFromSource(ModifierSource);
            ClearActionDisable();
            lastReceipt = null;
        }

        private static void HandleProjectionRequested(Player player)
        {
            // Each request takes a fresh version, so only the latest of overlapping requests can
            // finish.
            int requestVersion = ++projectionRequestVersion;
            ApplyCurrentProfileAfterPreloadAsync(player, requestVersion).Forget();
        }

        private static async Cysharp.Threading.Tasks.UniTaskVoid ApplyCurrentProfileAfterPreloadAsync(
            Player player,
            int requestVersion)
        {
            ExtractionRouteState requestedRoute = ExtractionRouteRuntime.Current;
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService requestedService) ||
                requestedService?.Profile == null)
            {
                // With no service or profile, it applies at once if still the latest request,
                // which in that state clears the player and returns false.
                if (requestVersion == projectionRequestVersion)
                    TryApplyCurrentProfileToPlayer(player);
                return;
            }
            try
            {
                // A failed preload is only logged, and the projection is still attempted
                // afterwards.
                await ExtractionEquipmentEffectRegistry.PreloadCurrentEquipmentAssetsAsync(requestedService);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[Extraction] Equipment asset preload failed: {exception.Message}");
            }
            // After the await, the result is dropped if a newer request or a Clear happened, the
            // player is gone, the route no longer blocks main ownership or has changed, or the
            // runtime service was replaced.
            if (requestVersion != projectionRequestVersion ||
                player == null ||
                !ExtractionRouteRuntime.BlocksMainOwnership ||
                ExtractionRouteRuntime.Current != requestedRoute ||
                !ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService currentService) ||
                !ReferenceEquals(currentService, requestedService))
            {
                return;
            }
            TryApplyCurrentProfileToPlayer(player);
        }

        private static void HandleProjectionClearRequested(Player player)
        {
            Clear(player);
        }

        internal static bool TryApply(
            ExtractionCharacterProfile character,
            ExtractionEquipmentState equipment,
            ExtractionCharacterProjectionTarget target,
            out ExtractionCharacterProjectionReceipt receipt,
            out string issue)
        {
            receipt = null;
            issue = null;
            if (target == null)
                return Fail("Projection target is null.", out issue);

            try
            {
                // Removes the previous projection first so reapplying does not stack modifiers.
                Clear(target);
                ExtractionCharacterProjectionPlan plan = BuildPlan(character, equipment);
                if (target.Stats != null && plan.StatModifiers.Count > 0)
                    target.Stats.AddStatModifierBatch(plan.StatModifiers, ModifierSource);
                if (target.PlayerParams != null)
                    target.PlayerParams.AddModifiers(ModifierSource, plan.PlayerParamModifiers);
                // BuildPlan always sets Dash and AirDash, so the registry receives a token
                // whenever the target has one.
                if (target.ActionRegistry != null && plan.DisableMask != 0)
                {
                    actionRegistry = target.ActionRegistry;
                    actionDisableToken = actionRegistry.Add(plan.DisableMask);
                }
                receipt = plan.Receipt;
                lastReceipt = receipt;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception undoes what was added so far and returns its message as the issue.
                Clear(target);
                return Fail(exception.Message, out issue);
            }
        }

        internal static ExtractionCharacterProjectionReceipt LastReceiptForTests => lastReceipt;

        private static ExtractionCharacterProjectionPlan BuildPlan(
            ExtractionCharacterProfile character,
            ExtractionEquipmentState equipment)
        {
            var plan = new ExtractionCharacterProjectionPlan();
            if (character?.AttributeValues != null)
                foreach (ExtractionCharacterValue value in character.AttributeValues)
                    if (value != null) ApplyAttribute(value, plan);

            // The double-jump talent adds one extra jump as a flat parameter modifier.
            if (character?.UnlockedTalentIds != null && character.UnlockedTalentIds.Contains("double-jump"))
                plan.PlayerParamModifiers.Add(new PlayerParamModifier(PlayerParamType.AmountOfJumps, 1f, PlayerParamModifierMode.Flat, 0));

            if (character?.Injuries != null)
                foreach (ExtractionCharacterInjuryState injury in character.Injuries)
                    if (injury != null && injury.Severity > 0) ApplyInjury(injury, plan);

            // Equipment only produces receipt entries here; its effects are applied through
            // ExtractionEquipmentEffectRegistry.
            if (equipment?.Slots != null)
                foreach (ExtractionEquipmentSlotState slot in equipment.Slots)
                    if (slot != null && !string.IsNullOrEmpty(slot.SlotId) && !string.IsNullOrEmpty(slot.ItemInstanceId))
                        plan.Receipt.EquipmentReceipts.Add(new ExtractionEquipmentProjectionReceipt(slot.SlotId, slot.ItemInstanceId));

            // Dash and air dash are disabled for every projection, whatever the profile holds.
            plan.DisableMask =
                PlayerActionDisableMask.Dash |
                PlayerActionDisableMask.AirDash;
            return plan;
        }

        private static void ApplyAttribute(
            ExtractionCharacterValue value,
            ExtractionCharacterProjectionPlan plan)
        {
            // Unknown attribute ids add nothing, and the value is passed through unchanged as the
            // modifier amount.
            switch (value.AttributeId)
            {
                case "health-flat":
                    AddStat(plan, StatType.Health, new StatModifier(value.Value, StatModType.Flat));
                    break;
                case "attack-damage-percent":
                    AddStat(plan, StatType.AttackDamage, new StatModifier(value.Value, StatModType.PercentMult));
                    break;
                case "movement-percent":
                    AddStat(plan, StatType.MovementVectorPercent, new StatModifier(value.Value, StatModType.PercentMult));
                    break;
            }
        }

        private static void ApplyInjury(
            ExtractionCharacterInjuryState injury,
            ExtractionCharacterProjectionPlan plan)
        {
            float penalty = Mathf.Clamp(injury.Severity, 0, 3) * InjuryPenaltyPerSeverity;
            // Unknown injury ids add nothing; wounded lowers Health and leg-injury lowers
            // movement, each as a percent multiplier.
            switch (injury.InjuryId)
            {
                case "wounded":
                    AddStat(plan, StatType.Health, new StatModifier(penalty, StatModType.PercentMult));
                    break;
                case "leg-injury":
                    AddStat(plan, StatType.MovementVectorPercent, new StatModifier(penalty, StatModType.PercentMult));
                    break;
            }
        }

        private static void AddStat(
            ExtractionCharacterProjectionPlan plan,
            StatType statType,
            StatModifier modifier)
        {
            // Modifiers are grouped per stat, so health-flat 50 with wounded severity 5 gives a
            // Health list of Flat 50 then PercentMult -0.3.
            if (!plan.StatModifiers.TryGetValue(statType, out List<StatModifier> values))
            {
                values = new List<StatModifier>();
                plan.StatModifiers.Add(statType, values);
            }
            values.Add(modifier);
        }

        /// <summary>
        /// Unlike the public Clear, this neither bumps the version counter nor clears equipment
        /// effects.
        /// </summary>
        private static void Clear(ExtractionCharacterProjectionTarget target)
        {
            target?.Stats?.RemoveAllModifierFromSource(ModifierSource);
            target?.PlayerParams?.RemoveAllFromSource(ModifierSource);
            ClearActionDisable();
            lastReceipt = null;
        }

        private static void ClearActionDisable()
        {
            // Nulling both afterwards makes a second call a no-op.
            actionRegistry?.Remove(actionDisableToken);
            actionRegistry = null;
            actionDisableToken = null;
        }

        private static bool Fail(string message, out string issue)
        {
            issue = message;
            return false;
        }

        /// <summary>
        /// Filled completely before anything touches the player, so an exception inside BuildPlan
        /// leaves nothing added.
        /// </summary>
        private sealed class ExtractionCharacterProjectionPlan
        {
            public readonly Dictionary<StatType, List<StatModifier>> StatModifiers =
                new Dictionary<StatType, List<StatModifier>>();
            public readonly List<PlayerParamModifier> PlayerParamModifiers = new List<PlayerParamModifier>();
            public readonly ExtractionCharacterProjectionReceipt Receipt = new ExtractionCharacterProjectionReceipt();
            public PlayerActionDisableMask DisableMask;
        }
    }
}
