// Stand-in for DOTween (DG.Tweening.Core, DG.Tweening.Plugins.Options): the tweener of one value, with
// its getter and setter, and the plugin that interpolates its type (floats, vectors, colours, rotations).
using System;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening.Plugins.Options
{
    public struct NoOptions { }
    public struct FloatOptions { public bool snapping; }
    public struct VectorOptions { public bool snapping; }
    public struct ColorOptions { public bool alphaOnly; }
    public struct QuaternionOptions { public RotateMode rotateMode; }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>How a tweener's value type (T1) is read into its tweened form (T2), interpolated and written back.</summary>
    internal abstract class TweenPlugin<T1, T2>
    {
        public abstract T2 From(T1 value);
        public abstract T1 To(T2 start, T2 current);
        public abstract T2 Lerp(T2 start, T2 end, float t);
        public abstract T2 Add(T2 a, T2 b);
        public abstract T2 Subtract(T2 a, T2 b);
    }

    /// <summary>A plugin over one type, interpolated by the given functions.</summary>
    internal sealed class SimplePlugin<T> : TweenPlugin<T, T>
    {
        private readonly Func<T, T, float, T> lerp;
        private readonly Func<T, T, T> add, subtract;

        public SimplePlugin(Func<T, T, float, T> lerp, Func<T, T, T> add, Func<T, T, T> subtract)
        {
            this.lerp = lerp;
            this.add = add;
            this.subtract = subtract;
        }

        public override T From(T value) => value;
        public override T To(T start, T current) => current;
        public override T Lerp(T start, T end, float t) => lerp(start, end, t);
        public override T Add(T a, T b) => add(a, b);
        public override T Subtract(T a, T b) => subtract(a, b);
    }

    internal static class ValuePlugins
    {
        public static readonly SimplePlugin<int> Int = new SimplePlugin<int>((a, b, t) => (int)Math.Round(a + (b - a) * (double)t), (a, b) => a + b, (a, b) => a - b);
        public static readonly SimplePlugin<float> Float = new SimplePlugin<float>((a, b, t) => a + (b - a) * t, (a, b) => a + b, (a, b) => a - b);
        public static readonly SimplePlugin<Vector2> Vector2 = new SimplePlugin<Vector2>(UnityEngine.Vector2.LerpUnclamped, (a, b) => a + b, (a, b) => a - b);
        public static readonly SimplePlugin<Vector3> Vector3 = new SimplePlugin<Vector3>(UnityEngine.Vector3.LerpUnclamped, (a, b) => a + b, (a, b) => a - b);
        public static readonly SimplePlugin<Color> Color = new SimplePlugin<Color>(UnityEngine.Color.LerpUnclamped, (a, b) => a + b, (a, b) => a - b);
    }

    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        public T2 startValue, endValue, changeValue;
        /// <summary>
        /// The options are stored here but Apply never reads them, so snapping and alphaOnly change
        /// nothing in this stub, unlike DOTween, which rounds snapped values and tweens only the
        /// alpha when alphaOnly is set.
        /// </summary>
        public TPlugOptions plugOptions;
        public DOGetter<T1> getter;
        public DOSetter<T1> setter;
        internal readonly TweenPlugin<T1, T2> plugin;
        private bool startValueSet;
        private int incrementLoop = int.MaxValue;
        private T2 incrementFrom;

        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration, TweenPlugin<T1, T2> plugin)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = Math.Max(0f, duration);
            this.plugin = plugin;
        }

        internal override void Startup()
        {
            if (!startValueSet) startValue = plugin.From(getter());
            if (isRelative) endValue = plugin.Add(startValue, endValue);
            isRelative = false;
            changeValue = plugin.Subtract(endValue, startValue);
            incrementLoop = int.MaxValue;
        }

        internal override void Apply(int loop, float position, bool forward)
        {
            float t = Eased(loopType == LoopType.Yoyo && loop % 2 == 1 ? duration - position : position);
            T2 from = startValue;
            if (loopType == LoopType.Incremental)
            {
                if (loop < incrementLoop) { incrementLoop = 0; incrementFrom = startValue; }
                for (; incrementLoop < loop; incrementLoop++) incrementFrom = plugin.Add(incrementFrom, changeValue);
                from = incrementFrom;
            }
            T2 value = plugin.Lerp(from, plugin.Add(from, changeValue), t);
            try { setter(plugin.To(startValue, value)); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// This stub keeps the tween's current position and only recomputes the change, unlike
        /// DOTween, which also rewinds the tween (without pausing it) when its start value is
        /// changed.
        /// </summary>
        public override Tweener ChangeStartValue(object newStartValue, float newDuration = -1f)
        {
            startValue = (T2)newStartValue;
            startValueSet = true;
            if (newDuration > 0f) duration = newDuration;
            if (startedUp) changeValue = plugin.Subtract(endValue, startValue);
            incrementLoop = int.MaxValue;
            return this;
        }

        /// <summary>
        /// As with ChangeStartValue, there is no rewind here, unlike DOTween.
        /// </summary>
        public override Tweener ChangeEndValue(object newEndValue, float newDuration = -1f, bool snapStartValue = false)
        {
            endValue = (T2)newEndValue;
            if (newDuration > 0f) duration = newDuration;
            if (snapStartValue) { startValue = plugin.From(getter()); startValueSet = true; }
            if (startedUp) changeValue = plugin.Subtract(endValue, startValue);
            incrementLoop = int.MaxValue;
            return this;
        }
    }
}
