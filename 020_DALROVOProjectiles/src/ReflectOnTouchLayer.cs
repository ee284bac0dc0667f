/*
 * Bounces a projectile off colliders on chosen layers by mirroring its rigidbody velocity about
 * the hit normal. The bounce budget comes from a modifiable stat that is registered on enable and
 * read once into a counter. Each bounce spends one and starts a short cooldown that FixedUpdate
 * counts down. Once the budget is gone, a later hit can disable the projectile.
 */
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Stat = DALROVO.CoreSystem.StatsSystem.Stat;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ReflectOnTouchLayer : ProjectileComponent<ReflectOnTouchLayerData>
    {
        private readonly Stat modReflectTimes = new Stat();
        private int reflectTimes;
        private float reflectCooldown;

        protected override void HandleBeforeEnable()
        {
            ProjectileStatModifierManager.RegisterStat(projectileDataSo, ProjectileStatType.ReflectTimes, modReflectTimes, data.ReflectTimes);
            // The stat is read only here, once per enable, so stat changes after this point do not
            // refill the counter.
            reflectTimes = modReflectTimes.MaxValueInt;
            reflectCooldown = 0.0f;
            SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Register(projectile, HandleDetected);
        }

        protected override void HandleDisable()
        {
            ProjectileStatModifierManager.UnregisterStat(projectileDataSo, ProjectileStatType.ReflectTimes, modReflectTimes);
            SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Unregister(projectile, HandleDetected);
        }

        private void FixedUpdate()
        {
            if (reflectCooldown > 0.0f) reflectCooldown -= ProjectileFixedDeltaTime;
        }

        private void HandleDetected(ProjectileHitContext hitContext)
        {
            // Hit events that arrive within 0.1 s of a bounce are ignored, so they cannot reflect
            // the projectile again.
            if (reflectCooldown > 0) return;
            if (reflectTimes <= 0)
            {
                // At zero this branch runs on any hit event, whatever the layer of the hit.
                if (data.DisableOnReflectTimesZero)
                    projectile.Disable();
                return;
            }
            for (int i = 0; i < hitContext.Count; i++)
            {
                var hit = hitContext.Hits[i];
                // Only the first hit on a matching layer is used, because the loop breaks after
                // it.
                if (!LayerMaskUtilities.IsLayerInLayerMask(hit, data.Layer)) continue;
                var newVelocity = Vector2.Reflect(projectile.RB.velocity, hit.normal);
                projectile.RB.velocity = newVelocity;
                reflectTimes--;
                reflectCooldown = 0.1f;
                break;
            }
        }
    }
}
