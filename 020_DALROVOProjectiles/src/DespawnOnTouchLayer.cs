/*
 * Disables a projectile after a hit touches its spawner's root object, when that option is set, or
 * a collider on the platform layer or the configured extra layers. Only the layer case plays the
 * optional despawn sound. The component listens to the after-hit event only between enable and
 * disable.
 */
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    
    public class DespawnOnTouchLayer : ProjectileComponent<DespawnOnTouchLayerData>
    {
        protected override void HandleEnable()
        {
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Register(projectile, HandleDetected);
        }

        protected override void HandleDisable()
        {
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Unregister(projectile, HandleDetected);
        }

        private void HandleDetected(ProjectileHitContext hitContext)
        {
            // Hits are ignored while the projectile cannot deal damage or has no data.
            if (!canDamage || data == null)
            {
                return;
            }
            
            for (int i = 0; i < hitContext.Count; ++i)
            {
                var hit = hitContext.Hits[i];
                // The spawner check runs before the layer check, so hitting the owner never plays
                // the despawn sound.
                if (data.HitSpawnerSelf && hit.transform.gameObject == core.Root)
                {
                    projectile.Disable(ProjectileDisableReason.EnvironmentContact);
                    return;
                }

                // Platform layers are always included, so platforms despawn the projectile even
                // when the extra Layer mask is empty.
                if (LayerMaskUtilities.IsLayerInLayerMask(hit,
                        CollisionSenses.PlatformLayer | data.Layer))
                {
                    if (data.DespawnAudioClip)
                    {
                        AudioManager.Instance.PlayRandomSFXAudio(data.DespawnAudioClip, 1f);
                    }

                    projectile.Disable(ProjectileDisableReason.EnvironmentContact);
                    // Returning after the first match means a single hit event causes at most one
                    // disable.
                    return;
                }
            }
        }

    }
}
