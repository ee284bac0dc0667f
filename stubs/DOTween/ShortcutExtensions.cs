// Stand-in for DOTween (DG.Tweening): the shortcut tweens on transforms (move, scale, rotate, punch) and
// DOKill on any component, plus the punch and shake offsets that the other shortcuts share.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static partial class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration) =>
            DOTween.To(() => target.position, x => target.position = x, endValue, duration).SetTarget(target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            DOTween.To(() => target.localPosition, x => target.localPosition = x, endValue, duration).SetTarget(target);

        public static TweenerCore<float, float, FloatOptions> DOLocalMoveX(this Transform target, float endValue, float duration) =>
            DOTween.To(() => target.localPosition.x, x => { var p = target.localPosition; p.x = x; target.localPosition = p; }, endValue, duration).SetTarget(target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration) =>
            DOTween.To(() => target.localScale, x => target.localScale = x, endValue, duration).SetTarget(target);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static TweenerCore<float, float, FloatOptions> DOScaleX(this Transform target, float endValue, float duration) =>
            DOTween.To(() => target.localScale.x, x => { var s = target.localScale; s.x = x; target.localScale = s; }, endValue, duration).SetTarget(target);

        public static TweenerCore<float, float, FloatOptions> DOScaleY(this Transform target, float endValue, float duration) =>
            DOTween.To(() => target.localScale.y, y => { var s = target.localScale; s.y = y; target.localScale = s; }, endValue, duration).SetTarget(target);

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Rotate(() => target.rotation, x => target.rotation = x, endValue, duration, mode).SetTarget(target);

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Rotate(() => target.localRotation, x => target.localRotation = x, endValue, duration, mode).SetTarget(target);

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f) =>
            Offset(() => target.localScale, x => target.localScale = x, (start, p) => start + Punch(punch, p, duration, vibrato, elasticity), duration).SetTarget(target);

        /// <summary>Euler angles tweened and written as a rotation; Fast takes the shortest way, the *AxisAdd modes add to the start.</summary>
        internal static TweenerCore<Quaternion, Vector3, QuaternionOptions> Rotate(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Vector3 endValue, float duration, RotateMode mode)
        {
            var tween = DOTween.Register(new TweenerCore<Quaternion, Vector3, QuaternionOptions>(getter, setter, endValue, duration, new RotationPlugin(mode)));
            tween.plugOptions.rotateMode = mode;
            if (mode == RotateMode.LocalAxisAdd || mode == RotateMode.WorldAxisAdd) tween.isRelative = true;
            return tween;
        }

        private sealed class RotationPlugin : TweenPlugin<Quaternion, Vector3>
        {
            private readonly RotateMode mode;
            public RotationPlugin(RotateMode mode) { this.mode = mode; }
            public override Vector3 From(Quaternion value) => value.eulerAngles;

            /// <summary>The *AxisAdd modes turn the start rotation by the angles added so far, about its own or the world axes.</summary>
            public override Quaternion To(Vector3 start, Vector3 current) => mode switch
            {
                RotateMode.LocalAxisAdd => Quaternion.Euler(start) * Quaternion.Euler(current - start),
                RotateMode.WorldAxisAdd => Quaternion.Euler(current - start) * Quaternion.Euler(start),
                _ => Quaternion.Euler(current)
            };

            public override Vector3 Lerp(Vector3 start, Vector3 end, float t) => Vector3.LerpUnclamped(start, end, t);
            public override Vector3 Add(Vector3 a, Vector3 b) => a + b;

            public override Vector3 Subtract(Vector3 a, Vector3 b)
            {
                var d = a - b;
                return mode == RotateMode.Fast ? new Vector3(Wrap(d.x), Wrap(d.y), Wrap(d.z)) : d;
            }

            private static float Wrap(float angle)
            {
                angle %= 360f;
                return angle > 180f ? angle - 360f : angle < -180f ? angle + 360f : angle;
            }
        }

        /// <summary>
        /// A tween of 0 to 1 over the duration (linear) that writes at(start, progress) to the target, the start
        /// being read when the tween first runs. Punches and shakes end where they began.
        /// </summary>
        internal static Tweener Offset<T>(Func<T> getter, Action<T> setter, Func<T, float, T> at, float duration)
        {
            bool read = false;
            T start = default;
            return DOTween.To(() => 0f, p =>
            {
                if (!read) { read = true; start = getter(); }
                setter(at(start, p));
            }, 1f, duration).SetEase(Ease.Linear);
        }

        /// <summary>A punch: a swing out to the punch and back that dies down; elasticity scales the back-swings.</summary>
        internal static Vector3 Punch(Vector3 punch, float progress, float duration, int vibrato, float elasticity)
        {
            int swings = Math.Max(2, (int)(vibrato * duration));
            float wave = (float)Math.Sin(progress * swings * Math.PI);
            if (wave < 0f) wave *= Mathf.Clamp01(elasticity);
            return punch * (wave * (1f - progress));
        }

        /// <summary>
        /// A shake: straight moves between random points of the given strength (each turned at most randomness degrees
        /// from the last), shrinking to nothing when fadeOut, and back to no offset at the end.
        /// </summary>
        internal static Func<float, Vector2> Shake(Vector2 strength, float duration, int vibrato, float randomness, bool fadeOut)
        {
            int count = Math.Max(2, (int)(vibrato * duration));
            var points = new Vector2[count + 1];
            float angle = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < count; i++)
            {
                float fade = fadeOut ? 1f - (float)i / count : 1f;
                angle += 180f + UnityEngine.Random.Range(-randomness, randomness);
                float rad = angle * Mathf.Deg2Rad;
                points[i] = new Vector2((float)Math.Cos(rad) * strength.x * fade, (float)Math.Sin(rad) * strength.y * fade);
            }
            points[count] = Vector2.zero;
            return progress =>
            {
                float at = Mathf.Clamp01(progress) * (count + 1);
                int i = Math.Min((int)at, count);
                var from = i == 0 ? Vector2.zero : points[i - 1];
                return Vector2.LerpUnclamped(from, points[i], at - i);
            };
        }
    }
}
