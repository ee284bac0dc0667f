/*
 * Pins a projectile where it strikes a platform or a configured layer. On each after-hit event the
 * hits are checked in order, and a matching one moves the projectile to the contact point, freezes
 * its rigidbody, tilts it by a random angle, plays an optional sound and raises
 * ProjectileStuckEvent. The event subscription lasts from enable to disable.
 */
using System;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DALROVO.Projectiles
{
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class StickInEnvironment : ProjectileComponent<StickInEnvironmentData>
    {
        private Vector3 startRotation;
        private Vector3 hitPos;

        protected override void HandleEnable()
        {
            // The rotation at enable is kept so that the stuck pose reuses its Y angle.
            startRotation = transform.rotation.eulerAngles;
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Register(
                projectile, HandleDetected);
        }

        protected override void HandleDisable()
        {
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Unregister(
                projectile, HandleDetected);
        }

        private void HandleDetected(ProjectileHitContext hitContext)
        {
            for (int i = 0; i < hitContext.Count; i++)
            {
                var detect = hitContext.Hits[i];
                // This is checked for each hit, so once isStuck is set the remaining hits are
                // skipped.
                if (isStuck) return;
                if (detect.IsLayerInLayerMask(CollisionSenses.PlatformLayer | data.LayerMask))
                {
                    // Copying the hit renderer's sorting layer with order -1 draws the projectile
                    // behind that layer's renderers of order 0 or higher.
                    if (detect.collider.TryGetComponent(out Renderer rend))
                    {
                        sr.sortingLayerID = rend.sortingLayerID;
                        sr.sortingOrder = -1;
                    }

                    Vector3 pos = transform.position;
                    // x and y are always zero, so the projectile lands exactly on the contact
                    // point in X and Y.
                    float x = pos.x - pos.x;
                    float y = pos.y - pos.y;
                    Vector3 targetPos = Vector3.right;
                    targetPos.Set(detect.point.x - x, detect.point.y - y, hitPos.z);
                    pos = targetPos;
                    // Zero velocity and a static body keep the projectile fixed at its new
                    // position.
                    projectile.RB.velocity = Vector2.zero;
                    projectile.RB.bodyType = RigidbodyType2D.Static;
                    transform.position = pos;
                    float eulerZ = transform.rotation.eulerAngles.z;
                    float rand = data.randomRot;
                    // A spread of 0 falls back to 5 degrees; e.g. Z 30 with spread 10 picks a tilt
                    // between 20 and 40.
                    rand = rand == 0 ? 5 : rand;
                    Quaternion quaternion = Quaternion.Euler(0, startRotation.y, Random.Range(eulerZ - rand,
                        eulerZ + rand));
                    transform.rotation = quaternion;

                    if (data.HitSound)
                    {
                        global::PersistentSingleton<global::AudioManager>.Instance.PlayRandomSFXAudio(data.HitSound, 1);
                    }

                    SubjectEvent<ProjectileStuckEvent, Projectile>.Trigger(projectile);
                }
            }
        }
    }
}
