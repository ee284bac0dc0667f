/*
 * Registers spatial scale requests for spawned projectiles, auras and damage hit boxes with
 * AbilityDynamicScaleContext, or applies them straight to a source projectile. In
 * CurrentTriggerExecution mode, ExecuteEffect registers them against the current execution token.
 * In WhileInstalled mode, OnAdd registers them under the installing handler's key and
 * ExecuteEffect registers them again. Tokens from installed registrations are kept in fields so
 * that OnRemove can clear those requests. The Targets flags choose which kinds of receiver get a
 * request, and Selection narrows the choice further.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class DynamicScaleEffect : EffectComponent<DynamicScaleEffectData>
    {
        /// <summary>
        /// Captured in OnAdd. Null means nothing was installed, so OnRemove does nothing.
        /// </summary>
        private object installedHandlerKey;
        private DynamicScaleToken installedProjectileToken;
        private DynamicScaleToken installedAuraToken;
        private DynamicScaleToken installedDamageHitBoxToken;
        /// <summary>
        /// Each flag marks that the matching token field holds a registered installed request.
        /// </summary>
        private bool hasInstalledProjectileToken;
        private bool hasInstalledAuraToken;
        private bool hasInstalledDamageHitBoxToken;

        public override void OnAdd()
        {
            // Only WhileInstalled registers at install time. No target exists yet, so the target
            // is passed as null.
            if (data.ApplicationMode != DynamicScaleApplicationMode.WhileInstalled)
            {
                return;
            }

            installedHandlerKey = AbilityHandler.CurrentInstallingHandler;
            ApplyInstalledScale(installedHandlerKey, null);
        }

        public override void OnRemove()
        {
            if (installedHandlerKey == null)
            {
                return;
            }

            // Each kind of request is cleared by the same handler key and token it was registered
            // with.
            if (hasInstalledProjectileToken)
            {
                AbilityDynamicScaleContext.ClearInstalledScaleRequest(installedHandlerKey,
                    installedProjectileToken);
            }

            if (hasInstalledAuraToken)
            {
                AbilityDynamicScaleContext.ClearInstalledScaleRequest(installedHandlerKey,
                    installedAuraToken);
            }

            if (hasInstalledDamageHitBoxToken)
            {
                AbilityDynamicScaleContext.ClearInstalledScaleRequest(installedHandlerKey,
                    installedDamageHitBoxToken);
            }

            installedHandlerKey = null;
            hasInstalledProjectileToken = false;
            hasInstalledAuraToken = false;
            hasInstalledDamageHitBoxToken = false;
        }

        public override void ExecuteEffect(Core target)
        {
            AbilityHandler.AbilityExecutionToken executionToken = AbilityHandler.CurrentExecutionToken;
            if (data.ApplicationMode == DynamicScaleApplicationMode.WhileInstalled)
            {
                // Prefers the current execution's handler key and falls back to the key captured
                // in OnAdd. IsCurrent is not checked in this mode.
                ApplyInstalledScale(executionToken?.HandlerKey ?? installedHandlerKey, target);
                return;
            }

            // Execution-scoped scaling needs a live, current execution token. Without one, the
            // call does nothing.
            if (executionToken is not { IsCurrent: true })
            {
                return;
            }

            ApplyExecutionScale(executionToken, target);
        }

        private void ApplyExecutionScale(AbilityHandler.AbilityExecutionToken executionToken,
            Core target)
        {
            if ((data.Targets & DynamicScaleEffectTargets.Projectile) != 0)
            {
                var projectileToken = new DynamicScaleToken(spawnSource ?? core, data, executionToken.HandlerKey,
                    ToDynamicScaleChannels(data.ProjectileTargets));
                var request = new DynamicScaleRequest(projectileToken,
                    data.Profile, ToDynamicScaleChannels(data.ProjectileTargets),
                    data.ScaleOffset,
                    target);
                // ProjectileSource takes priority. ContextDefault falls through to spawned
                // projectiles instead of the source.
                if (ShouldApplyToProjectileSource())
                {
                    TryApplyProjectileSource(request);
                }
                else if (ShouldApplyToSpawnedProjectiles())
                {
                    AbilityDynamicScaleContext.AddProjectileScaleRequest(
                        executionToken,
                        request);
                }
            }

            if ((data.Targets & DynamicScaleEffectTargets.Aura) != 0 &&
                ShouldApplyToAura())
            {
                // The scale source is spawnSource when set, otherwise the holder.
                var auraToken = new DynamicScaleToken(spawnSource ?? core, data, executionToken.HandlerKey,
                    DynamicScaleChannel.AuraRadius);
                DynamicScaleRequest request = new(auraToken,
                    data.Profile, DynamicScaleChannel.AuraRadius,
                    data.ScaleOffset,
                    target);
                AbilityDynamicScaleContext.ApplyAuraScaleRequest(executionToken, request);
            }

            if ((data.Targets & DynamicScaleEffectTargets.DamageHitBox) != 0 &&
                ShouldApplyToDamageHitBox())
            {
                // Hit-box scale is a single number: the profile's value at input 1, or 1 when
                // there is no profile.
                float inputScale = data.Profile?.Evaluate(1f) ?? 1f;
                var damageHitBoxToken = new DynamicScaleToken(
                    spawnSource ?? core,
                    data,
                    executionToken.HandlerKey,
                    DynamicScaleChannel.DamageHitBoxScale);
                AbilityDynamicScaleContext.SetDamageHitBoxScale(
                    executionToken,
                    damageHitBoxToken,
                    data.DamageHitBoxTargets,
                    inputScale,
                    data.ScaleOffset);
            }
        }

        /// <summary>
        /// Same routing as the execution path, but the registrations last for as long as the
        /// handler key does. The token of each installed request is remembered for OnRemove.
        /// </summary>
        private void ApplyInstalledScale(object handlerKey, Core target)
        {
            if (handlerKey == null)
            {
                return;
            }

            if ((data.Targets & DynamicScaleEffectTargets.Projectile) != 0)
            {
                var projectileToken = new DynamicScaleToken(spawnSource ?? core, data, handlerKey,
                    ToDynamicScaleChannels(data.ProjectileTargets));
                var request = new DynamicScaleRequest(projectileToken,
                    data.Profile, ToDynamicScaleChannels(data.ProjectileTargets),
                    data.ScaleOffset,
                    target);
                if (ShouldApplyToProjectileSource())
                {
                    // Scaling a source projectile directly stores no token, so OnRemove has
                    // nothing to clear for it.
                    TryApplyProjectileSource(request);
                }
                else if (ShouldApplyToSpawnedProjectiles())
                {
                    AbilityDynamicScaleContext.AddInstalledProjectileScaleRequest(handlerKey, request);
                    installedProjectileToken = projectileToken;
                    hasInstalledProjectileToken = true;
                }
            }

            if ((data.Targets & DynamicScaleEffectTargets.Aura) != 0 &&
                ShouldApplyToAura())
            {
                var auraToken = new DynamicScaleToken(spawnSource ?? core, data, handlerKey,
                    DynamicScaleChannel.AuraRadius);
                DynamicScaleRequest request = new(auraToken,
                    data.Profile, DynamicScaleChannel.AuraRadius,
                    data.ScaleOffset,
                    target);
                AbilityDynamicScaleContext.AddInstalledAuraScaleRequest(handlerKey, request);
                installedAuraToken = auraToken;
                hasInstalledAuraToken = true;
            }

            if ((data.Targets & DynamicScaleEffectTargets.DamageHitBox) != 0 &&
                ShouldApplyToDamageHitBox())
            {
                float inputScale = data.Profile?.Evaluate(1f) ?? 1f;
                var damageHitBoxToken = new DynamicScaleToken(
                    spawnSource ?? core,
                    data,
                    handlerKey,
                    DynamicScaleChannel.DamageHitBoxScale);
                AbilityDynamicScaleContext.SetInstalledDamageHitBoxScale(
                    handlerKey,
                    damageHitBoxToken,
                    data.DamageHitBoxTargets,
                    inputScale,
                    data.ScaleOffset);
                installedDamageHitBoxToken = damageHitBoxToken;
                hasInstalledDamageHitBoxToken = true;
            }
        }

        private bool ShouldApplyToProjectileSource()
        {
            return data.Selection == DynamicScaleSelection.ProjectileSource;
        }

        private bool ShouldApplyToSpawnedProjectiles()
        {
            // ContextDefault matches spawned projectiles, auras and hit boxes, but not the source
            // projectile.
            return data.Selection == DynamicScaleSelection.ContextDefault ||
                   data.Selection == DynamicScaleSelection.SpawnedProjectiles;
        }

        private bool ShouldApplyToAura()
        {
            return data.Selection == DynamicScaleSelection.ContextDefault ||
                   data.Selection == DynamicScaleSelection.AuraOwnedByAbility;
        }

        private bool ShouldApplyToDamageHitBox()
        {
            return data.Selection == DynamicScaleSelection.ContextDefault ||
                   data.Selection == DynamicScaleSelection.DamageAbilityInSameExecution;
        }

        private void TryApplyProjectileSource(DynamicScaleRequest request)
        {
            // The current context's source projectile wins. spawnSource is used only if it is not
            // one. If neither is a projectile, nothing is applied.
            if (AbilityHandler.CurrentContext.Source is Projectile projectile)
            {
                projectile.ApplyDynamicScale(request);
                return;
            }

            if (spawnSource is Projectile spawnProjectile)
            {
                spawnProjectile.ApplyDynamicScale(request);
            }
        }

        /// <summary>
        /// Maps each projectile flag to the channel with the same name. Example:
        /// TriggerRadius|Speed becomes the TriggerRadius|Speed channels. Bits not listed are
        /// dropped, and an empty input gives None.
        /// </summary>
        private static DynamicScaleChannel ToDynamicScaleChannels(ProjectileDynamicScaleTargets targets)
        {
            var channels = DynamicScaleChannel.None;
            if ((targets & ProjectileDynamicScaleTargets.TriggerRadius) != 0)
            {
                channels |= DynamicScaleChannel.TriggerRadius;
            }

            if ((targets & ProjectileDynamicScaleTargets.TriggerScale) != 0)
            {
                channels |= DynamicScaleChannel.TriggerScale;
            }

            if ((targets & ProjectileDynamicScaleTargets.Speed) != 0)
            {
                channels |= DynamicScaleChannel.Speed;
            }

            return channels;
        }
    }
}
