/*
 * Base class for behaviours added to a projectile object. It reads the sibling Projectile's state
 * and gives subclasses time values scaled by that projectile's effective time scale, plus enable
 * and disable hooks that run in a fixed order. The generic variant adds typed access to the
 * matching settings in the projectile data.
 */
using System.Collections;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;
using DALROVO.Utilities.Notifiers;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// 在指定彈道生成時會添加的 Component
    /// </summary>
    public class ProjectileComponent : MonoBehaviour
    {
        protected Projectile projectile;
        protected ProjectileDataSO projectileDataSo => projectile.ProjectileData;
        protected Core core => projectile.Core;
        protected Rigidbody2D rb => projectile.RB;
        protected bool canDamage => projectile.CanDamage;
        protected bool isStuck => projectile.IsStuck;
        protected SpriteRenderer sr => projectile.SR;
        protected MaterialPropertyBlock propertyBlock => projectile.PropertyBlock;

        /// <summary>
        /// Falls back to 1 when no Projectile is found, so the derived delta times become plain
        /// Unity time.
        /// </summary>
        protected float ProjectileTimeScale =>
            projectile ? projectile.EffectiveTimeScale : 1f;

        protected float ProjectileDeltaTime => Time.deltaTime * ProjectileTimeScale;

        protected float ProjectileFixedDeltaTime => Time.fixedDeltaTime * ProjectileTimeScale;

        /// <summary>
        /// Without a projectile this is Unity's Time.time, not zero.
        /// </summary>
        protected float ProjectileDomainTime => projectile ? projectile.DomainTime : Time.time;

        protected IGameplayClock ProjectileClock => GameplayClock.For(projectile);

        /// <summary>
        /// Subclasses that override Awake must call the base version, or every projectile-backed
        /// property will be unset.
        /// </summary>
        protected virtual void Awake()
        {
            projectile = GetComponent<Projectile>();
        }

        private void OnEnable()
        {
            // Each enable runs the three hooks in this order: before, main, after.
            HandleBeforeEnable();
            HandleEnable();
            HandleAfterEnable();
        }

        protected virtual void HandleBeforeEnable()
        {
        }

        protected virtual void HandleEnable()
        {
        }

        protected virtual void HandleAfterEnable()
        {
        }

        private void OnDisable()
        {
            // The hook is skipped outside play mode.
            if (Application.isPlaying)
            {
                HandleDisable();
            }
        }

        protected virtual void HandleDisable()
        {
        }

        protected void SetVelocity(Vector2 velocity)
        {
            // Static bodies are left untouched.
            if (rb.bodyType != RigidbodyType2D.Static)
                rb.velocity = velocity;
        }

        protected float ProjectilePhysicsStepDistance(Rigidbody2D body)
        {
            if (!body) return 0f;
            // Uses unscaled fixedDeltaTime. Example: a speed of 10 with a 0.02 step gives 0.2.
            return body.velocity.magnitude * Time.fixedDeltaTime;
        }

        protected void SyncTimerToProjectileTimeScale(TimerNotifier timer)
        {
            SyncTimerToProjectileTimeScale(timer, ProjectileTimeScale);
        }

        protected void SyncTimerToProjectileTimeScale(TimerNotifier timer, float speed)
        {
            if (timer == null) return;

            timer.SetTimeScale(speed);
            // A speed of zero or less pauses the timer after setting its scale; a positive speed
            // resumes it.
            if (speed <= 0f)
            {
                timer.Pause();
                return;
            }

            timer.Resume();
        }

        protected IEnumerator WaitForProjectileSeconds(float duration)
        {
            float elapsed = 0f;
            // Counts scaled time, so at scale 0.5 a duration of 1 takes about two real seconds,
            // and at scale 0 it never finishes.
            while (elapsed < duration)
            {
                elapsed += ProjectileDeltaTime;
                yield return null;
            }
        }
    }

    public class ProjectileComponent<T> : ProjectileComponent where T : ProjectileComponentData
    {
        /// <summary>
        /// Fetched from the projectile data on every access, so it follows the data of the current
        /// spawn.
        /// </summary>
        protected T data => projectile.ProjectileData.GetComponentData<T>();
    }
}
