/*
 * Spawns after-image sprites on a target Core, either after an amount of local time has passed or
 * after the target has moved a set distance. Each target keeps its own state: the last spawn
 * position and time, a looping check tween and an optional cleanup timer. ExecuteEffect places one
 * image right away, starts the check loop if it is not already running, and then arms or clears
 * the cleanup timer depending on Duration. OnRemove tears down the state of every target.
 */
using DALROVO.CoreSystem;
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JetBrains.Annotations;
using PixelCrushers;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Text, "残影",
        "按时间或位移持续生成实体残影表现。",
        "复用武器 AfterImage 的生成路径，最终由 EntityAfterImageSprite 播放池化残影。持续时间为 0 时跟随 Ability 生命周期永久生效，大于 0 时按目标本地时间自动停止。")]
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class AfterImageEffectData : EffectComponentData<AfterImageEffect>
    {
        [field: SerializeField]
        public AfterImageType AfterImageType { get; private set; }
        /// <summary>
        /// This is a threshold in seconds for Time mode and in world units for Distance mode, and
        /// it is compared against the delta in CheckIfShouldPlaceAfterImage.
        /// </summary>
        [field: SerializeField, Min(0.01f)]
        public float Value { get; private set; } = 0.1f;

        [field: SerializeField, Min(0f), Tooltip("时间结束后效果消失，填写 0 则永久生效。")]
        public float Duration { get; private set; } = 1f;

        /// <summary>
        /// The check runs at most this often, so in Distance mode a fast target can travel well
        /// past Value between two checks.
        /// </summary>
        [field: SerializeField, Min(0.02f), Tooltip("内部检查频率，距离模式下越小越灵敏。")]
        public float CheckInterval { get; private set; } = 0.05f;

        [field: SerializeField, Min(0f), Tooltip("单个残影残留并淡出的持续时间。填写 0 则使用 EffectsConfig 默认残影持续时间。")]
        public float AfterImageDuration { get; private set; }
    }
    
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class AfterImageEffect : EffectComponent<AfterImageEffectData>
    {
        /// <summary>
        /// The state is keyed by Core, so executing the effect again on the same target reuses its
        /// state instead of stacking a second loop.
        /// </summary>
        private readonly Dictionary<Core, ActiveTargetState> activeTargets = new();

        public override void ExecuteEffect(Core target)
        {
            if (!TryResolveTarget(target, out var targetCore))
            {
                return;
            }

            // With a Value of 0, every delta would satisfy `delta >= Value`, and an image would
            // spawn on every check.
            if (data.Value <= 0)
            {
                Debug.LogWarning("[AfterImageEffect] Value must be greater than 0.");
                return;
            }

            var state = GetOrCreateState(targetCore);
            state.LastAfterImagePosition = targetCore.transform.position;
            state.LastAfterImageTime = targetCore.DomainTime;

            PlaceAfterImage(targetCore, state);
            // This returns early while a tick tween is active, so calling ExecuteEffect again only
            // resets the baseline and does not add another loop.
            RefreshTickTween(targetCore, state);

            // A positive Duration restarts the timer on each execute, so repeated triggers extend
            // the lifetime. A Duration of 0 cancels any pending timer, and the images then
            // continue until OnRemove.
            if (data.Duration > 0)
            {
                RefreshCleanupTimer(targetCore, state);
            }
            else
            {
                ClearCleanupTimer(state);
            }
        }

        public override void OnRemove()
        {
            // The keys are copied with ToArray because ClearTargetState removes entries from the
            // dictionary during the loop.
            foreach (var targetCore in activeTargets.Keys.ToArray())
            {
                ClearTargetState(targetCore);
            }
        }

        private ActiveTargetState GetOrCreateState(Core targetCore)
        {
            if (activeTargets.TryGetValue(targetCore, out var state))
            {
                return state;
            }

            state = new ActiveTargetState();
            activeTargets[targetCore] = state;
            return state;
        }

        private void RefreshTickTween(Core targetCore, ActiveTargetState state)
        {
            if (state.TickTween != null && state.TickTween.IsActive())
            {
                return;
            }

            // The interval is the smaller of CheckInterval and Value, with a floor of 0.02. For
            // example, CheckInterval 0.05 and Value 0.1 give 0.05, Value 0.03 gives 0.03, and both
            // at 0.01 give 0.02. In Distance mode, Value is still compared here as if it were
            // seconds.
            var interval = Mathf.Max(0.02f, Mathf.Min(data.CheckInterval, data.Value));
            // This is an endless restarting tween driven by the target's gameplay clock, and it
            // calls the check on each update. SetLink ties the tween to the target's GameObject.
            state.TickTween = GameplayClockBinding.Float(
                    0f,
                    1f,
                    interval,
                    _ => CheckIfShouldPlaceAfterImage(targetCore, state),
                    GameplayClock.For(targetCore))
                .SetEase(Ease.Linear)
                .SetLoops(-1, LoopType.Restart)
                .SetLink(targetCore.gameObject);
        }

        private void RefreshCleanupTimer(Core targetCore, ActiveTargetState state)
        {
            ClearCleanupTimer(state);

            Tween cleanupTween = null;
            // The kill callback clears CleanupTween only if the stored tween is still this one.
            // That way, when an older timer is replaced and killed, it does not erase the newer
            // timer's reference. The lambda reads cleanupTween after DelayedCall has assigned it.
            cleanupTween = LocalTimeTweenBinding.DelayedCall(data.Duration, () => ClearTargetState(targetCore),
                    targetCore,
                    () =>
                    {
                        if (activeTargets.TryGetValue(targetCore, out var activeState) &&
                            ReferenceEquals(activeState.CleanupTween, cleanupTween))
                        {
                            activeState.CleanupTween = null;
                        }
                    })
                .SetLink(targetCore.gameObject);

            state.CleanupTween = cleanupTween;
        }

        /// <summary>
        /// The field is cleared before Kill runs, so any callback fired during the kill already
        /// sees null. `Kill(false)` does not run the completion action, so replacing a timer never
        /// clears the target early.
        /// </summary>
        private static void ClearCleanupTimer(ActiveTargetState state)
        {
            var cleanupTween = state.CleanupTween;
            state.CleanupTween = null;
            cleanupTween?.Kill(false);
        }

        private static void ClearTickTween(ActiveTargetState state)
        {
            var tickTween = state.TickTween;
            state.TickTween = null;
            tickTween?.Kill(false);
        }

        private void CheckIfShouldPlaceAfterImage(Core targetCore, ActiveTargetState state)
        {
            // A target that has been destroyed fails Unity's null check, and its tweens and entry
            // are removed.
            if (!targetCore)
            {
                RemoveTargetState(targetCore, state);
                return;
            }

            // In Distance mode, the distance is measured on the XY plane only. For an unknown type
            // the delta is 0, so no further image is spawned.
            var delta = data.AfterImageType switch
            {
                AfterImageType.Time => targetCore.DomainTime - state.LastAfterImageTime,
                AfterImageType.Distance => Vector2.Distance(targetCore.transform.position, state.LastAfterImagePosition),
                _ => 0f
            };

            // For example, in Time mode with Value 0.1, a last spawn at 2.00 and a current time of
            // 2.12 give a delta of 0.12, which is at least 0.1, so an image is placed and the
            // baseline moves to 2.12.
            if (delta >= data.Value)
            {
                PlaceAfterImage(targetCore, state);
            }
        }

        private void PlaceAfterImage(Core targetCore, ActiveTargetState state)
        {
            // The baseline is updated before spawning, so the next delta is measured from this
            // image.
            state.LastAfterImagePosition = targetCore.transform.position;
            state.LastAfterImageTime = targetCore.DomainTime;

            POBAssetsUtilities.SpawnEntityAfterImage(targetCore, data.AfterImageDuration);               
        }

        private void ClearTargetState(Core targetCore)
        {
            if (!activeTargets.TryGetValue(targetCore, out var state))
            {
                return;
            }

            RemoveTargetState(targetCore, state);
        }

        private void RemoveTargetState(Core targetCore, ActiveTargetState state)
        {
            ClearTickTween(state);
            ClearCleanupTimer(state);
            activeTargets.Remove(targetCore);
        }

        private sealed class ActiveTargetState
        {
            public Vector2 LastAfterImagePosition { get; set; }
            public float LastAfterImageTime { get; set; }
            public Tween TickTween { get; set; }
            public Tween CleanupTween { get; set; }
        }
    }
}
