/*
 * Builds IGameplayClock views over different time sources: a Core, a Projectile, any
 * ILocalTimeScalable, a TimeDomain held by POBTimeSystem, unscaled real time, and Unity's global
 * time. The scoped clocks multiply Unity's frame delta by the source's effective scale, read that
 * scale live on every access, and forward the source's scale-changed event. A null or destroyed
 * source yields the Realtime clock. GameplayClockBinding then drives DOTween tweens and coroutine
 * waits from a clock. Tweens follow scale changes, pause at zero, and drop their subscription when
 * killed.
 */
using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 逻辑时间读写口径。
    /// Core 与 Projectile 是局部时间域；逻辑演出使用显式运行时时间域；
    /// 无 owner 的后台派发使用当前正在执行的领域事件、Eventer 事件或管线域。
    /// 所有逻辑推进都应使用对应的 EffectiveDeltaTime / EffectiveTimeScale，
    /// 而不要直接读 Time.time / Time.timeScale（那是引擎真实帧时间，不会被时间域变速影响，
    /// 等同被排除在倍率之外）。
    /// </summary>
    /// <remarks>
    /// 注意：Time.deltaTime 仍反映 unity 引擎实际推进时间，
    /// 业务逻辑需要配合 EffectiveTimeScale 手动取 deltaTime 才能参与倍率。
    /// </remarks>
    public static class GameplayClock
    {
        /// <summary>
        /// Each read goes through the core. Example: deltaTime 0.016 at core scale 0.5 gives
        /// DeltaTime 0.008. A destroyed core yields Now 0 and scale 1, and subscriptions are
        /// silently skipped.
        /// </summary>
        private sealed class CoreGameplayClock : IGameplayClock
        {
            private readonly Core core;

            public CoreGameplayClock(Core core)
            {
                this.core = core;
            }

            public float DeltaTime => Time.deltaTime * EffectiveTimeScale;
            public float FixedDeltaTime => Time.fixedDeltaTime * EffectiveTimeScale;
            public float Now => core ? core.DomainTime : 0f;
            public float EffectiveTimeScale => core ? core.EffectiveTimeScale : 1f;

            public event System.Action<float> EffectiveTimeScaleChanged
            {
                add
                {
                    if (core) core.EffectiveTimeScaleChanged += value;
                }
                remove
                {
                    if (core) core.EffectiveTimeScaleChanged -= value;
                }
            }
        }

        /// <summary>
        /// Same pattern as the Core clock, using the projectile's domain time and scale.
        /// </summary>
        private sealed class ProjectileGameplayClock : IGameplayClock
        {
            private readonly Projectiles.Projectile projectile;

            public ProjectileGameplayClock(Projectiles.Projectile projectile)
            {
                this.projectile = projectile;
            }

            public float DeltaTime => Time.deltaTime * EffectiveTimeScale;
            public float FixedDeltaTime => Time.fixedDeltaTime * EffectiveTimeScale;
            public float Now => projectile ? projectile.DomainTime : 0f;
            public float EffectiveTimeScale => projectile ? projectile.EffectiveTimeScale : 1f;

            public event System.Action<float> EffectiveTimeScaleChanged
            {
                add
                {
                    if (projectile) projectile.EffectiveTimeScaleChanged += value;
                }
                remove
                {
                    if (projectile) projectile.EffectiveTimeScaleChanged -= value;
                }
            }
        }

        /// <summary>
        /// For other scalable sources. There is no domain time here, so Now is always 0 and only
        /// the scale is meaningful.
        /// </summary>
        private sealed class LocalTimeScalableGameplayClock : IGameplayClock
        {
            private readonly ILocalTimeScalable timeSource;

            public LocalTimeScalableGameplayClock(ILocalTimeScalable timeSource)
            {
                this.timeSource = timeSource;
            }

            public float DeltaTime => Time.deltaTime * EffectiveTimeScale;
            public float FixedDeltaTime => Time.fixedDeltaTime * EffectiveTimeScale;
            public float Now => 0f;
            public float EffectiveTimeScale => timeSource?.EffectiveTimeScale ?? 1f;

            public event System.Action<float> EffectiveTimeScaleChanged
            {
                add
                {
                    if (timeSource != null) timeSource.EffectiveTimeScaleChanged += value;
                }
                remove
                {
                    if (timeSource != null) timeSource.EffectiveTimeScaleChanged -= value;
                }
            }
        }

        /// <summary>
        /// Subscribes to POBTimeSystem lazily when the first handler is added. If no instance
        /// exists yet, it waits on InstanceAvailable. Speed changes for other domains are filtered
        /// out.
        /// </summary>
        private sealed class DomainGameplayClock : IGameplayClock, System.IDisposable
        {
            private readonly TimeDomain domain;
            private System.Action<float> effectiveTimeScaleChanged;
            private POBTimeSystem subscribedSystem;
            private bool waitingForSystem;

            public DomainGameplayClock(TimeDomain domain)
            {
                this.domain = domain;
            }

            public float DeltaTime => Time.deltaTime * EffectiveTimeScale;
            public float FixedDeltaTime => Time.fixedDeltaTime * EffectiveTimeScale;
            public float Now => POBTimeSystem.Instance ? POBTimeSystem.Instance.GetDomainTime(domain) : 0f;
            /// <summary>
            /// The domain clock reads both time and speed from POBTimeSystem. With no instance
            /// present it reports time 0 and speed 1.
            /// </summary>
            public float EffectiveTimeScale => POBTimeSystem.Instance ? POBTimeSystem.Instance.GetDomainSpeed(domain) : 1f;

            public event System.Action<float> EffectiveTimeScaleChanged
            {
                add
                {
                    effectiveTimeScaleChanged += value;
                    Subscribe();
                }
                remove
                {
                    effectiveTimeScaleChanged -= value;
                    // Removing the last handler releases the system subscription. A later add
                    // subscribes again.
                    if (effectiveTimeScaleChanged == null) Dispose();
                }
            }

            public void Dispose()
            {
                // Dispose covers both states: still waiting for the system to appear, or already
                // attached to an instance.
                if (waitingForSystem)
                {
                    POBTimeSystem.InstanceAvailable -= HandleInstanceAvailable;
                    waitingForSystem = false;
                }
                if (subscribedSystem == null) return;
                subscribedSystem.OnDomainSpeedChanged -= HandleDomainSpeedChanged;
                subscribedSystem = null;
            }

            private void Subscribe()
            {
                // Guards against attaching twice when several handlers are added.
                if (subscribedSystem != null) return;
                if (POBTimeSystem.Instance != null)
                {
                    SubscribeTo(POBTimeSystem.Instance);
                    return;
                }
                // Only one InstanceAvailable wait is registered, however many handlers arrive
                // before the system exists.
                if (waitingForSystem) return;

                waitingForSystem = true;
                POBTimeSystem.InstanceAvailable += HandleInstanceAvailable;
            }

            private void SubscribeTo(POBTimeSystem system)
            {
                // Switching to a new instance stops the pending wait and detaches from the
                // previous instance first, so speed events are never received twice.
                if (system == null || subscribedSystem == system) return;

                if (waitingForSystem)
                {
                    POBTimeSystem.InstanceAvailable -= HandleInstanceAvailable;
                    waitingForSystem = false;
                }
                if (subscribedSystem != null) subscribedSystem.OnDomainSpeedChanged -= HandleDomainSpeedChanged;

                subscribedSystem = system;
                subscribedSystem.OnDomainSpeedChanged += HandleDomainSpeedChanged;
            }

            private void HandleInstanceAvailable(POBTimeSystem system)
            {
                SubscribeTo(system);
            }

            private void HandleDomainSpeedChanged(TimeDomain changedDomain, float speed)
            {
                // The system broadcasts every domain's speed change, so only this clock's domain
                // is forwarded to handlers.
                if (changedDomain != domain) return;
                effectiveTimeScaleChanged?.Invoke(speed);
            }
        }

        /// <summary>
        /// Ignores Time.timeScale completely. The scale is fixed at 1 and the event never fires.
        /// </summary>
        private sealed class RealtimeGameplayClock : IGameplayClock
        {
            public float DeltaTime => Time.unscaledDeltaTime;
            public float FixedDeltaTime => Time.fixedUnscaledDeltaTime;
            public float Now => Time.unscaledTime;
            public float EffectiveTimeScale => 1f;
            public event System.Action<float> EffectiveTimeScaleChanged { add { } remove { } }
        }

        /// <summary>
        /// Mirrors Unity's global clock. Its event never fires, so changes to Time.timeScale are
        /// not pushed to listeners.
        /// </summary>
        private sealed class GlobalGameplayClock : IGameplayClock
        {
            public float DeltaTime => Time.deltaTime;
            public float FixedDeltaTime => Time.fixedDeltaTime;
            public float Now => Time.time;
            public float EffectiveTimeScale => Time.timeScale;
            public event System.Action<float> EffectiveTimeScaleChanged { add { } remove { } }
        }

        public static IGameplayClock Global { get; } = new GlobalGameplayClock();
        public static IGameplayClock Realtime { get; } = new RealtimeGameplayClock();

        public static IGameplayClock For(Core core)
        {
            // A null or destroyed core falls back to Realtime, not Global, so fallback timing
            // ignores Time.timeScale as well.
            return core ? new CoreGameplayClock(core) : Realtime;
        }

        public static IGameplayClock For(Projectiles.Projectile projectile)
        {
            return projectile ? new ProjectileGameplayClock(projectile) : Realtime;
        }

        public static IGameplayClock For(ILocalTimeScalable timeSource)
        {
            // Cores and projectiles are routed to their dedicated clocks so that Now reports
            // domain time instead of 0.
            if (timeSource is Core core)
            {
                return For(core);
            }

            if (timeSource is Projectiles.Projectile projectile)
            {
                return For(projectile);
            }

            return timeSource == null
                ? Realtime
                : new LocalTimeScalableGameplayClock(timeSource);
        }

        public static IGameplayClock For(TimeDomain domain)
        {
            // A new instance on every call, each owning its own system subscription.
            return new DomainGameplayClock(domain);
        }
    }

    /// <summary>
    /// 时间域感知的 DOTween / 等待适配层。业务代码不要直接 <c>tween.timeScale = X</c>
    /// —— 区分“动画自身速度”与“时间域倍率”两个名词，否则两者互相覆盖。
    /// 统一通过 <see cref="IGameplayClock"/> 驱动。
    /// </summary>
    public static class GameplayClockBinding
    {
        /// <summary>
        /// 把任意 Tween 绑到给定 clock。Core 加速 → DoTween 播放加速；停滞 → DoTween 暂停。
        /// Tween 被销毁时释放订阅，避免跨系统引用泄漏。
        /// </summary>
        public static DG.Tweening.Tween BindTween(
            DG.Tweening.Tween tween,
            IGameplayClock clock,
            DG.Tweening.TweenCallback onKill = null)
        {
            // A null tween or clock returns the tween unchanged and unbound.
            if (tween == null || clock == null) return tween;

            clock.EffectiveTimeScaleChanged += Apply;
            // On kill the handler is unsubscribed, a disposable clock is disposed, and the
            // caller's onKill then runs.
            DG.Tweening.TweenSettingsExtensions.OnKill(tween, () =>
            {
                clock.EffectiveTimeScaleChanged -= Apply;
                if (clock is System.IDisposable disposable) disposable.Dispose();
                onKill?.Invoke();
            });
            // Applies the current scale immediately, so the tween starts at the right speed before
            // any change event arrives.
            Apply(clock.EffectiveTimeScale);
            return tween;

            void Apply(float speed)
            {
                // Negative speeds clamp to 0. At zero or below the tween is paused, and any
                // positive speed calls Play.
                tween.timeScale = Mathf.Max(0f, speed);
                if (speed <= 0f) DG.Tweening.TweenExtensions.Pause(tween);
                else DG.Tweening.TweenExtensions.Play(tween);
            }
        }

        public static DG.Tweening.Tween Move(Transform transform, Vector3 endValue, float duration, IGameplayClock clock, DG.Tweening.TweenCallback onKill = null)
        {
            // A missing target returns null and creates no tween. The other shortcut helpers below
            // follow the same rule.
            if (!transform) return null;
            return BindTween(DG.Tweening.ShortcutExtensions.DOMove(transform, endValue, duration), clock, onKill);
        }

        public static DG.Tweening.Tween Rotate(Transform transform, Vector3 endValue, float duration, IGameplayClock clock, DG.Tweening.RotateMode mode = DG.Tweening.RotateMode.Fast, DG.Tweening.TweenCallback onKill = null)
        {
            if (!transform) return null;
            return BindTween(DG.Tweening.ShortcutExtensions.DORotate(transform, endValue, duration, mode), clock, onKill);
        }

        public static DG.Tweening.Tween LocalRotate(Transform transform, Vector3 endValue, float duration, IGameplayClock clock, DG.Tweening.RotateMode mode = DG.Tweening.RotateMode.Fast, DG.Tweening.TweenCallback onKill = null)
        {
            if (!transform) return null;
            return BindTween(DG.Tweening.ShortcutExtensions.DOLocalRotate(transform, endValue, duration, mode), clock, onKill);
        }

        public static DG.Tweening.Tween Fade(SpriteRenderer renderer, float endValue, float duration, IGameplayClock clock, DG.Tweening.TweenCallback onKill = null)
        {
            if (!renderer) return null;
            return BindTween(DG.Tweening.DOTweenModuleSprite.DOFade(renderer, endValue, duration), clock, onKill);
        }

        public static DG.Tweening.Tween Scale(Transform transform, Vector3 endValue, float duration, IGameplayClock clock, DG.Tweening.TweenCallback onKill = null)
        {
            if (!transform) return null;
            return BindTween(DG.Tweening.ShortcutExtensions.DOScale(transform, endValue, duration), clock, onKill);
        }

        public static DG.Tweening.Tween Float(float from, float to, float duration, DG.Tweening.TweenCallback<float> onVirtualUpdate, IGameplayClock clock, DG.Tweening.TweenCallback onKill = null)
        {
            // Has no target to check, so it always creates and binds a tween.
            return BindTween(DG.Tweening.DOVirtual.Float(from, to, duration, onVirtualUpdate), clock, onKill);
        }

        public static DG.Tweening.Tween DelayedCall(float duration, DG.Tweening.TweenCallback callback, IGameplayClock clock, DG.Tweening.TweenCallback onKill = null)
        {
            // A do-nothing float tween serves as the timer, so the delay follows the clock's
            // scale. The callback runs on completion and onKill runs on kill.
            var tween = Float(0f, 1f, duration, _ => { }, clock, onKill);
            if (callback != null && tween != null) DG.Tweening.TweenSettingsExtensions.OnComplete(tween, callback);
            return tween;
        }

        /// <summary>
        /// 用指定 clock 等待指定秒数（不依赖 Time.timeScale）。
        /// 用于缓速时需要"按域时间"延迟触发的协程/异步序列。
        /// </summary>
        public static System.Collections.IEnumerator WaitForSeconds(IGameplayClock clock, float seconds)
        {
            // A non-positive duration finishes immediately without waiting a frame.
            if (seconds <= 0f) yield break;
            if (clock == null) clock = GameplayClock.Realtime;

            float elapsed = 0f;
            while (elapsed < seconds)
            {
                // Accumulates the clock's scaled delta once per frame. At scale 0.5 and 60 fps,
                // waiting 1 second takes about 120 frames. At scale 0 it never ends.
                elapsed += Mathf.Max(0f, clock.DeltaTime);
                yield return null;
            }
        }
    }
}
