/*
 * Drives a health-style UI bar from values pushed in by other scripts. It can also show an
 * optional shield segment, debris particles, a shake and fades. UpdateBar stores each
 * min/current/max triple, turns it into a fill fraction through CalculateHealthPercentage, and
 * either snaps the front and delay bars or tweens them with DOTween. Decreases can queue damage
 * into a pending debris batch, which EmitDebrisBurst draws from a pool of pooled Images.
 * UpdateShield and SetShieldEnabled change the same fraction by widening its denominator, so they
 * snap the bars and refresh the shield Image. The stored input flags are reset on enable and by
 * ResetFeedbackForBinding, and most later logic is gated on them.
 */
using System;
using System.Linq;
using DG.Tweening;
using MoreMountains.Feedbacks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelnoLio;
namespace DALROVO
{
    public partial class POBProgressBar : MonoBehaviour
    {
        /// <summary>
        /// Obtained or added in Init, which Awake runs before the first OnEnable; OnEnable and
        /// SetVisible then rely on it existing.
        /// </summary>
        CanvasGroup canvasGroup;
        /// <summary>
        /// The background colour set on enable and restored by ResetMat; ResetMat does nothing when
        /// the background already equals it.
        /// </summary>
        [SerializeField, ColorUsage(true, true)] Color BGColor = new Color(0, 0, 0, 0.5f);
        [SerializeField, ColorUsage(true, true)] Color BGMaxColor;
        /// <summary>
        /// Length of every bar tween, of the visibility fade and of the material and background
        /// tweens; the separate delay fields only set how long each bar waits before moving.
        /// </summary>
        [SerializeField] float tweenDuration = 0.25f;
        /// <summary>
        /// Passed as the delay, not the length, of the delay-bar tween when the value drops.
        /// </summary>
        [SerializeField] float decreaseDelay = 0.25f;
        [SerializeField] bool hideOnEnable = false;
        [SerializeField] bool hideOnMax = false;
        [SerializeField] bool maxMat = false;
        [SerializeField] bool resetMatOnDecrease = false;
        [SerializeField] bool resetMatOnMax = false;
        [SerializeField] Image bg;
        [SerializeField] bool setBGOnZero = false;
        [SerializeField] Color bgZeroColor;


        [SerializeField] TMP_Text text;

        [SerializeField] Image frontBar;
        [SerializeField] Image delayBar;


        /// <summary>
        /// Tint given to the delay bar when the fraction rises; decreaseColor below is used for any
        /// change that is not a rise, including an equal fraction.
        /// </summary>
        [SerializeField, ColorUsage(true, true)] Color increaseColor;

        [SerializeField, ColorUsage(true, true)] Color decreaseColor;

        [SerializeField] ProgressBarUpdateMode updateMode;

        /// <summary>
        /// Waits before the front bar starts its tween on a rise (frontIncreaseDelay) or on any
        /// other change (frontDecreaseDelay); increaseDelay is the delay bar's wait on a rise.
        /// </summary>
        [SerializeField] float frontIncreaseDelay;
        [SerializeField] float frontDecreaseDelay;
        [SerializeField] float increaseDelay;

        [SerializeField] bool unScaleTime = false;

        [SerializeField] MMF_Player increaseFB;
        [SerializeField] MMF_Player decreaseFB;

        /// <summary>
        /// Inspector settings for the debris effect; enabled and a profile are both needed before
        /// any particle is pooled or drawn.
        /// </summary>
        [Serializable]
        sealed class UIBarDebrisFeedbackSettings
        {
            public bool enabled;

            [Tooltip("碎屑绘制在所属 Canvas 上一层，不受血条遮罩裁切；不改变血条本身的层级。")]
            public bool drawAboveBarCanvas;
            /// <summary>
            /// Filled in by InitializeDebrisFeedback with a generated sibling of the front bar when
            /// left empty.
            /// </summary>
            public RectTransform effectsRoot;
            public UIBarDebrisFeedbackProfile profile;
            [Tooltip("破层/破韧玻璃配置；引用或碎片缺失时沿用 Profile。")]
            public UIBarDebrisFeedbackProfile layerBreakProfile;
            /// <summary>
            /// When false, UpdateBar never emits debris on its own, but EmitDebris and
            /// PlayBreakFeedback still work when called directly.
            /// </summary>
            public bool automaticOnDecrease = true;
        }
        [SerializeField] UIBarDebrisFeedbackSettings debrisFeedback = new UIBarDebrisFeedbackSettings();

        // ==================== Shield 护盾分段 ====================
        [SerializeField] bool enableShieldSegment = false;
        /// <summary>只在自动创建护盾条时使用的备份颜色；绑定 POBPrefabConfig 后由配置实时决定。</summary>
        static readonly Color DefaultShieldColor = new Color(0.15f, 0.40f, 1.00f, 1f);
        [SerializeField] bool autoCreateShieldImage = true;
        [SerializeField] Image shieldFillImage;

        /// <summary>
        /// A colour passed to SetShieldEnabled wins; otherwise the current POBPrefabConfig's shield
        /// colour is used, and DefaultShieldColor only when no config exists.
        /// </summary>
        Color CurrentShieldColor
        {
            get
            {
                if (shieldColorOverride.HasValue) return shieldColorOverride.Value;
                var config = ConfigInitSingleton<POBPrefabConfig>.Current;
                return config ? config.EntityShieldBarColor : DefaultShieldColor;
            }
        }

        Tweener frontBarTween;
        Tweener delayBarTween;
        /// <summary>
        /// Fraction shown after the last update, compared with the new one to decide rise or fall;
        /// +Infinity marks "nothing shown yet".
        /// </summary>
        float previousPercentage;

        // 护盾状态
        float currentShieldValue = 0f;
        /// <summary>
        /// Last values given to UpdateBar or SyncBarImmediate; the shield methods recompute the
        /// fraction from these.
        /// </summary>
        float storedCurrentValue;
        float storedMinValue;
        float storedMaxValue;
        bool hasStoredBarInput;
        /// <summary>
        /// Last shield value, kept so UpdateShield only snaps the bars when the shield really
        /// changed.
        /// </summary>
        float previousShieldValue;
        bool hasStoredShieldValue;

        System.Nullable<Color> shieldColorOverride;

        // 运行时材质实例（避免多个 POBProgressBar 共用一个材质导致 DOKill / 数值互相干扰）
        Material frontBarMaterialInstance;

        Tweener visibilityTween;
        /// <summary>
        /// Reused particle Images, filled once by InitializeDebrisFeedback and cycled through with
        /// nextDebrisIndex.
        /// </summary>
        Image[] debrisPool;
        int nextDebrisIndex;
        /// <summary>
        /// Realtime clock value before which debris bursts wait; a burst sets it to now plus the
        /// profile's EmissionInterval.
        /// </summary>
        float nextDebrisEmissionTime;
        /// <summary>
        /// Damage fraction (0..1) and bar range gathered from small drops until they cross the
        /// profile threshold or the cooldown ends.
        /// </summary>
        float pendingDebrisDamage;
        UIBarDebrisRange pendingDebrisRange;
        Tween pendingDebrisTween, impactTween;
        /// <summary>
        /// anchoredPosition taken when a shake starts, put back when the shake ends or is cleared,
        /// so repeated shakes never drift the bar.
        /// </summary>
        Vector2 impactBasePosition;
        bool visible;

        void Awake()
        {
            Init();
            SetVisible(false);
        }

        /// <summary>
        /// Resets the input and shield flags because a pooled or rebound bar must not keep the last
        /// entity's values; +Infinity makes the next change count as a drop.
        /// </summary>
        void OnEnable()
        {
            // 绑定（重绑 Prefab）可能把上一个引用类型里残留的护盾状态带过来。
            // 进入 Prefab 模式时血条保持隐藏；绑定成功后由新的实体数据打开。
            previousPercentage = float.PositiveInfinity;
            currentShieldValue = 0f;
            hasStoredBarInput = false;
            previousShieldValue = 0f;
            hasStoredShieldValue = false;
            if (shieldFillImage)
                shieldFillImage.gameObject.SetActive(false);

            if (bg)
                bg.color = BGColor;
            // Visibility is set directly here without a fade, and the visible flag is matched so
            // the next SetVisible call compares against the real state.
            canvasGroup.alpha = hideOnEnable ? 0 : 1;
            visible = !hideOnEnable;
            ClearDebrisFeedback();
            // Builds the debris pool only on its first run; later calls return at once because
            // debrisPool is already set.
            InitializeDebrisFeedback();
        }

        void OnDisable()
        {
            // Skips tween cleanup in edit mode.
            if (!Application.isPlaying)
                return;
            frontBarTween?.Kill();
            delayBarTween?.Kill();
            KillVisibilityTween();
            ClearDebrisFeedback();
        }

        void OnDestroy()
        {
            KillVisibilityTween();
            frontBarTween?.Kill();
            delayBarTween?.Kill();
            ClearDebrisFeedback();
            if (frontBarMaterialInstance)
            {
                frontBarMaterialInstance.DOKill();
                Destroy(frontBarMaterialInstance);
                frontBarMaterialInstance = null;
            }
        }

        /// <summary>
        /// Needs frontBar assigned, since its material and fill are used without a null check.
        /// </summary>
        void Init()
        {
            canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            increaseFB?.Initialization();
            decreaseFB?.Initialization();
            // 实例化材质，避免改动共享材质后影响同材质的其他 UI 进度条
            if (frontBar.material)
            {
                // Gives this bar its own copy of the material so _FillAmount tweens in MatOnMax
                // and ResetMat affect only this instance; OnDestroy destroys the copy.
                frontBarMaterialInstance = Instantiate(frontBar.material);
                frontBar.material = frontBarMaterialInstance;
            }

            // Fill mode needs Filled image types for fillAmount to show; Scale mode leaves the
            // image types as they are.
            switch (updateMode)
            {
                case ProgressBarUpdateMode.FillAmount:
                    frontBar.type = Image.Type.Filled;
                    if (delayBar)
                        delayBar.type = Image.Type.Filled;
                    break;
            }
            frontBar.fillAmount = 1;

            // 初始化护盾 Image
            if (enableShieldSegment && shieldFillImage)
            {
                RefreshShieldColor();
                if (updateMode == ProgressBarUpdateMode.FillAmount)
                {
                    shieldFillImage.type = Image.Type.Filled;
                }
                shieldFillImage.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Inputs are compared with Mathf.Approximately, so tiny float noise from repeated pushes
        /// of the same data counts as unchanged.
        /// </summary>
        bool HasBarInputChanged(float currentValue, float minValue, float maxValue)
        {
            if (!hasStoredBarInput) return true;
            return !Mathf.Approximately(currentValue, storedCurrentValue) ||
                   !Mathf.Approximately(minValue, storedMinValue) ||
                   !Mathf.Approximately(maxValue, storedMaxValue);
        }

        /// <summary>
        /// True only after some input has been stored and max is above min; for example, min 0 and
        /// max 0 give an invalid bar that is drawn empty.
        /// </summary>
        bool HasValidBarInput() => hasStoredBarInput && storedMaxValue > storedMinValue;

        /// <summary>
        /// Text updates even in the early exits. An invalid range clears debris and empties both
        /// bars. An unchanged input stops before events and feedback. The first valid input after a
        /// reset snaps instead of tweening, and only later changes tween and may emit debris.
        /// </summary>
        public void UpdateBar(float currentValue, float minValue, float maxValue)
        {
            if (!Application.isPlaying)
                return;
            UpdateText(currentValue, maxValue);

            // True when no valid input was stored before this call, such as after enable,
            // rebinding or an empty range, which selects the snap branch.
            bool hadValidBarInput = !HasValidBarInput();
            bool barInputChanged = HasBarInputChanged(currentValue, minValue, maxValue);
            storedCurrentValue = currentValue;
            storedMinValue = minValue;
            storedMaxValue = maxValue;
            hasStoredBarInput = true;

            if (!HasValidBarInput())
            {
                ResetPendingDebris();
                ApplyBarValueImmediate(frontBar, 0f);
                ApplyBarValueImmediate(delayBar, 0f);
                if (shieldFillImage)
                    shieldFillImage.gameObject.SetActive(false);
                previousPercentage = 0f;
                return;
            }

            // 血条以 HP 为唯一基准：先算 HP 百分比
            float percentage = CalculateHealthPercentage();


            // 同一份输入绑定到 Inspector/Editor/Prefab 后可能重复调用；重复入口不得触发拉伸、闪烁、消耗碎屑或音效。
            if (!barInputChanged)
                return;

            // Runs before the snap branch, so on the first input after a reset previousPercentage
            // is still +Infinity: the max events cannot fire, while the zero-background event can.
            TriggerEventsByValue(currentValue, maxValue);
            // For example, going from 0.6 to 0.4 is not increasing, so the debris check and
            // decrease feedback run; an equal fraction is also treated as not increasing by
            // UpdateBarColorAndTween.
            bool isIncreasing = percentage > previousPercentage;

            if (hadValidBarInput)
            {
                ResetPendingDebris();
                ApplyBarValueImmediate(frontBar, percentage);
                ApplyBarValueImmediate(delayBar, percentage);
                if (percentage < 1f)
                    SetVisible(true);
                if (enableShieldSegment)
                    RefreshShieldVisual();
                previousPercentage = percentage;
                return;
            }

            // A heal drops any queued debris so it cannot burst after the bar has already
            // refilled.
            if (isIncreasing)
                ResetPendingDebris();

            if (!isIncreasing && percentage < previousPercentage)
            {
                var feedback = debrisFeedback;
                // Reads the settings into a local so the pattern match checks both flags on one
                // reference; for example, a drop from 0.6 to 0.4 emits the range between them with
                // damage 0.2.
                if (feedback is { enabled: true, automaticOnDecrease: true })
                    EmitDebris(UIBarDebrisRange.Between(previousPercentage, percentage),
                               previousPercentage - percentage);
            }

            UpdateBarColorAndTween(percentage, isIncreasing);

            // 如果启用护盾，则更新护盾段
            if (enableShieldSegment)
            {
                RefreshShieldVisual();
            }

            previousPercentage = percentage;
        }

        /// <summary>
        /// Layer breaks and immediate calls burst at once, with earlier pending loss merged in.
        /// Other drops add to the pending batch and burst only after passing the profile's
        /// DamageThreshold and the emission cooldown. When debris is unavailable, the pending batch
        /// is discarded.
        /// </summary>
        internal void EmitDebris(UIBarDebrisRange range, float damageFraction,
                                 int brokenLayerCount = 0, bool immediate = false)
        {
            if (!CanEmitDebris(out var profile))
            {
                ResetPendingDebris();
                return;
            }
            if (!range.HasArea || damageFraction <= 0f)
                return;

            if (brokenLayerCount > 0 || immediate)
            {
                // The layer-break profile is used only if it has a sprite at index 0; otherwise
                // the normal profile stays.
                if (brokenLayerCount > 0 && debrisFeedback.layerBreakProfile
                    && debrisFeedback.layerBreakProfile.GetParticleSprite(0))
                    profile = debrisFeedback.layerBreakProfile;
                range = range.IncludeEarlierLoss(pendingDebrisRange);
                ResetPendingDebris();
                EmitDebrisBurst(range, damageFraction, brokenLayerCount, profile);
                return;
            }

            // Clamped so many small hits can never add up past a full bar; for example, pending
            // 0.8 plus 0.5 stores 1.
            pendingDebrisDamage = Mathf.Clamp01(pendingDebrisDamage + damageFraction);
            // 碎屑保留损失第一次出现的位置，不能因为后续座位损伤而滑动。
            pendingDebrisRange = range.IncludeEarlierLoss(pendingDebrisRange);
            if (pendingDebrisDamage < profile.DamageThreshold)
                return;

            // Measured in unscaled real time, so pauses or time scale do not stretch it; for
            // example, next emission at 10.3 s and now 10.1 s leaves 0.2 s to wait.
            float remainingCooldown = nextDebrisEmissionTime - Time.realtimeSinceStartup;
            if (remainingCooldown > 0f)
            {
                // ??= keeps a single scheduled flush; further drops during the wait only grow the
                // pending batch that it will emit.
                pendingDebrisTween ??= DOTween.Sequence().SetUpdate(true)
                    .AppendInterval(remainingCooldown)
                    .AppendCallback(FlushPendingDebris);
                return;
            }
            FlushPendingDebris();
        }

        /// <summary>
        /// Shakes the bar sideways with DOPunchAnchorPos (6 vibrations, elasticity 0.25) and
        /// ignores new requests while a shake is still active. Breaking shakes use the layer-break
        /// profile whenever one is assigned, and a strength of zero or less skips the shake.
        /// </summary>
        internal void PlayImpactFeedback(bool breaking = false)
        {
            if (!CanEmitDebris(out var profile) || transform is not RectTransform rect)
                return;
            if (impactTween != null && impactTween.IsActive()) return;
            if (breaking && debrisFeedback.layerBreakProfile)
                profile = debrisFeedback.layerBreakProfile;
            if (profile.ImpactStrength <= 0f)
                return;
            impactBasePosition = rect.anchoredPosition;
            impactTween = rect.DOPunchAnchorPos(
                                  new Vector2(profile.ImpactStrength, 0f),
                                  profile.ImpactDuration, 6, 0.25f)
                             .SetUpdate(profile.UseUnscaledTime)
                             .OnComplete(() =>
                             {
                                 rect.anchoredPosition = impactBasePosition;
                                 impactTween = null;
                             });
        }

        /// <summary>
        /// Clears any running debris first, then treats the whole bar (1 to 0) as one broken layer
        /// so the immediate path runs, and ends with a breaking shake.
        /// </summary>
        internal void PlayBreakFeedback()
        {
            ClearDebrisFeedback();
            EmitDebris(UIBarDebrisRange.Between(1f, 0f), 1f, 1);
            PlayImpactFeedback(true);
        }

        void ClearImpactFeedback()
        {
            if (impactTween == null) return;
            impactTween.Kill();
            impactTween = null;
            if (transform is RectTransform rect)
                rect.anchoredPosition = impactBasePosition;
        }

        /// <summary>
        /// The profile is written even when false is returned; callers use it only after a true
        /// result.
        /// </summary>
        bool CanEmitDebris(out UIBarDebrisFeedbackProfile profile)
        {
            profile = debrisFeedback?.profile;
            return isActiveAndEnabled && debrisFeedback is { enabled: true }
                                      && profile && frontBar;
        }

        /// <summary>
        /// Copies and clears the pending batch before bursting, so a burst never sees its own batch
        /// again. Threshold and availability are checked again because settings may have changed
        /// during the wait.
        /// </summary>
        void FlushPendingDebris()
        {
            float damage = pendingDebrisDamage;
            var range = pendingDebrisRange;
            ResetPendingDebris();
            if (CanEmitDebris(out var profile) && damage > 0f && damage >= profile.DamageThreshold)
                EmitDebrisBurst(range, damage, 0, profile);
        }

        void ResetPendingDebris()
        {
            pendingDebrisTween?.Kill();
            pendingDebrisTween = null;
            pendingDebrisDamage = 0f;
            pendingDebrisRange = default;
        }

        /// <summary>
        /// The cooldown always comes from the main profile, while count, looks and motion come from
        /// the profile passed in. The burst size is capped at the pool length, and each particle is
        /// set up again from scratch.
        /// </summary>
        void EmitDebrisBurst(UIBarDebrisRange range, float damageFraction,
                             int brokenLayerCount, UIBarDebrisFeedbackProfile profile)
        {
            InitializeDebrisFeedback();
            if (debrisPool == null || debrisPool.Length == 0 || !debrisFeedback.effectsRoot)
                return;
            nextDebrisEmissionTime = Time.realtimeSinceStartup
                                     + debrisFeedback.profile.EmissionInterval;

            int count = Mathf.Min(profile.CalculateBurstCount(damageFraction, brokenLayerCount),
                                  debrisPool.Length);
            var root = debrisFeedback.effectsRoot;
            // Particles are anchored at the root's pivot, so this offset moves them to the root's
            // vertical middle; for example, pivot.y 0 and height 20 give y = 10.
            float y = (0.5f - root.pivot.y) * root.rect.height;
            // If either vertical-distance endpoint is positive, the particle slows down while
            // moving up; otherwise it speeds up like a fall.
            var falling = Mathf.Max(profile.VerticalDistance.x,
                                    profile.VerticalDistance.y) > 0f
                              ? Ease.OutQuad : Ease.InQuad;

            for (int i = 0; i < count; i++)
            {
                // Cycles the pool as a ring, so large bursts reuse the oldest particles; their
                // running tweens are killed next before they are reused.
                var particle = debrisPool[nextDebrisIndex++ % debrisPool.Length];
                if (!particle)
                    continue;

                particle.DOKill(false);
                var rect = particle.rectTransform;
                rect.DOKill(false);

                particle.sprite = profile.GetParticleSprite(i);
                particle.material = profile.ParticleMaterial;
                particle.type = Image.Type.Simple;
                rect.sizeDelta = profile.ParticleSize;
                particle.gameObject.SetActive(true);

                // Uses the front bar's current colour so the particles match the bar, then scales
                // alpha by a random factor.
                var color = frontBar.color * profile.Tint;
                color.a *= RandomRange(profile.Alpha);
                particle.color = color;

                rect.anchoredPosition = new Vector2(
                    range.SampleSpawnX(i, count, root.rect.width, root.pivot.x,
                                       RandomRange(profile.SpawnXOffset)),
                    y + RandomRange(profile.SpawnYOffset));
                rect.localRotation = Quaternion.Euler(0f, 0f, RandomRange(profile.StartRotation));
                rect.localScale = new Vector3(RandomRange(profile.ScaleX),
                                              RandomRange(profile.ScaleY), 1f);

                var offset = new Vector2(RandomRange(profile.HorizontalDistance),
                                         RandomRange(profile.VerticalDistance));
                var target = rect.anchoredPosition + offset;
                // Floored at 0.01 s so a zero or negative duration range still gives a valid
                // tween.
                float duration = Mathf.Max(0.01f, RandomRange(profile.Duration));

                // With a launch height, the particle first rises to an apex a quarter of the way
                // across, then falls to the target in the rest of the duration. SetTarget lets
                // rect.DOKill stop the whole sequence.
                if (Mathf.Max(profile.LaunchHeight.x, profile.LaunchHeight.y) > 0f)
                {
                    var apex = rect.anchoredPosition + new Vector2(
                                   (target.x - rect.anchoredPosition.x) * 0.25f,
                                   Mathf.Max(0f, RandomRange(profile.LaunchHeight)));
                    float launchDuration = duration * profile.LaunchDurationFraction;
                    DOTween.Sequence().SetTarget(rect).SetUpdate(profile.UseUnscaledTime)
                        .Append(rect.DOAnchorPos(apex, launchDuration, false).SetEase(Ease.OutQuad))
                        .Append(rect.DOAnchorPos(target, duration - launchDuration, false)
                                    .SetEase(Ease.InQuad));
                }
                else
                {
                    rect.DOAnchorPos(target, duration, false).SetEase(falling)
                        .SetUpdate(profile.UseUnscaledTime);
                }

                rect.DORotate(new Vector3(0f, 0f, RandomRange(profile.RotationDelta)),
                              duration, RotateMode.FastBeyond360)
                    .SetRelative()
                    .SetUpdate(profile.UseUnscaledTime);

                // For example, duration 1 and FadeStartNormalizedTime 0.6 hold full alpha for 0.6
                // s and fade over 0.4 s. The particle is then deactivated so it is ready for
                // reuse.
                float fadeStart = profile.FadeStartNormalizedTime;
                particle.DOFade(0f, duration * (1f - fadeStart)).SetDelay(duration * fadeStart)
                        .SetUpdate(profile.UseUnscaledTime)
                        .OnComplete(() => particle.gameObject.SetActive(false));
            }
        }

        /// <summary>
        /// Stops the shake, pending batch and all particle tweens and resets the cooldown. The pool
        /// itself is kept, so later bursts reuse it.
        /// </summary>
        internal void ClearDebrisFeedback()
        {
            ClearImpactFeedback();
            ResetPendingDebris();
            nextDebrisEmissionTime = 0f;
            if (debrisPool == null)
                return;
            foreach (var particle in debrisPool)
            {
                if (!particle)
                    continue;
                particle.DOKill(false);
                particle.rectTransform.DOKill(false);
                particle.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs once per component, because a built pool returns at once; it also needs the
        /// settings enabled, a profile and frontBar.
        /// </summary>
        void InitializeDebrisFeedback()
        {
            var profile = debrisFeedback?.profile;
            if (debrisPool != null || debrisFeedback == null || !debrisFeedback.enabled
                || !profile || !frontBar)
                return;

            var root = debrisFeedback.effectsRoot;
            if (!root)
            {
                // The generated root copies the front bar's anchors, position, size and pivot, so
                // particle coordinates line up with the bar. It is placed last among its siblings
                // so it draws on top.
                var rootObject = new GameObject("DebrisFeedback", typeof(RectTransform))
                {
                    layer = gameObject.layer
                };
                root = rootObject.GetComponent<RectTransform>();
                var bar = frontBar.rectTransform;
                root.SetParent(bar.parent ? bar.parent : transform, false);
                root.anchorMin = bar.anchorMin;
                root.anchorMax = bar.anchorMax;
                root.anchoredPosition = bar.anchoredPosition;
                root.sizeDelta = bar.sizeDelta;
                root.pivot = bar.pivot;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one;
                root.SetAsLastSibling();
                debrisFeedback.effectsRoot = root;
            }

            if (debrisFeedback.drawAboveBarCanvas)
            {
                var sourceCanvas = frontBar.canvas;
                // Walks up to the nearest canvas that is a root or overrides sorting, because that
                // canvas decides where the bar is drawn.
                while (sourceCanvas && !sourceCanvas.isRootCanvas
                                    && !sourceCanvas.overrideSorting)
                    sourceCanvas = sourceCanvas.transform.parent
                                       .GetComponentInParent<Canvas>();
                if (sourceCanvas)
                {
                    root.gameObject.layer = sourceCanvas.gameObject.layer;
                    var debrisCanvas = root.GetComponent<Canvas>();
                    if (!debrisCanvas)
                        debrisCanvas = root.gameObject.AddComponent<Canvas>();
                    debrisCanvas.overrideSorting = true;
                    debrisCanvas.sortingLayerID = sourceCanvas.sortingLayerID;
                    // Sorts one above that canvas and is capped at short.MaxValue, which is 32767;
                    // maskable is also turned off later, so the bar's mask does not clip the
                    // particles.
                    debrisCanvas.sortingOrder = Mathf.Min(short.MaxValue,
                                                          sourceCanvas.sortingOrder + 1);
                }
            }

            // Sized for the larger of the two profiles so a layer-break burst can use as many
            // particles as its profile allows.
            int requiredCount = Mathf.Max(profile.PoolSize,
                                          debrisFeedback.layerBreakProfile
                                              ? debrisFeedback.layerBreakProfile.PoolSize
                                              : 0);
            debrisPool = new Image[requiredCount];
            int index = 0;
            // Existing Image children of the root are reused first, and only the rest are created,
            // named Debris_00, Debris_01 and so on.
            for (int i = 0; i < root.childCount && index < requiredCount; i++)
            {
                var existing = root.GetChild(i).GetComponent<Image>();
                if (existing)
                    debrisPool[index++] = existing;
            }
            while (index < requiredCount)
            {
                var particleObject = new GameObject($"Debris_{index:00}", typeof(RectTransform),
                                                    typeof(CanvasRenderer), typeof(Image));
                particleObject.layer = root.gameObject.layer;
                particleObject.GetComponent<RectTransform>().SetParent(root, false);
                debrisPool[index++] = particleObject.GetComponent<Image>();
            }

            foreach (var particle in debrisPool)
            {
                if (!particle)
                    continue;
                var rect = particle.rectTransform;
                particle.gameObject.layer = root.gameObject.layer;
                rect.anchorMin = root.pivot;
                rect.anchorMax = root.pivot;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = profile.ParticleSize;
                particle.raycastTarget = false;
                particle.maskable = !debrisFeedback.drawAboveBarCanvas;
                particle.material = null;
                particle.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Orders the two ends first, so a range written as (5, -3) is drawn from -3 to 5; the
        /// float overload of Random.Range includes both ends.
        /// </summary>
        static float RandomRange(Vector2 range)
        {
            return UnityEngine.Random.Range(Mathf.Min(range.x, range.y),
                                            Mathf.Max(range.x, range.y));
        }

        /// <summary>HP 或护盾在恢复/绑定等非战斗语境发生大跳变时使用，避免把状态切换误报为伤害。</summary>
        public void SyncBarImmediate(float currentValue, float minValue, float maxValue)
        {
            if (!Application.isPlaying)
                return;
            ClearImpactFeedback();
            ResetPendingDebris();

            UpdateText(currentValue, maxValue);
            storedCurrentValue = currentValue;
            storedMinValue = minValue;
            storedMaxValue = maxValue;
            hasStoredBarInput = true;

            if (!HasValidBarInput())
            {
                ApplyBarValueImmediate(frontBar, 0f);
                ApplyBarValueImmediate(delayBar, 0f);
                if (shieldFillImage)
                    shieldFillImage.gameObject.SetActive(false);
                previousPercentage = 0f;
                return;
            }

            float percentage = CalculateHealthPercentage();
            ApplyBarValueImmediate(frontBar, percentage);
            ApplyBarValueImmediate(delayBar, percentage);
            if (percentage < 1f)
                SetVisible(true);
            if (enableShieldSegment)
                RefreshShieldVisual();
            previousPercentage = percentage;
        }

        /// <summary>切换实体目标后沿用显示，防止旧实体的碎屑/动画跨对象播放。</summary>
        internal void ResetFeedbackForBinding()
        {
            ClearDebrisFeedback();
            hasStoredBarInput = false;
            previousPercentage = float.PositiveInfinity;
        }

        void UpdateText(float currentValue, float maxValue)
        {
            if (!text)
                return;
            // F0 rounds to whole numbers, so 72.6 and 100 show as "73 / 100".
            text.text = $"{currentValue:F0} / {maxValue:F0}";
        }

        /// <summary>
        /// The front bar always tweens to the target after its own delay. The delay bar takes the
        /// rise or fall colour and waits its own delay. A rise plays increaseFB; any other change
        /// shows the bar, may reset the material and plays decreaseFB.
        /// </summary>
        void UpdateBarColorAndTween(float currentPercentage, bool isIncreasing)
        {
            float bumpDuration = isIncreasing ? frontIncreaseDelay : frontDecreaseDelay;
            Color barColor = isIncreasing ? increaseColor : decreaseColor;
            UpdateTween(frontBar, currentPercentage, bumpDuration);

            if (delayBar)
            {
                delayBar.color = barColor;

                float duration = isIncreasing ? increaseDelay : decreaseDelay;

                UpdateTween(delayBar, currentPercentage, duration);
            }

            if (isIncreasing)
            {
                increaseFB?.PlayFeedbacks();
            }
            else
            {
                if (currentPercentage < 1)
                    SetVisible(true);

                if (resetMatOnDecrease)
                    ResetMat();

                decreaseFB?.PlayFeedbacks();
            }
        }

        /// <summary>
        /// Tweens the bar to the percentage over tweenDuration after the given delay, replacing
        /// the bar's running tween; scale mode tweens the X scale, fill mode the fill amount.
        /// </summary>
        void UpdateTween(Image bar, float percentage, float delay)
        {
            StopBarTween(bar);
            Tweener tween = updateMode == ProgressBarUpdateMode.Scale
                ? bar.transform.DOScaleX(percentage, tweenDuration)
                : bar.DOFillAmount(percentage, tweenDuration);
            tween.SetDelay(delay).SetUpdate(unScaleTime);
            if (bar == frontBar) frontBarTween = tween;
            else delayBarTween = tween;
        }

        /// <summary>
        /// The max events fire when current is approximately max and previousPercentage is below
        /// maxValue; +Infinity right after a reset blocks them. The zero event needs bg assigned
        /// whenever setBGOnZero is on.
        /// </summary>
        void TriggerEventsByValue(float currentValue, float maxValue)
        {
            if (Mathf.Approximately(currentValue, maxValue) && previousPercentage < maxValue)
            {
                if (hideOnMax)
                    SetVisible(false);

                if (maxMat)
                    MatOnMax();
                if (resetMatOnMax)
                    ResetMat();
            }

            if (currentValue <= 0 && previousPercentage > 0 && setBGOnZero)
            {
                bg.color = bgZeroColor;
            }
        }

        /// <summary>
        /// Only frontBar and delayBar have tracked tweens; any other Image, such as the shield
        /// fill, matches neither and nothing is killed.
        /// </summary>
        void StopBarTween(Image bar)
        {
            if (bar == frontBar)
            {
                frontBarTween?.Kill();
                frontBarTween = null;
            }
            else if (bar == delayBar)
            {
                delayBarTween?.Kill();
                delayBarTween = null;
            }
        }

        /// <summary>
        /// Kills that bar's tween first so a running tween cannot overwrite the snapped value.
        /// Scale mode sets the whole localScale to (p, 1, 1).
        /// </summary>
        void ApplyBarValueImmediate(Image bar, float percentage)
        {
            if (!bar)
                return;

            StopBarTween(bar);

            if (updateMode == ProgressBarUpdateMode.Scale)
                bar.transform.localScale = new Vector3(percentage, 1f, 1f);
            else
                bar.fillAmount = percentage;
        }

        /// <summary>
        /// The flag is updated before the canvasGroup check, so repeated calls with the same value
        /// return early. SetLink kills the fade if the GameObject is destroyed, and OnKill clears
        /// the stored reference.
        /// </summary>
        public void SetVisible(bool value)
        {
            if (visible == value)
                return;
            visible = value;

            float targetAlpha = value ? 1f : 0f;

            if (!canvasGroup)
                return;

            KillVisibilityTween();
            visibilityTween = canvasGroup
                .DOFade(targetAlpha, tweenDuration)
                .SetEase(Ease.OutSine)
                .SetUpdate(unScaleTime)
                .SetLink(gameObject, LinkBehaviour.KillOnDestroy)
                .OnKill(() => visibilityTween = null);
        }

        /// <summary>
        /// Also kills every other tween aimed at the CanvasGroup, not only the stored fade.
        /// </summary>
        void KillVisibilityTween()
        {
            visibilityTween?.Kill();
            visibilityTween = null;
            if (canvasGroup)
                canvasGroup.DOKill();
        }

        /// <summary>
        /// After one tweenDuration delay, tweens the material's _FillAmount to 0 and the background
        /// to BGMaxColor over tweenDuration, in unscaled time.
        /// </summary>
        public void MatOnMax()
        {
            // 进度条拉满
            if (frontBarMaterialInstance)
            {
                frontBarMaterialInstance.DOFloat(0f, "_FillAmount", tweenDuration)
                                        .SetUpdate(true).SetEase(Ease.OutSine)
                                        .SetDelay(tweenDuration);
            }
            // 背景颜色脉冲
            bg.DOColor(BGMaxColor, tweenDuration).SetUpdate(true).SetEase(Ease.OutSine)
              .SetDelay(tweenDuration);
        }

        /// <summary>
        /// Kills earlier background and material tweens. If the background is not already BGColor,
        /// it tweens _FillAmount back to 0.7 (when the shader has it) and the background back to
        /// BGColor.
        /// </summary>
        public void ResetMat()
        {
            bg.DOKill();
            frontBarMaterialInstance?.DOKill();
            if (!bg || bg.color == BGColor)
                return;
            if (frontBarMaterialInstance && frontBarMaterialInstance.HasFloat("_FillAmount"))
                frontBarMaterialInstance
                    .DOFloat(0.7f, "_FillAmount", tweenDuration)
                    .SetUpdate(true).SetEase(Ease.OutSine);
            bg.DOColor(BGColor, tweenDuration).SetUpdate(true).SetEase(Ease.OutSine);
        }

        // 计算血条占比：血条以 HP 为基准 + 护盾前置段按 maxRange 比例折算
        float CalculateHealthPercentage()
        {
            return CalculateHealthPercentage(storedCurrentValue, storedMinValue,
                                             storedMaxValue, currentShieldValue,
                                             enableShieldSegment);
        }

        /// <summary>
        /// Without a positive shield, the result is (current - min) / (max - min), clamped. With a
        /// shield, the denominator grows to fit HP plus shield: min 0, max 100, current 80, shield
        /// 40 gives 80 / 120 = 0.667. Current at or below min returns 0.
        /// </summary>
        static float CalculateHealthPercentage(float currentValue, float minValue,
                                               float maxValue, float shieldValue,
                                               bool shieldEnabled)
        {
            float totalRange = maxValue - minValue;
            if (totalRange <= 0f)
                return 0f;

            if (!shieldEnabled || shieldValue <= 0)
                return Mathf.Clamp01((currentValue - minValue) / totalRange);

            // 护盾扩展 maxRange：HP 装进"原 max - min"中，护盾占剩余比例
            float expandedRange = Mathf.Max(maxValue, currentValue + shieldValue) - minValue;
            float healthPercentage = Mathf.Clamp01((currentValue - minValue) / expandedRange);
            // HP≤0（濒死/死亡） → 不显示红条，留给玩家视觉反馈
            if (currentValue <= minValue)
                return 0f;
            return healthPercentage;
        }

        /// <summary>外部脚本通过此方法传入当前护盾数值（用于绘制 / 自定义逻辑）。</summary>
        public void UpdateShield(float currentShield)
        {
            if (!enableShieldSegment)
                return;

            currentShieldValue = Mathf.Max(0f, currentShield);

            bool shieldChanged = !hasStoredShieldValue
                                 || !Mathf.Approximately(currentShieldValue, previousShieldValue);
            previousShieldValue = currentShieldValue;
            hasStoredShieldValue = true;

            // Prefab/绑定先于 HealthData 分发，这时不能把 0 当成已知的空血数据。
            if (!HasValidBarInput())
            {
                if (shieldFillImage)
                    shieldFillImage.gameObject.SetActive(false);
                return;
            }

            // 护盾变化会扩展 HP 血条的总分母：同步调层 HP 进度与护盾段，避免出现负区域或条间空隙
            float percentage = CalculateHealthPercentage();
            if (shieldChanged)
            {
                ResetPendingDebris();
                ApplyBarValueImmediate(frontBar, percentage);
                ApplyBarValueImmediate(delayBar, percentage);
                previousPercentage = percentage;
            }

            if (currentShieldValue > 0)
                SetVisible(true);
            RefreshShieldVisual();
        }

        /// <summary>
        /// The shield fill runs from min to HP plus shield over the same widened range: min 0, max
        /// 100, current 50, shield 20 gives 70 / 100 = 0.7, while the front bar shows 0.5. The
        /// front bar drawn on top leaves only the shield part visible.
        /// </summary>
        void RefreshShieldVisual()
        {
            if (!HasValidBarInput())
            {
                if (shieldFillImage)
                    shieldFillImage.gameObject.SetActive(false);
                return;
            }

            if (currentShieldValue <= 0)
            {
                if (shieldFillImage)
                    shieldFillImage.gameObject.SetActive(false);
                return;
            }

            if (!shieldFillImage && autoCreateShieldImage)
                CreateShieldImage();

            if (!shieldFillImage)
                return;

            shieldFillImage.gameObject.SetActive(true);

            float totalRange = Mathf.Max(storedMaxValue, storedCurrentValue + currentShieldValue)
                               - storedMinValue;
            if (totalRange <= 0f)
                return;

            float shieldPercentage = Mathf.Clamp01(
                (storedCurrentValue + currentShieldValue - storedMinValue) / totalRange);
            ApplyBarValueImmediate(shieldFillImage, shieldPercentage);
        }

        /// <summary>复制 frontBar 创建护盾段 Image（移除材质避免污染 frontBar 的动效材质）。</summary>
        void CreateShieldImage()
        {
            if (!frontBar || shieldFillImage)
                return;

            // The clone takes frontBar's old sibling index, which pushes frontBar one place later
            // so it draws over the shield fill; the clone also copies frontBar's children.
            GameObject shieldObj = Instantiate(frontBar.gameObject, frontBar.transform.parent);
            shieldObj.name = "ShieldFill";
            int siblingIndex = frontBar.transform.GetSiblingIndex();
            shieldObj.transform.SetSiblingIndex(siblingIndex);

            shieldFillImage = shieldObj.GetComponent<Image>();
            // 不能共享 frontBar 的 _FillAmount DOTween 实例材质（会互相覆盖值）
            shieldFillImage.material = null;
            RefreshShieldColor();

            if (updateMode == ProgressBarUpdateMode.FillAmount)
            {
                shieldFillImage.type = Image.Type.Filled;
            }
            shieldObj.SetActive(false);
        }

        /// <summary>对外暴露：切换护盾显示，并允许覆盖配色（如敌人蓝紫 / 玩家金）。 <c>color</c> 为 <c>null</c> 则保留 Inspector 已配颜色。</summary>
        public void SetShieldEnabled(bool enabled, Color? color = null)
        {
            enableShieldSegment = enabled;
            shieldColorOverride = color;
            RefreshShieldColor();
            if (!enabled)
            {
                currentShieldValue = 0f;
                previousShieldValue = 0f;
                hasStoredShieldValue = false;
                if (shieldFillImage)
                    shieldFillImage.gameObject.SetActive(false);

                // 与 UpdateShield 一样，关闭护盾会改写血条分母；必须同步 HP 血条，否则会留下负段间空隙。
                if (HasValidBarInput())
                {
                    float percentage = CalculateHealthPercentage();
                    ApplyBarValueImmediate(frontBar, percentage);
                    ApplyBarValueImmediate(delayBar, percentage);
                    previousPercentage = percentage;
                }
            }
        }

        /// <summary>
        /// Called whenever the override changes or the shield Image is set up, because
        /// CurrentShieldColor is only read here.
        /// </summary>
        void RefreshShieldColor()
        {
            if (shieldFillImage)
                shieldFillImage.color = CurrentShieldColor;
        }
    }
}
