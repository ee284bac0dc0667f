// Stand-in for DOTween (DG.Tweening): the static entry (DOTween.To, Sequence, Kill, Complete, Play, Pause)
// and the manager that advances every running tween once a frame on the engine stand-in's player loop,
// after the scripts' Update, by game time or (SetUpdate(true)) unscaled time.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static float timeScale = 1f;
        public static Ease defaultEaseType = Ease.OutQuad;
        public static bool defaultAutoKill = true;

        private static readonly List<Tween> tweens = new List<Tween>();
        private static bool hooked;

        internal static T Register<T>(T tween) where T : Tween
        {
            lock (tweens)
            {
                if (!hooked)
                {
                    hooked = true;
                    EngineLoop.AfterUpdate += Update;
                }
                tween.autoKill = defaultAutoKill;
                tweens.Add(tween);
            }
            return tween;
        }

        private static void Update()
        {
            Tween[] running;
            lock (tweens)
            {
                tweens.RemoveAll(t => !t.active);
                running = tweens.ToArray();
            }
            foreach (var tween in running)
            {
                if (!tween.active || tween.parent != null) continue;
                if (tween.linkTarget is not null)
                {
                    // Only KillOnDisable acts on a link target that is still alive but inactive.
                    // DOTween's other link behaviours, which pause, restart, complete or rewind on
                    // disable or enable, do nothing here, so such a tween keeps running.
                    if (tween.linkTarget == null
                        || tween.linkBehaviour == LinkBehaviour.KillOnDisable && !tween.linkTarget.activeInHierarchy)
                    {
                        tween.Kill();
                        continue;
                    }
                }
                tween.Advance((tween.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime) * timeScale);
            }
        }

        private static List<Tween> Find(object targetOrId, object id = null)
        {
            var found = new List<Tween>();
            if (targetOrId == null) return found;
            lock (tweens)
            {
                foreach (var t in tweens)
                {
                    if (!t.active || t.parent != null) continue;
                    bool match = id == null
                        ? Equals(t.target, targetOrId) || Equals(t.id, targetOrId)
                        : Equals(t.target, targetOrId) && Equals(t.id, id);
                    if (match) found.Add(t);
                }
            }
            return found;
        }

        public static TweenerCore<int, int, NoOptions> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration) =>
            Register(new TweenerCore<int, int, NoOptions>(getter, setter, endValue, duration, ValuePlugins.Int));

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Register(new TweenerCore<float, float, FloatOptions>(getter, setter, endValue, duration, ValuePlugins.Float));

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) =>
            Register(new TweenerCore<Vector2, Vector2, VectorOptions>(getter, setter, endValue, duration, ValuePlugins.Vector2));

        public static TweenerCore<Vector3, Vector3, VectorOptions> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) =>
            Register(new TweenerCore<Vector3, Vector3, VectorOptions>(getter, setter, endValue, duration, ValuePlugins.Vector3));

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) =>
            Register(new TweenerCore<Color, Color, ColorOptions>(getter, setter, endValue, duration, ValuePlugins.Color));

        public static Sequence Sequence() => Register(new Sequence());

        public static int Kill(object targetOrId, bool complete = false)
        {
            var found = Find(targetOrId);
            foreach (var t in found) { if (complete) t.Complete(); t.Kill(); }
            return found.Count;
        }

        public static int Kill(object target, object id)
        {
            var found = Find(target, id);
            foreach (var t in found) t.Kill();
            return found.Count;
        }

        /// <summary>
        /// withCallbacks is ignored here. In DOTween it decides whether callbacks inside a sequence
        /// fire when the sequence jumps to its end.
        /// </summary>
        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            var found = Find(targetOrId);
            foreach (var t in found) t.Complete();
            return found.Count;
        }

        /// <summary>
        /// withCallbacks is ignored here as well.
        /// </summary>
        public static int CompleteAll(bool withCallbacks = false)
        {
            Tween[] all;
            lock (tweens) all = tweens.ToArray();
            int count = 0;
            foreach (var t in all)
                if (t.active && t.parent == null && !t.IsInfinite) { t.Complete(); count++; }
            return count;
        }

        public static int Play(object targetOrId)
        {
            var found = Find(targetOrId);
            foreach (var t in found) t.Play();
            return found.Count;
        }

        public static int Pause(object targetOrId)
        {
            var found = Find(targetOrId);
            foreach (var t in found) t.Pause();
            return found.Count;
        }

        public static int TotalActiveTweens()
        {
            lock (tweens)
            {
                int count = 0;
                foreach (var t in tweens) if (t.active) count++;
                return count;
            }
        }

        /// <summary>A pool-size hint in DOTween; this stand-in keeps no pool, so there is nothing to size.</summary>
        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity) { }
    }
}
