/*
 * Fades a set of UI transforms in or out one after another using DOTween on a CanvasGroup per
 * object. Both public entry points gather Transforms into a pooled list, then pass it to one
 * shared routine. That routine kills earlier tweens with the same id and schedules one delayed
 * fade per object. The id defaults to the parent, so KillStaggerFade(parent) can stop a running
 * stagger. The list goes back to the pool as soon as the tweens are scheduled, because each tween
 * captures only its own object.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace DALROVO
{
    public class UIUtility
    {
        /// <summary>
        /// Staggers immediate children visibility with a fade ripple effect.
        /// </summary>
        /// <param name="parent">The root parent containing the children.</param>
        /// <param name="show">Target visibility state.</param>
        /// <param name="stepDelay">Delay between each child animation start.</param>
        /// <param name="fadeDuration">Duration of each fade tween.</param>
        /// <param name="ignoreTimeScale">Whether to use independent update (unscaled time).</param>
        public static void PlayChildrenStaggerFade(Transform parent, bool show, float stepDelay = 0.1f, float fadeDuration = 0.3f, bool ignoreTimeScale = true, int batchSize = 1, bool toggleActive = true)
        {
            if (!parent) return;

            int count = parent.childCount;
            if (count == 0) return;

            // The pooled list is read only while the tweens are being scheduled, so releasing it
            // right after the call is fine.
            List<Transform> children = ListPool<Transform>.Get();
            for (int i = 0; i < count; i++)
            {
                Transform child = parent.GetChild(i);
                if (child)
                {
                    children.Add(child);
                }
            }

            PlayStaggerFadeInternal(children, parent, show, stepDelay, fadeDuration, ignoreTimeScale, batchSize, toggleActive);
            ListPool<Transform>.Release(children);
        }

        /// <summary>
        /// Staggers a list of items visibility with a fade ripple effect.
        /// Accepts GameObjects, RectTransforms, or any Component/UIDocument (UI Toolkit) with a dynamic transform property.
        /// </summary>
        /// <typeparam name="T">Type of items in the list.</typeparam>
        /// <param name="items">The list of items to animate (GameObjects, Transforms, or UIDocuments).</param>
        /// <param name="show">Target visibility state.</param>
        /// <param name="stepDelay">Delay between each child animation start.</param>
        /// <param name="fadeDuration">Duration of each fade tween.</param>
        /// <param name="ignoreTimeScale">Whether to use independent update (unscaled time).</param>
        /// <param name="tweenId">Optional ID for the tween (used for killing)</param>
        public static void PlayChildrenStaggerFade<T>(IEnumerable<T> items, bool show, float stepDelay = 0.1f, float fadeDuration = 0.3f, bool ignoreTimeScale = true, object tweenId = null, int batchSize = 1, bool toggleActive = true)
        {
            if (items == null) return;

            List<Transform> children = ListPool<Transform>.Get();
            foreach (var item in items)
            {
                if (item == null) continue;

                if (item is Transform t)
                {
                    children.Add(t);
                    continue;
                }

                if (item is GameObject go)
                {
                    children.Add(go.transform);
                    continue;
                }

                if (item is Component c)
                {
                    children.Add(c.transform);
                    continue;
                }

                // Any other type is accepted if it has a public instance property named transform
                // that holds a Transform. Everything else is silently skipped.
                var type = item.GetType();
                var prop = type.GetProperty("transform");
                if (prop != null)
                {
                    var transform = prop.GetValue(item) as Transform;
                    if (transform != null)
                    {
                        children.Add(transform);
                    }
                }
            }

            // The list is released before the early return so the pool gets it back.
            if (children.Count == 0)
            {
                ListPool<Transform>.Release(children);
                return;
            }

            // Id order: the explicit tweenId, then the first item's parent, then the first item
            // itself for root objects. Passing no id therefore makes this call killable by
            // KillStaggerFade on that parent.
            object id = tweenId ?? (children[0] ? (object)children[0].parent ?? (object)children[0] : (object)children[0]);
            PlayStaggerFadeInternal(children, id, show, stepDelay, fadeDuration, ignoreTimeScale, batchSize, toggleActive);
            ListPool<Transform>.Release(children);
        }

        private static void PlayStaggerFadeInternal(IList<Transform> children, object tweenId, bool show, float stepDelay, float fadeDuration, bool ignoreTimeScale, int batchSize = 1, bool toggleActive = true)
        {
            if (children == null || children.Count == 0) return;

            // Non-positive batch sizes become 1, which avoids dividing by zero in the delay.
            if (batchSize <= 0) batchSize = 1;

            // Killing the previous tweens with this id makes reversing a stagger mid-way replace
            // it rather than fight it.
            DOTween.Kill(tweenId);

            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                if (!child) continue;

                var go = child.gameObject;
                var cg = go.GetOrAddComponent<CanvasGroup>();
                // This also kills tweens on this CanvasGroup that use a different id.
                cg.DOKill();

                // Integer division groups the children: batchSize 3 and stepDelay 0.1 start
                // indices 0–2 at 0, 3–5 at 0.1 and 6 at 0.2.
                float delay = (i / batchSize) * stepDelay;

                if (show)
                {
                    // With toggleActive set, the object is hidden and only activated when its
                    // delayed tween starts. Without it, the object is active at once but
                    // transparent until its fade runs.
                    if (toggleActive)
                    {
                        go.SetActive(false); // Reset for animation
                    }
                    else
                    {
                        if (!go.activeSelf)
                        {
                            go.SetActive(true);
                        }
                    }
                    // The fade always starts from fully transparent, even if the object was
                    // already visible.
                    cg.alpha = 0;

                    var tween = cg.DOFade(1f, fadeDuration);
                    if (toggleActive)
                    {
                        tween.OnStart(() =>
                        {
                            if (go) go.SetActive(true);
                        });
                    }

                    tween.SetDelay(delay)
                         .SetId(tweenId)
                         .SetLink(go, LinkBehaviour.KillOnDestroy);

                    // Unscaled updates keep the stagger running while Time.timeScale is 0.
                    if (ignoreTimeScale) tween.SetUpdate(true);
                }
                else
                {
                    // Hiding always ends by deactivating the object, whatever toggleActive says.
                    // The guard covers objects destroyed before completion.
                    var tween = cg.DOFade(0f, fadeDuration)
                        .OnComplete(() =>
                        {
                            if (!cg || !go) return;

                            cg.alpha = 0;
                            go.SetActive(false);
                        });

                    tween.SetDelay(delay)
                         .SetId(tweenId)
                         .SetLink(go, LinkBehaviour.KillOnDestroy);

                    if (ignoreTimeScale) tween.SetUpdate(true);
                }
            }
        }

        public static void KillStaggerFade(Transform parent)
        {
            // Stops only tweens whose id is this parent, which come from the first overload or
            // from the second one with no explicit id.
            DOTween.Kill(parent);
        }
    }

    /// <summary>
    /// A per-type stack of reusable lists. Lists are cleared both on release and on reuse, so a
    /// caller never sees leftover items.
    /// </summary>
    internal static class ListPool<T>
    {
        private static readonly Stack<List<T>> pool = new Stack<List<T>>();

        public static List<T> Get()
        {
            if (pool.Count <= 0)
            {
                return new List<T>();
            }

            List<T> list = pool.Pop();
            list.Clear();
            return list;
        }

        public static void Release(List<T> list)
        {
            if (list == null)
            {
                return;
            }

            list.Clear();
            pool.Push(list);
        }
    }
}
