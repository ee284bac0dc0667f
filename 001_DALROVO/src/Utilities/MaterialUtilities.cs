/*
 * Extension helpers that write shader float and colour values into a Renderer's
 * MaterialPropertyBlock and animate them with DOTween. The update helpers read the renderer's
 * current block into the caller's block, change one property and write it back, so other
 * properties already on the renderer survive. The tween starters keep one reusable Tweener in a
 * caller-owned ref field. A first call, or a call after the tween was killed, builds a new tween
 * whose setter goes through the update helpers; later calls restart it, optionally with new
 * values.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DALROVO.Utilities
{
    public static class MaterialUtilities
    {
        /// <summary>
        /// 更新通过MaterialPropertyBlock设置的浮点数属性。
        /// </summary>
        /// <param name="renderer">要修改的Renderer</param>
        /// <param name="propertyBlock">要应用到Renderer的属性块</param>
        /// <param name="shaderPropertyId">着色器属性ID（建议预缓存）</param>
        /// <param name="value">设置的值</param>
        public static void UpdateFloatProperty(this Renderer renderer, MaterialPropertyBlock propertyBlock,
            int shaderPropertyId, float value)
        {
            // The read comes first because SetPropertyBlock replaces the renderer's whole block;
            // skipping it would drop properties set elsewhere. The passed block's old contents are
            // overwritten by the read.
            renderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetFloat(shaderPropertyId, value);
            renderer.SetPropertyBlock(propertyBlock);
        }

        /// <summary>
        /// 更新通过MaterialPropertyBlock设置的颜色属性。
        /// </summary>
        /// <param name="renderer">要修改的Renderer</param>
        /// <param name="propertyBlock">要应用到Renderer的属性块</param>
        /// <param name="shaderPropertyId">着色器属性ID（建议预缓存）</param>
        /// <param name="color">设置的颜色值</param>
        public static void UpdateColorProperty(this Renderer renderer, MaterialPropertyBlock propertyBlock,
            int shaderPropertyId, Color color)
        {
            renderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetColor(shaderPropertyId, color);
            renderer.SetPropertyBlock(propertyBlock);
        }

        /// <summary>
        /// 启动或控制一个MaterialPropertyBlock的浮点属性的DOTween动画
        /// </summary>
        /// <param name="tweener">引用一个DOTween动画（ref）</param>
        /// <param name="renderer">要修改的Renderer</param>
        /// <param name="mpb">用于设置属性的MaterialPropertyBlock</param>
        /// <param name="shaderPropertyId">着色器属性ID（最好预缓存）</param>
        /// <param name="startValue">动画起始值</param>
        /// <param name="endValue">动画结束值</param>
        /// <param name="duration">动画持续时间</param>
        /// <param name="update">是否每帧更新</param>
        /// <param name="resetValue">是否重设初始值</param>
        /// <param name="autoKill">是否自动销毁动画</param>
        /// <returns>返回一个Tweener动画对象</returns>
        public static Tweener StartFloatTween(
            ref Tweener tweener,
            Renderer renderer,
            MaterialPropertyBlock mpb,
            int shaderPropertyId,
            float startValue,
            float endValue,
            float duration,
            bool update = false,
            bool resetValue = false,
            bool autoKill = false)
        {
            // A missing or destroyed renderer returns null and leaves the ref tweener unchanged;
            // Unity's object truth test treats destroyed objects like null.
            if (!renderer)
            {
                return null;
            }

            // IsActive is false for a null or killed tweener, so this branch also rebuilds after
            // an auto-kill on completion or a kill through the link when the GameObject was
            // destroyed.
            if (!tweener.IsActive())
            {
                // The getter always returns the captured startValue rather than reading the
                // renderer, so the tween begins there whatever the property holds now. SetTarget
                // lets DOTween calls that work by target reach it.
                tweener = DOTween.To(
                    () => startValue,
                    newValue => UpdateFloatProperty(renderer, mpb, shaderPropertyId, newValue),
                    endValue,
                    duration
                ).SetAutoKill(autoKill).SetUpdate(update).SetTarget(renderer).SetLink(renderer.gameObject);
            }
            else
            {
                // With resetValue, start and end are replaced, ChangeEndValue sets the new
                // duration, and the update flag is reapplied before restarting. Without it, the
                // tween replays its earlier values and ignores the new arguments.
                if (resetValue)
                {
                    tweener.ChangeStartValue(startValue, -1)
                        .ChangeEndValue(endValue, duration)
                        .SetUpdate(update)
                        .Restart();
                }
                else
                {
                    tweener.Restart();
                }
            }
            // The same instance is now also in the ref argument, so callers may use either.
            return tweener;
        }

        /// <summary>
        /// 启动或重置一个 MaterialPropertyBlock 的颜色属性的 DOTween 动画。
        /// 支持每帧更新及可选的变量重置。
        /// </summary>
        /// <param name="tweener">可复用的 DOTween 动画（ref）</param>
        /// <param name="renderer">目标 Renderer</param>
        /// <param name="propertyBlock">颜色属性用的 MaterialPropertyBlock</param>
        /// <param name="shaderPropertyId">着色器属性 ID（建议提前缓存）</param>
        /// <param name="startColor">动画起始颜色值</param>
        /// <param name="endColor">动画结束颜色值</param>
        /// <param name="duration">动画总时长</param>
        /// <param name="update">是否每帧更新</param>
        /// <param name="resetValue">是否重设起始值与结束值</param>
        /// <returns>DOTween 动画对象</returns>
        public static Tweener StartColorTween(
            ref Tweener tweener,
            Renderer renderer,
            MaterialPropertyBlock propertyBlock,
            int shaderPropertyId,
            Color startColor,
            Color endColor,
            float duration,
            bool update = false,
            bool resetValue = false)
        {
            if (!renderer)
            {
                return null;
            }

            if (!tweener.IsActive())
            {
                // Unlike the float version, auto-kill is always off, so the tween survives
                // completion and later calls restart it instead of rebuilding.
                tweener = DOTween.To(
                    () => startColor,
                    newValue => UpdateColorProperty(renderer, propertyBlock, shaderPropertyId, newValue),
                    endColor,
                    duration
                ).SetAutoKill(false).SetUpdate(update).SetTarget(renderer).SetLink(renderer.gameObject);
            }
            else
            {
                if (resetValue)
                {
                    // DOTween applies the start call's duration only when it is above zero, so
                    // passing 0 keeps it; the end call then sets the real duration.
                    tweener.ChangeStartValue(startColor, 0f)
                        .ChangeEndValue(endColor, duration)
                        .SetUpdate(update)
                        .Restart();
                }
                else
                {
                    tweener.Restart();
                }
            }

            return tweener;
        }
    }
}
