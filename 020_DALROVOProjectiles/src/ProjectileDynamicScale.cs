/*
 * Scales a projectile over its flight. Enabling records the spawn point, resets the clock and
 * applies progress zero; each frame then turns distance or elapsed time into progress, applies the
 * loop mode and curve, and pushes the scale to the projectile. Disabling clears the dynamic scale.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileDynamicScale : ProjectileComponent<ProjectileDynamicScaleData>
    {
        private Vector3 spawnPosition;
        private float elapsedTime;
        private float lifetimeDuration;

        protected override void HandleEnable()
        {
            spawnPosition = transform.position;
            elapsedTime = 0f;
            // Resolved once per enable, so later changes to despawn time do not affect a running
            // projectile.
            lifetimeDuration = ResolveLifetimeDuration();
            ApplyProgress(0f);
        }

        protected override void HandleDisable()
        {
            projectile?.ClearDynamicScale();
        }

        private void Update()
        {
            if (!projectile || projectile.isDisable)
                return;

            ApplyProgress(CalculateRawProgress());
        }

        private float CalculateRawProgress()
        {
            switch (data.DriverMode)
            {
                case ProjectileDynamicScaleDriverMode.Distance:
                    // Uses straight-line distance from the spawn point, not path length. Example:
                    // Distance 4 and 2 units away gives 0.5.
                    return SafeDivide(Vector3.Distance(spawnPosition, transform.position), data.Distance);
                case ProjectileDynamicScaleDriverMode.LifetimeNormalized:
                    elapsedTime += ProjectileDeltaTime;
                    return SafeDivide(elapsedTime, lifetimeDuration);
                case ProjectileDynamicScaleDriverMode.Time:
                default:
                    elapsedTime += ProjectileDeltaTime;
                    return SafeDivide(elapsedTime, data.Duration);
            }
        }

        private void ApplyProgress(float rawProgress)
        {
            // Only Time mode asks the loop helper to hold the end progress.
            bool holdsEndProgress = data.DriverMode == ProjectileDynamicScaleDriverMode.Time;
            float loopedProgress = ProjectileDynamicScaleUtility.ApplyLoop(rawProgress, data.LoopMode,
                holdsEndProgress);
            float dynamicScale = ProjectileDynamicScaleUtility.EvaluateScale(
                data.StartScale,
                data.EndScale,
                data.Curve,
                loopedProgress,
                data.MinSafeScale);
            projectile.SetDynamicScale(dynamicScale, data.ApplyTargets, data.ScaleOffset);
        }

        private float ResolveLifetimeDuration()
        {
            DespawnData despawnData = projectileDataSo ? projectileDataSo.GetComponentData<DespawnData>() : null;
            if (despawnData != null && despawnData.DespawnTime > 0f)
                return despawnData.DespawnTime;

            // Used by LifetimeNormalized when no positive despawn time exists; at least 0.01 so
            // the division stays finite.
            return Mathf.Max(0.01f, data.Duration);
        }

        private static float SafeDivide(float value, float divisor)
        {
            // A zero divisor yields full progress at once instead of dividing by zero.
            return divisor > 0f ? value / divisor : 1f;
        }
    }
}
