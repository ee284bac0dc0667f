// Stand-in for DOTween's UI module (DG.Tweening.DOTweenModuleUI): the shortcut tweens on rect transforms —
// anchored position (both axes or one), punch and shake of the anchored position.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static partial class DOTweenModuleUI
    {
        /// <summary>
        /// snapping is ignored here. In DOTween it rounds the tweened values to whole numbers.
        /// </summary>
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            DOTween.To(() => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration).SetTarget(target);

        public static TweenerCore<float, float, FloatOptions> DOAnchorPosX(this RectTransform target, float endValue, float duration) =>
            DOTween.To(() => target.anchoredPosition.x, x => { var p = target.anchoredPosition; p.x = x; target.anchoredPosition = p; }, endValue, duration).SetTarget(target);

        public static TweenerCore<float, float, FloatOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration) =>
            DOTween.To(() => target.anchoredPosition.y, y => { var p = target.anchoredPosition; p.y = y; target.anchoredPosition = p; }, endValue, duration).SetTarget(target);

        public static Tweener DOPunchAnchorPos(this RectTransform target, Vector2 punch, float duration, int vibrato = 10, float elasticity = 1f) =>
            ShortcutExtensions.Offset(() => target.anchoredPosition, x => target.anchoredPosition = x,
                (start, p) => start + (Vector2)ShortcutExtensions.Punch(punch, p, duration, vibrato, elasticity), duration).SetTarget(target);

        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true) =>
            target.DOShakeAnchorPos(duration, new Vector2(strength, strength), vibrato, randomness, snapping, fadeOut);

        /// <summary>
        /// snapping is dropped here and never reaches the shake. In DOTween it rounds the shaken
        /// position to whole numbers.
        /// </summary>
        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, Vector2 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            var shake = ShortcutExtensions.Shake(strength, duration, vibrato, randomness, fadeOut);
            return ShortcutExtensions.Offset(() => target.anchoredPosition, x => target.anchoredPosition = x, (start, p) => start + shake(p), duration).SetTarget(target);
        }
    }
}
