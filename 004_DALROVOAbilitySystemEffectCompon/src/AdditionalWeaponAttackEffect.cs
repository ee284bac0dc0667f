/*
 * Performs one extra regular weapon hit when an ability effect runs. The weapon is either the
 * target's current primary or secondary weapon, or one loaded by id. Nothing happens while an
 * instant weapon attack is already executing for the target, or when the current ability source is
 * itself an instant attack, so one instant attack does not set off another. The resolved weapon is
 * merged into damage on the trigger target, attached to the ability's projectile through the
 * execution token, or executed as an independent attack. Failures produce warnings, not
 * exceptions.
 */
using Cysharp.Threading.Tasks;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Performs one explicit regular weapon hit during an ability effect.
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class AdditionalWeaponAttackEffect : EffectComponent<AdditionalWeaponAttackEffectData>
    {
        public override UniTask ExecuteEffectAsync(DALROVO.CoreSystem.Core target)
        {
            if (!TryResolveTarget(target, out DALROVO.CoreSystem.Core targetCore))
                return UniTask.CompletedTask;
            // Read before any await, while the current ability context still belongs to this
            // execution.
            object attackSource = AbilityHandler.CurrentContext.Source;
            if (InstantWeaponAttackService.IsExecuting(targetCore) ||
                InstantWeaponAttackService.IsInstantAttackSource(attackSource))
            {
                return UniTask.CompletedTask;
            }

            // Also captured before the load. Afterwards IsCurrent shows whether the same execution
            // is still running, and the token carries the projectile payload.
            AbilityHandler.AbilityExecutionToken executionToken =
                AbilityHandler.CurrentExecutionToken;

            // Only the configured-id path is truly asynchronous. Current-weapon paths finish
            // inline and return a completed task.
            if (data.WeaponSource == AdditionalWeaponAttackWeaponSource.ConfiguredWeaponId)
                return ExecuteConfiguredWeaponAsync(target, targetCore, executionToken);

            WeaponDataSO weaponData = ResolveCurrentWeaponData(targetCore);
            if (weaponData)
                ExecuteResolvedWeapon(target, targetCore, weaponData, executionToken);
            return UniTask.CompletedTask;
        }

        private async UniTask ExecuteConfiguredWeaponAsync(
            DALROVO.CoreSystem.Core triggerTarget,
            DALROVO.CoreSystem.Core targetCore,
            AbilityHandler.AbilityExecutionToken executionToken)
        {
            WeaponDataSO weaponData = await ResolveConfiguredWeaponDataAsync();
            // The result is dropped if the execution moved on during loading. A null token is
            // treated as still current here.
            if ((executionToken != null && !executionToken.IsCurrent) || !weaponData)
                return;
            ExecuteResolvedWeapon(triggerTarget, targetCore, weaponData, executionToken);
        }

        private void ExecuteResolvedWeapon(
            DALROVO.CoreSystem.Core triggerTarget,
            DALROVO.CoreSystem.Core targetCore,
            WeaponDataSO weaponData,
            AbilityHandler.AbilityExecutionToken executionToken)
        {
            if (data.DeliveryMode == AdditionalWeaponAttackDeliveryMode.MergeToTriggerTarget)
            {
                DamageInfo damageInfo = default;
                // Receives both the resolved Core (as attacker) and the raw trigger target.
                if (!InstantWeaponAttackService.TryExecuteMergedDamage(
                        targetCore, triggerTarget, weaponData, data.AttackMode,
                        data.AttackNumber, data.ChargeLevel, out damageInfo, out string damageReason))
                {
                    Debug.LogWarning($"{nameof(AdditionalWeaponAttackEffect)} skipped merged target damage: {damageReason}", targetCore);
                }
                return;
            }

            if (data.DeliveryMode == AdditionalWeaponAttackDeliveryMode.AttachToAbilityProjectile)
            {
                // If the attachment cannot be created, the warning carries the service's reason
                // and no payload is set.
                if (!InstantWeaponAttackService.TryCreateProjectileAttachment(
                        targetCore, weaponData, data.AttackMode,
                        data.AttackNumber, data.ChargeLevel,
                        out InstantWeaponAttackAttachment attachment,
                        out string attachmentReason))
                {
                    Debug.LogWarning($"{nameof(AdditionalWeaponAttackEffect)} skipped projectile attachment: {attachmentReason}", targetCore);
                    return;
                }
                // The attachment takes effect only if the still-current execution accepts it.
                // Otherwise it is discarded with a warning.
                if (executionToken == null || !executionToken.TrySetPayload(attachment))
                    Debug.LogWarning($"{nameof(AdditionalWeaponAttackEffect)} skipped projectile attachment: Ability execution is no longer current.", targetCore);
                return;
            }

            // Any delivery mode other than the three handled values is rejected here.
            if (data.DeliveryMode != AdditionalWeaponAttackDeliveryMode.IndependentAttack)
            {
                Debug.LogWarning($"{nameof(AdditionalWeaponAttackEffect)} skipped: unsupported delivery mode '{data.DeliveryMode}'.", targetCore);
                return;
            }

            if (!InstantWeaponAttackService.TryExecute(
                    targetCore, weaponData, data.AttackMode, data.AttackNumber, data.ChargeLevel,
                    out string reason))
            {
                Debug.LogWarning($"{nameof(AdditionalWeaponAttackEffect)} skipped: {reason}", targetCore);
            }
        }

        private async UniTask<WeaponDataSO> ResolveConfiguredWeaponDataAsync()
        {
            // Whitespace-only ids count as empty and skip loading.
            if (string.IsNullOrWhiteSpace(data.WeaponId))
            {
                Debug.LogWarning($"{nameof(AdditionalWeaponAttackEffect)} skipped: WeaponId is empty.");
                return null;
            }

            WeaponDataSO weaponData = await WeaponDataProvider.LoadWeaponAsync(data.WeaponId);
            if (!weaponData)
                Debug.LogWarning($"{nameof(AdditionalWeaponAttackEffect)} skipped: weapon '{data.WeaponId}' could not be loaded.");
            return weaponData;
        }

        private WeaponDataSO ResolveCurrentWeaponData(DALROVO.CoreSystem.Core targetCore)
        {
            // ConfiguredWeaponId also maps to null here, but ExecuteEffectAsync routes it away
            // before this method runs.
            WeaponType? slot = data.WeaponSource switch
            {
                AdditionalWeaponAttackWeaponSource.CurrentPrimary => WeaponType.Primary,
                AdditionalWeaponAttackWeaponSource.CurrentSecondary => WeaponType.Secondary,
                _ => null
            };
            if (!slot.HasValue)
            {
                Debug.LogWarning($"{nameof(AdditionalWeaponAttackEffect)} skipped: unsupported weapon source '{data.WeaponSource}'.");
                return null;
            }

            // Returns null when the slot has no runtime or that runtime has no weapon data. The
            // Unity truthiness check also rejects destroyed assets.
            return targetCore.TryGetWeaponRuntime(slot.Value, out var weaponRuntime) &&
                   weaponRuntime != null &&
                   weaponRuntime.WeaponData
                ? weaponRuntime.WeaponData
                : null;
        }
    }
}
