/*
 * Fires on three projectile events, each enabled on its own: damage hits, physical contact, and
 * disable. All three share one counter toward a single threshold. When the ability is owned by a
 * Projectile, hit and disable events are narrowed to that projectile and contact is subscribed on
 * it directly; otherwise there is no contact subscription, and hits and disables of any projectile
 * raised on the core count. Contact targets are deduplicated until OnRemove and can be limited to
 * the bound transforms of an AccessibleTargetModifier.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class ProjectileTrigger : TriggerComponent<ProjectileTriggerData>
    {
        /// <summary>
        /// Each target Core counts for contact at most once until OnRemove clears the set.
        /// </summary>
        private readonly HashSet<Core> contactedTargets = new HashSet<Core>();
        /// <summary>
        /// Shared by hit, contact and disable events.
        /// </summary>
        private int counter;
        /// <summary>
        /// Captured in OnAdd and kept so that OnRemove unregisters contact from the same
        /// projectile; null when the owner is not a Projectile.
        /// </summary>
        private Projectile ownerProjectile;

        public override void OnAdd()
        {
            counter = 0;
            contactedTargets.Clear();
            ownerProjectile = AbilityHandler.CurrentOwner as Projectile;
            SubjectEvent<ProjectileOnDamageTriggerEvent, Core, (Core, Projectile, DamageInfo)>.Register(core,
                HandleOnDamage);
            if (ownerProjectile)
                SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Register(
                    ownerProjectile, HandleOnContact);
            SubjectEvent<ProjectileDisableEvent, Core, Projectile>.Register(core, HandleDisable);
        }

        public override void OnRemove()
        {
            SubjectEvent<ProjectileOnDamageTriggerEvent, Core, (Core, Projectile, DamageInfo)>.Unregister(core,
                HandleOnDamage);
            if (ownerProjectile)
                SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Unregister(
                    ownerProjectile, HandleOnContact);
            SubjectEvent<ProjectileDisableEvent, Core, Projectile>.Unregister(core, HandleDisable);
            contactedTargets.Clear();
            ownerProjectile = null;
        }

        private void HandleOnDamage((Core, Projectile, DamageInfo) context)
        {
            // The damaged Core (Item1), not this core, is passed as the trigger context.
            if (!data.OnHit) return;
            if (ownerProjectile && context.Item2 != ownerProjectile) return;
            if (data.TriggerData.Contains(context.Item2.ProjectileData) ||
                data.TriggerData.Count == 0)
            {
                TriggerIfNeeded(context.Item1, context.Item2);
            }
        }

        private void HandleOnContact(ProjectileHitContext hitContext)
        {
            if (!data.OnContact || !ownerProjectile) return;
            // Contact only follows the owner projectile, so the filter checks that projectile's
            // data.
            if (data.TriggerData.Count > 0 && !data.TriggerData.Contains(ownerProjectile.ProjectileData)) return;

            var triggered = false;
            for (var index = 0; index < hitContext.Count; index++)
            {
                var targetCore = PhysicUtilities.GetCore(hitContext.Hits[index]);
                // Inaccessible targets are skipped before Add, so they are not recorded; Add
                // returns false for a target already contacted.
                if (!targetCore || !IsAccessibleBoundTarget(ownerProjectile, targetCore) ||
                    !contactedTargets.Add(targetCore))
                    continue;
                // With a threshold of 2 and three new targets in one hit: the first counts, the
                // second fires and resets, the third counts; triggered ends up true.
                triggered |= TriggerIfNeeded(targetCore, ownerProjectile);
            }

            // The projectile is disabled only if this hit caused at least one firing.
            if (triggered && data.DisableAfterContact && ownerProjectile)
                ownerProjectile.Disable();
        }

        /// <summary>
        /// Returns true when the modifier is missing or its list is empty. Otherwise a bound
        /// transform must be the target's Root (or the core's own transform when there is no Root)
        /// or a child of it.
        /// </summary>
        private static bool IsAccessibleBoundTarget(Projectile projectile, Core targetCore)
        {
            if (!projectile.TryGetModifier<AccessibleTargetModifier>(out var accessible) ||
                accessible.ModifierValue == null || accessible.ModifierValue.Count == 0)
                return true;

            var targetTransform = targetCore.Root != null ? targetCore.Root.transform : targetCore.transform;
            for (var index = 0; index < accessible.ModifierValue.Count; index++)
            {
                var target = accessible.ModifierValue[index];
                if (target == targetTransform || (target && target.IsChildOf(targetTransform)))
                    return true;
            }

            return false;
        }

        private void HandleDisable(Projectile projectile)
        {
            if (!data.OnDisable) return;
            if (ownerProjectile && projectile != ownerProjectile) return;
            // Only the five listed settlement reasons pass; any other LastDisableReason is
            // ignored.
            if (data.SettlementOnlyOnDisable)
            {
                var reason = projectile.LastDisableReason;
                if (reason != ProjectileDisableReason.EnvironmentContact && reason != ProjectileDisableReason.Timeout &&
                    reason != ProjectileDisableReason.DistanceLimit && reason != ProjectileDisableReason.ReachedEndpoint &&
                    reason != ProjectileDisableReason.TimeoutOrDistance)
                    return;
            }

            if (data.TriggerData.Contains(projectile.ProjectileData) ||
                data.TriggerData.Count == 0)
            {
                // Uses this component's own core as the context, unlike hits and contacts, which
                // pass the target.
                TriggerIfNeeded(core, projectile);
            }
        }

        /// <summary>
        /// Returns whether it fired; a threshold of 1 or less fires on every call.
        /// </summary>
        private bool TriggerIfNeeded(Core context, Projectile projectile)
        {
            counter++;
            if (counter >= data.TriggerThreshold)
            {
                Trigger(context, projectile);
                counter = 0;
                return true;
            }

            return false;
        }
    }
}
