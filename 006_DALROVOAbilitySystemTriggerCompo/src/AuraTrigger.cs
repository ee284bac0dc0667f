/*
 * Turns a spawned AuraTriggerHandler's collider enter and exit reports into Trigger calls per
 * Core, for entering, staying on a repeating timer and leaving. Each collider maps to its Core,
 * and each Core keeps a registration of its colliders and a Disable subscription. Enter and exit
 * therefore fire only on a Core's first and last collider, and a disabled Core is dropped at once.
 * OnAdd must run first: it spawns the handler, applies the starting scale, and resyncs targets
 * already overlapping, marking them so a later enter report for the same collider does not fire
 * twice. The stay timer and the scale tween follow the owner's effective time scale and pause at
 * zero or below; OnRemove undoes every subscription.
 */
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using DALROVO.Utilities.Notifiers;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// Serialized settings read by AuraTrigger: which factions count, which of enter, stay and exit
    /// fire, the base radius, the stay interval, optional radius scaling and an optional range
    /// visual.
    /// </summary>
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Combat,
        "范围 Aura",
        "在范围内持续检测进入、停留、离开事件，适合光环和领域效果。",
        "AuraTrigger 会围绕当前能力持有者做范围检测，可分别对自己和目标触发。常见用法是持续上 Buff、进圈伤害、离圈清理或停留期间定时结算。启用缩放时会按持有者玩法时钟改变有效半径；可选范围视觉预制体会按 Radius 定基础尺寸并继承同一缩放倍率，用来提示扩张、收缩或脉冲边界。"
    )]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class AuraTriggerData : TriggerComponentData<AuraTrigger>
    {
        /// <summary>
        /// Used in IsValidExitTargetCore when the target's IsFriendly differs from the owner's.
        /// </summary>
        [field: SerializeField, Tooltip("是否检测敌方实体")]
        public bool EnableTarget { get; private set; }
        /// <summary>
        /// Used when the target's IsFriendly equals the owner's, which can include the owner's own
        /// Core if its presence collider lies inside the aura.
        /// </summary>
        [field: SerializeField, Tooltip("是否检测自身实体")]
        public bool EnableSelf { get; private set; }
        [field: SerializeField, Tooltip("光环碰撞检测的基础半径")]
        public float Radius { get; private set; }

        [field: SerializeField, Tooltip("目标进入光环范围时触发")]
        public bool EnableEnter { get; private set; }
        [field: SerializeField, Tooltip("目标离开光环范围时触发")]
        public bool EnableExit { get; private set; }
        [field: SerializeField, Tooltip("目标在光环范围内时按间隔持续触发")]
        public bool EnableStay { get; private set; }
        /// <summary>
        /// Passed to the repeating stay timer in OnAdd; the timer also gets the owner's time scale.
        /// </summary>
        [field: SerializeField, Tooltip("持续触发的时间间隔（秒）")]
        public float DurationPerTrigger { get; private set; }

        [field: SerializeField, Tooltip("启用光环半径随时间变化")]
        public bool EnableScaling { get; private set; }
        [field: SerializeField] public AuraScaleMode ScaleMode { get; private set; }
        /// <summary>
        /// At zero or below, StartScaling applies the curve's end value at once and creates no
        /// tween.
        /// </summary>
        [field: SerializeField, Min(0f), Tooltip("完成一次缩放的时间（秒），0 = 立即生效")]
        public float ScaleDuration { get; private set; } = 1f;
        /// <summary>
        /// MaxScale and MinScale are the Lerp bounds for every mode but Custom, which ignores both.
        /// </summary>
        [field: SerializeField, Min(0f), Tooltip("相对于基础半径的缩放倍率，1.0 = 原始大小，可超过 1 实现扩大效果")]
        public float MaxScale { get; private set; } = 1f;
        [field: SerializeField, Min(0f), Tooltip("相对于基础半径的缩放倍率，1.0 = 原始大小")]
        public float MinScale { get; private set; }
        /// <summary>
        /// Sampled at t from 0 to 1 in Custom mode; negative Y values are clamped to 0.
        /// </summary>
        [field: SerializeField, Tooltip("自定义缩放曲线，Y 值直接作为缩放倍率")]
        public AnimationCurve CustomScaleCurve { get; private set; } = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Loops forever; Pulse loops back and forth (Yoyo), other modes restart from t = 0.
        /// </summary>
        [field: SerializeField, Tooltip("缩放动画是否无限循环")]
        public bool LoopScaling { get; private set; }
        [field: SerializeField, Tooltip("可选。生成在 Aura 触发器下，用于提示当前范围边界；留空时保持无视觉。")]
        public GameObject AuraVisualPrefab { get; private set; }
        /// <summary>
        /// Example: Radius 3 and VisualBaseDiameter 2 give a visual localScale of 3 * 2 / 2 = 3.
        /// </summary>
        [field: SerializeField, Min(0.0001f), Tooltip("视觉预制体在 localScale=1 时代表的世界直径。运行时会用 Radius*2/该值 设置基础尺寸，再继承 Aura 缩放倍率。")]
        public float VisualBaseDiameter { get; private set; } = 1f;
    }

    public class AuraTrigger : TriggerComponent<AuraTriggerData>
    {
        /// <summary>
        /// Cores that HandleStay fires on each tick. Filled only when EnableStay is set; a Core
        /// leaves when its last collider leaves, when it is dropped, or when it fails the faction
        /// filter during a tick.
        /// </summary>
        private readonly HashSet<Core> targetsThisFrame = new HashSet<Core>();
        /// <summary>
        /// Colliders already given an enter Trigger by ResyncCurrentOverlaps, so a later
        /// HandleEnter for the same collider is skipped once instead of firing a second time.
        /// </summary>
        private readonly HashSet<Collider2D> resyncedEnterTargets = new HashSet<Collider2D>();
        /// <summary>
        /// Scratch lists are reused between calls to avoid allocating on every resync and stay
        /// tick.
        /// </summary>
        private readonly List<Collider2D> overlapTargetsScratch = new List<Collider2D>();
        private readonly List<Core> stayTargetsScratch = new List<Core>();
        /// <summary>
        /// trackedColliders and trackedTargets are kept in step: TrackTarget adds to both, and
        /// RemoveTrackedCollider, RemoveTrackedTarget and ClearTrackedTargets remove from both.
        /// </summary>
        private readonly Dictionary<Collider2D, Core> trackedColliders = new Dictionary<Collider2D, Core>();
        private readonly Dictionary<Core, TargetRegistration> trackedTargets = new Dictionary<Core, TargetRegistration>();
        private readonly TimerNotifier auraTimer = new TimerNotifier();
        private AuraTriggerHandler handler;
        private GameObject auraVisual;
        /// <summary>
        /// Remembers the key used to register the handler, so the unregister in OnRemove uses the
        /// same key even if CurrentInstallingHandler has changed since.
        /// </summary>
        private object dynamicScaleReceiverOwner;
        private float lastStayTriggerTime;
        private Tween scaleTween;

        public override void OnAdd()
        {
            // When the ability belongs to a Projectile the aura follows the projectile; otherwise
            // it is parented to the owner's Core.
            Projectile parentProjectile = AbilityHandler.CurrentOwner as Projectile;
            Transform parent = parentProjectile != null
                ? parentProjectile.transform
                : core.transform;
            MonoBehaviour spawned = AssetsManager.Spawn<MonoBehaviour>(POBAssets.PrefabConfig.AuraPrefab, parent);
            // The spawned object may be the handler itself or only carry it as a component, so
            // both are tried.
            handler = spawned as AuraTriggerHandler;
            if (!handler)
                handler = spawned ? spawned.GetComponent<AuraTriggerHandler>() : null;
            if (!handler)
            {
                Debug.LogWarning("[AuraTrigger] AuraPrefab must resolve to AuraTriggerHandler.");
                // On failure the spawned object goes back to the pool and setup stops here: no
                // scaling, stay timer or time scale subscription is started. OnRemove copes with
                // the null handler.
                if (spawned)
                    AssetsManager.ReturnObjectToPool(spawned.gameObject);
                return;
            }

            handler.Setup(this, data.Radius, LayerMask.NameToLayer("AuraSensor"), GameplayClock.For(core));
            dynamicScaleReceiverOwner = AbilityHandler.CurrentInstallingHandler;
            AbilityDynamicScaleContext.RegisterAuraReceiver(dynamicScaleReceiverOwner, handler);
            SpawnAuraVisual();
            // StartScaling sets the starting scale before ResyncCurrentOverlaps runs, so the first
            // overlap collection happens at that scale.
            if (data.EnableScaling)
                StartScaling();
            ResyncCurrentOverlaps();
            if (data.EnableStay)
            {
                auraTimer.OnNotify += HandleStay;
                // Started only after the resync, so targets already inside are in targetsThisFrame
                // before the first stay tick.
                auraTimer.Start(data.DurationPerTrigger, true);
            }

            core.EffectiveTimeScaleChanged += SyncTimersToCoreTimeScale;
            // Applied once straight away so an owner already at time scale 0 starts with the timer
            // and tween paused.
            SyncTimersToCoreTimeScale(core.EffectiveTimeScale);
        }

        public override void OnRemove()
        {
            core.EffectiveTimeScaleChanged -= SyncTimersToCoreTimeScale;
            // The tween is killed before the handler is pooled because its update callback calls
            // handler.SetScale.
            scaleTween?.Kill();
            scaleTween = null;
            targetsThisFrame.Clear();
            resyncedEnterTargets.Clear();
            overlapTargetsScratch.Clear();
            stayTargetsScratch.Clear();
            // Clearing tracking unsubscribes from every tracked Core's Disable event; no exit
            // Triggers are fired for targets still inside.
            ClearTrackedTargets();

            if (handler)
            {
                AbilityDynamicScaleContext.UnregisterAuraReceiver(dynamicScaleReceiverOwner, handler);
                dynamicScaleReceiverOwner = null;
                ReturnAuraVisualToPool();
                handler.ReturnToPool();
                handler = null;
            }
            else
            {
                dynamicScaleReceiverOwner = null;
                ReturnAuraVisualToPool();
            }

            // Mirrors OnAdd, which only subscribed HandleStay when EnableStay was set.
            if (data.EnableStay)
            {
                auraTimer.OnNotify -= HandleStay;
                auraTimer.Stop();
            }
        }

        /// <summary>
        /// Example: a speed of 0.5 sets the tween's timeScale to 0.5, so one scale cycle takes
        /// twice as long. A negative speed gives a tween timeScale of 0, and any speed at or below
        /// 0 pauses both the timer and the tween.
        /// </summary>
        private void SyncTimersToCoreTimeScale(float speed)
        {
            auraTimer.SetTimeScale(speed);
            if (scaleTween != null)
                scaleTween.timeScale = Mathf.Max(0f, speed);
            if (speed <= 0f)
            {
                auraTimer.Pause();
                scaleTween?.Pause();
                return;
            }

            auraTimer.Resume();
            scaleTween?.Play();
        }

        public void HandleEnter(Collider2D collider)
        {
            // Tracking is needed for stay and exit as well, so it is skipped only when all three
            // events are off.
            if (!data.EnableEnter && !data.EnableStay && !data.EnableExit)
                return;
            if (!TryGetTrackableTarget(collider, out Core targetCore))
                return;

            // Tracking happens before the EnableEnter check so stay and exit work with enter off.
            bool trackingStartedTarget = TrackTarget(collider, targetCore);
            if (!data.EnableEnter)
                return;
            if (!IsValidTarget(collider))
                return;
            // A collider already triggered by the resync consumes its mark here and fires nothing.
            if (resyncedEnterTargets.Remove(collider))
                return;

            // Only the first collider of a Core fires enter; extra colliders of an already tracked
            // Core return false from TrackTarget.
            if (trackingStartedTarget)
                Trigger(targetCore);
        }

        public void HandleExit(Collider2D collider)
        {
            // Any pending resync mark is dropped even for a collider that was never tracked.
            resyncedEnterTargets.Remove(collider);
            if (!trackedColliders.TryGetValue(collider, out Core targetCore))
                return;

            // Validity is checked without the active-in-hierarchy tests used on enter, so a target
            // deactivated inside the aura can still get its exit Trigger.
            bool wasValidTarget = IsValidExitTarget(collider);
            // RemoveTrackedCollider returns true only when this was the Core's last tracked
            // collider, so exit fires once per Core.
            bool shouldTrigger = RemoveTrackedCollider(collider, targetCore)
                && data.EnableExit
                // Do not emit author-facing exit events while the owner is being disabled/removed.
                && core.gameObject.activeInHierarchy;
            if (!shouldTrigger)
                return;
            if (!wasValidTarget)
                return;

            Trigger(targetCore);
        }

        private void HandleStay()
        {
            if (!data.EnableStay) return;

            // The set is copied first because the loop removes entries from targetsThisFrame, and
            // a HashSet cannot be changed while it is being enumerated.
            stayTargetsScratch.Clear();
            foreach (Core target in targetsThisFrame)
                stayTargetsScratch.Add(target);

            for (int i = 0; i < stayTargetsScratch.Count; i++)
            {
                Core target = stayTargetsScratch[i];
                // Targets that are destroyed, inactive, without a DamageReceiver or no longer
                // contained by the handler are dropped as if they had left. A destroyed Core fails
                // IsValidExitTargetCore and gets no exit Trigger.
                if (!target
                    || !target.gameObject.activeInHierarchy
                    || !IsTrackableTargetCore(target)
                    || !IsCurrentlyInsideAura(target))
                {
                    targetsThisFrame.Remove(target);
                    bool shouldTriggerExit = data.EnableExit
                        && core.gameObject.activeInHierarchy
                        && IsValidExitTargetCore(target);
                    RemoveTrackedTarget(target);
                    if (shouldTriggerExit)
                        Trigger(target);
                    continue;
                }

                // A target still inside but failing the faction filter only leaves the stay set;
                // it stays tracked, so it gets no more stay ticks until it leaves and enters
                // again.
                if (!IsValidTargetCore(target))
                {
                    targetsThisFrame.Remove(target);
                    continue;
                }

                Core triggerTarget = target;
                Trigger(triggerTarget);
            }
        }

        /// <summary>
        /// Catches colliders already overlapping when the aura is added and treats them as entering
        /// now.
        /// </summary>
        private void ResyncCurrentOverlaps()
        {
            if (!handler || (!data.EnableEnter && !data.EnableStay && !data.EnableExit))
                return;

            overlapTargetsScratch.Clear();
            handler.CollectOverlaps(overlapTargetsScratch);
            for (int i = 0; i < overlapTargetsScratch.Count; i++)
            {
                Collider2D collider = overlapTargetsScratch[i];
                if (!collider)
                    continue;
                if (!TryGetTrackableTarget(collider, out Core targetCore))
                    continue;

                bool trackingStartedTarget = TrackTarget(collider, targetCore);
                if (!data.EnableEnter)
                    continue;
                if (trackingStartedTarget && IsValidTarget(collider))
                {
                    // Marked so the handler's own enter report for this collider is skipped in
                    // HandleEnter.
                    resyncedEnterTargets.Add(collider);
                    Trigger(targetCore);
                }
            }
            overlapTargetsScratch.Clear();
            if (resyncedEnterTargets.Count > 0)
                handler.ScheduleResyncedEnterTargetClear();
        }

        /// <summary>
        /// Returns true only when the Core was not tracked before. A null input or an already
        /// tracked collider returns false and changes nothing.
        /// </summary>
        private bool TrackTarget(Collider2D collider, Core targetCore)
        {
            if (!collider || !targetCore || trackedColliders.ContainsKey(collider))
                return false;

            trackedColliders.Add(collider, targetCore);
            bool trackingStartedTarget = false;
            if (!trackedTargets.TryGetValue(targetCore, out TargetRegistration registration))
            {
                registration = new TargetRegistration();
                // The delegate is stored in the registration so the same instance can later be
                // removed from Disable.
                registration.DisableHandler = () => HandleTrackedCoreDisable(targetCore);
                trackedTargets.Add(targetCore, registration);
                targetCore.Disable += registration.DisableHandler;
                trackingStartedTarget = true;
            }

            registration.Colliders.Add(collider);
            if (data.EnableStay)
                targetsThisFrame.Add(targetCore);
            return trackingStartedTarget;
        }

        /// <summary>
        /// Returns true only when the last collider of a tracked Core was removed, after which the
        /// Core is fully untracked.
        /// </summary>
        private bool RemoveTrackedCollider(Collider2D collider, Core targetCore)
        {
            trackedColliders.Remove(collider);
            if (!targetCore || !trackedTargets.TryGetValue(targetCore, out TargetRegistration registration))
                return false;

            registration.Colliders.Remove(collider);
            if (registration.Colliders.Count > 0)
                return false;

            targetCore.Disable -= registration.DisableHandler;
            trackedTargets.Remove(targetCore);
            targetsThisFrame.Remove(targetCore);
            return true;
        }

        /// <summary>
        /// Raised by a tracked Core's Disable event. The Core and all its colliders are dropped
        /// first, then an exit Trigger fires if exit is enabled, the owner is active and the
        /// faction filter passes.
        /// </summary>
        private void HandleTrackedCoreDisable(Core targetCore)
        {
            if (!targetCore || !trackedTargets.ContainsKey(targetCore))
                return;

            RemoveTrackedTarget(targetCore);
            if (!data.EnableExit || !core.gameObject.activeInHierarchy)
                return;

            if (IsValidExitTargetCore(targetCore))
                Trigger(targetCore);
        }

        /// <summary>
        /// Drops every collider of the Core, including any resync mark, and unsubscribes from its
        /// Disable event.
        /// </summary>
        private void RemoveTrackedTarget(Core targetCore)
        {
            if (!targetCore || !trackedTargets.TryGetValue(targetCore, out TargetRegistration registration))
                return;

            foreach (Collider2D collider in registration.Colliders)
            {
                trackedColliders.Remove(collider);
                resyncedEnterTargets.Remove(collider);
            }
            targetCore.Disable -= registration.DisableHandler;
            trackedTargets.Remove(targetCore);
            targetsThisFrame.Remove(targetCore);
        }

        /// <summary>
        /// Destroyed Cores are skipped when unsubscribing; targetsThisFrame is not touched here, so
        /// OnRemove clears it separately.
        /// </summary>
        private void ClearTrackedTargets()
        {
            foreach (KeyValuePair<Core, TargetRegistration> tracked in trackedTargets)
            {
                if (tracked.Key)
                    tracked.Key.Disable -= tracked.Value.DisableHandler;
            }

            trackedTargets.Clear();
            trackedColliders.Clear();
        }

        internal void ClearResyncedEnterTargets()
        {
            // Empties the whole set; HandleEnter, HandleExit and RemoveTrackedTarget only remove
            // single colliders.
            resyncedEnterTargets.Clear();
        }

        /// <summary>
        /// True if the handler still contains any of the Core's registered colliders.
        /// </summary>
        private bool IsCurrentlyInsideAura(Core target)
        {
            if (!handler || !target || !trackedTargets.TryGetValue(target, out TargetRegistration registration))
                return false;

            foreach (Collider2D collider in registration.Colliders)
            {
                if (handler.Contains(collider))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Enter and stay validity: active collider, trackable presence collider, active Core and a
        /// passing faction filter.
        /// </summary>
        private bool IsValidTarget(Collider2D collider)
        {
            if (!collider || !collider.gameObject.activeInHierarchy)
                return false;
            return TryGetTrackableTarget(collider, out Core targetCore) && IsValidTargetCore(targetCore);
        }

        /// <summary>
        /// Requires an enabled, active collider that is its Core's presence collider, on a Core
        /// with a DamageReceiver.
        /// </summary>
        private bool TryGetTrackableTarget(Collider2D collider, out Core targetCore)
        {
            targetCore = null;
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy)
                return false;
            return IsPresenceCollider(collider, out targetCore)
                   && IsTrackableTargetCore(targetCore);
        }

        private bool IsValidExitTarget(Collider2D collider)
        {
            return collider
                   && IsPresenceCollider(collider, out Core targetCore)
                   && IsValidExitTargetCore(targetCore);
        }

        /// <summary>
        /// Only the collider held as Coll by the Core's CollisionSenses counts; any other collider
        /// that resolves to the Core is ignored.
        /// </summary>
        private bool IsPresenceCollider(Collider2D collider, out Core targetCore)
        {
            targetCore = PhysicUtilities.GetCore(collider);
            return targetCore
                   && targetCore.TryGetCoreComponent(out CollisionSenses collisionSenses)
                   && collisionSenses.Coll == collider;
        }

        private bool IsValidTargetCore(Core targetCore)
        {
            return targetCore
                   && targetCore.gameObject.activeInHierarchy
                   && IsValidExitTargetCore(targetCore);
        }

        private bool IsValidExitTargetCore(Core targetCore)
        {
            if (!IsTrackableTargetCore(targetCore))
                return false;

            // Example: owner IsFriendly true and target false differ, so only EnableTarget
            // decides; both true would be decided by EnableSelf.
            bool isSameFaction = targetCore.IsFriendly == core.IsFriendly;
            return (isSameFaction && data.EnableSelf) || (!isSameFaction && data.EnableTarget);
        }

        /// <summary>
        /// A Core without a DamageReceiver is never tracked, triggered or given exit events.
        /// </summary>
        private static bool IsTrackableTargetCore(Core targetCore)
        {
            return targetCore
                   && targetCore.TryGetCoreComponent<DamageReceiver>(out _);
        }

        private void SpawnAuraVisual()
        {
            if (!data.AuraVisualPrefab || !handler)
                return;

            // The visual is placed under the handler with zero local offset and rotation; its own
            // local scale encodes only the base radius.
            auraVisual = AssetsManager.Spawn<GameObject>(data.AuraVisualPrefab, handler.transform);
            if (!auraVisual)
            {
                Debug.LogWarning($"[AuraTrigger] Aura visual spawn failed: prefab={data.AuraVisualPrefab.name}.");
                return;
            }

            Transform visualTransform = auraVisual.transform;
            visualTransform.SetParent(handler.transform, false);
            visualTransform.localPosition = Vector3.zero;
            visualTransform.localRotation = Quaternion.identity;
            visualTransform.localScale = Vector3.one * CalculateVisualBaseScale(
                data.Radius,
                data.VisualBaseDiameter);
        }

        private void ReturnAuraVisualToPool()
        {
            if (!auraVisual)
            {
                auraVisual = null;
                return;
            }

            AssetsManager.ReturnObjectToPool(auraVisual, true, true);
            auraVisual = null;
        }

        private void StartScaling()
        {
            AnimationCurve curve = BuildCurve();
            // The start value is applied at once, so the aura does not begin at an unscaled radius
            // before the tween's first update.
            float initialCurveValue = curve.Evaluate(0f);
            handler.SetScale(EvaluateScale(initialCurveValue));

            if (data.ScaleDuration <= 0f)
            {
                handler.SetScale(EvaluateScale(curve.Evaluate(1f)));
                return;
            }

            // The tween drives t linearly from 0 to 1 and the curve gives the shape. Example:
            // Expand with MinScale 0.5 and MaxScale 2 gives 1.25 at t = 0.5.
            scaleTween = GameplayClockBinding.Float(0f, 1f, data.ScaleDuration,
                    (t) =>
                    {
                        if (!handler)
                            return;
                        float curveValue = curve.Evaluate(t);
                        handler.SetScale(EvaluateScale(curveValue));
                    },
                    GameplayClock.For(core))
                .SetEase(Ease.Linear)
                .SetLink(handler.gameObject);

            if (data.LoopScaling)
            {
                LoopType loopType = data.ScaleMode == AuraScaleMode.Pulse
                    ? LoopType.Yoyo
                    : LoopType.Restart;
                scaleTween.SetLoops(-1, loopType);
            }
            else if (data.ScaleMode == AuraScaleMode.Pulse)
            {
                // A non-looping Pulse plays forward and then back once, so the radius returns to
                // its start.
                scaleTween.SetLoops(2, LoopType.Yoyo);
            }
        }

        /// <summary>
        /// 根据缩放模式将曲线采样值转换为半径倍率。
        /// Custom：直接返回曲线值（支持超过 1 的扩大）
        /// 其他模式：曲线值作为 [0,1] 插值参数，映射到 MinScale–MaxScale
        /// </summary>
        private float EvaluateScale(float curveValue)
        {
            if (data.ScaleMode == AuraScaleMode.Custom)
                return Mathf.Max(0f, curveValue);
            // Mathf.Lerp clamps curveValue to 0..1. Example: MinScale 0.5, MaxScale 2 and curve
            // value 0.25 give 0.875.
            return Mathf.Lerp(data.MinScale, data.MaxScale, curveValue);
        }

        private AnimationCurve BuildCurve()
        {
            // Shrink runs its curve from 1 to 0, so the Lerp goes from MaxScale down to MinScale.
            // An unknown mode gives a constant 1, which holds the scale at MaxScale. A null custom
            // curve falls back to linear.
            return data.ScaleMode switch
            {
                AuraScaleMode.Expand => AnimationCurve.Linear(0f, 0f, 1f, 1f),
                AuraScaleMode.Shrink => AnimationCurve.Linear(0f, 1f, 1f, 0f),
                AuraScaleMode.Pulse => AnimationCurve.EaseInOut(0f, 0f, 1f, 1f),
                AuraScaleMode.Custom => data.CustomScaleCurve ?? AnimationCurve.Linear(0f, 0f, 1f, 1f),
                _ => AnimationCurve.Constant(0f, 1f, 1f)
            };
        }

        private static float CalculateVisualBaseScale(float radius, float visualBaseDiameter)
        {
            // The small floor avoids dividing by zero; a negative radius gives a scale of 0.
            // Example: radius 2.5 and diameter 1 give 5.
            float safeVisualBaseDiameter = Mathf.Max(0.0001f, visualBaseDiameter);
            return Mathf.Max(0f, radius * 2f / safeVisualBaseDiameter);
        }

        /// <summary>
        /// Per-Core state: the presence colliders currently inside, and the delegate subscribed to
        /// the Core's Disable event, kept so the same delegate can be removed.
        /// </summary>
        private sealed class TargetRegistration
        {
            public readonly HashSet<Collider2D> Colliders = new HashSet<Collider2D>();
            public System.Action DisableHandler;
        }
    }
}
