/*
 * Animates a projectile's visual scale on enable. It tweens 0→1 over data.Duration on the
 * projectile clock and sets a transient visual scale lerped unclamped from one toward data.Scale.
 * Disable kills the tween and clears that transient scale.
 */
using DG.Tweening;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class GraphicScaleShaker : ProjectileComponent<GraphicScaleShakerData>
    {
        Tween scaleTween;
        protected override void HandleEnable()
        {
            if (sr == null) return;
            scaleTween?.Kill();
            // SetAutoKill(false) keeps the tween alive after completion, so the Kill calls still
            // act on it.
            scaleTween = GameplayClockBinding.Float(0f, 1f, data.Duration, t =>
            {
                    projectile.SetTransientVisualScale(Vector3.LerpUnclamped(Vector3.one, data.Scale, t));
            }, ProjectileClock).SetAutoKill(false);
        }

        protected override void HandleDisable()
        {
            scaleTween?.Kill();
            scaleTween = null;
            // The projectile pool/associated object owns the authoritative scale.
            projectile?.ClearTransientVisualScale();
        }
    }
}
