/*
 * Singleton HUD panel for one tracked boss, showing its name, health bar, stamina bar, shield and
 * buff icons. EnableBossUI sets the active boss. After that, health, stamina and shield calls from
 * any other non-null core are ignored, while a null core is always accepted. Health goes through
 * RefreshBossHealthDisplay, which builds a segment state from raw health, compares it with the
 * last displayed state, then drives the progress bar and BossHealthVisualPresentation. The slide
 * and fade tweens are created once, kept alive, and played forward on enable and backward on
 * disable.
 */
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.BuffSystem;
using TMPro;
using UnityEngine;

namespace DALROVO
{
    public class BossUI : MonoSingleton<BossUI>
    {
        [SerializeField] CanvasGroup bossUI;
        [SerializeField] POBProgressBar bossHealthBar;
        [SerializeField] POBProgressBar bossStaminaBar;
        [SerializeField] TMP_Text entityName;
        [SerializeField] BossHealthVisualPresentation bossHealthVisualPresentation;
        [SerializeField] Transform layout;

        /// <summary>
        /// Binds only the poise feedback, onto the stamina bar; the health argument is passed as
        /// null.
        /// </summary>
        readonly HUDCombatFeedbackBinding combatFeedback = new HUDCombatFeedbackBinding();
        /// <summary>
        /// Buff icons keyed by buff type, then by source core. CoolDownUtilities fills this map,
        /// and ClearBuffUI returns the icons to the pool.
        /// </summary>
        readonly Dictionary<BuffType, Dictionary<CoreSystem.Core, BuffUI>> uiMap = new Dictionary<BuffType, Dictionary<CoreSystem.Core, BuffUI>>();

        Tween posTween;
        Tween bossFadeTween;
        RectTransform bossUITransform;
        CoreSystem.Core activeBossCore;
        /// <summary>
        /// Latest health values received; EnableBossUI and DisableBossUI reset both to zero.
        /// </summary>
        float currentBossHealth;
        float maxBossHealth;
        /// <summary>
        /// When set, the configured threshold is replaced by float.MinValue in
        /// RefreshBossHealthDisplay.
        /// </summary>
        bool forceBossHealthSegmentPreview;
        /// <summary>
        /// The last presented health and segment state, used to classify the next change. When
        /// false, the next refresh has nothing to compare against.
        /// </summary>
        bool hasDisplayedHealthState;
        float displayedHealthValue;
        BossHealthSegmentState displayedHealthState;

        void OnEnable()
        {
            // OnDisable unbinds, so the binding is restored here if a boss is still active.
            if (activeBossCore)
                combatFeedback.Bind(activeBossCore, health: null, poise: bossStaminaBar);
        }

        void OnDisable()
        {
            combatFeedback.Unbind();
        }

        void OnDestroy()
        {
            combatFeedback.Unbind();
        }

        protected override void Awake()
        {
            base.Awake();
            // bossUI must be assigned; the panel starts fully transparent.
            bossUITransform = bossUI.GetComponent<RectTransform>();
            bossUI.alpha = 0;
        }

        public void UpdateBossHealth(CoreSystem.Core bossCore, float currentHealth, float maxHealth)
        {
            // A null core skips the active-boss check.
            if (bossCore != null && activeBossCore != bossCore) return;
            currentBossHealth = currentHealth;
            maxBossHealth = maxHealth;
            RefreshBossHealthDisplay();
        }

        public void UpdateBossStamina(CoreSystem.Core bossCore, float currentStamina, float maxStamina)
        {
            if (bossCore == null)
            {
                UpdateBossStaminaBar(currentStamina, maxStamina);
                return;
            }
            if (activeBossCore != bossCore) return;

            UpdateBossStaminaBar(currentStamina, maxStamina);
        }

        void UpdateBossStaminaBar(float currentStamina, float maxStamina)
        {
            if (!bossStaminaBar) return;

            // A maximum of zero or less hides the stamina bar instead of drawing it.
            bool hasStaminaLimit = maxStamina > 0f;
            bossStaminaBar.gameObject.SetActive(hasStaminaLimit);

            if (!hasStaminaLimit)
                return;

            bossStaminaBar.UpdateBar(currentStamina, 0f, maxStamina);
        }

        void SetBossStaminaVisible(bool visible)
        {
            if (bossStaminaBar)
                bossStaminaBar.gameObject.SetActive(visible);
        }

        public void UpdateBossShield(CoreSystem.Core bossCore, float currentShield, float maxShield)
        {
            if (bossCore != null && activeBossCore != bossCore) return;
            // Shield visual capacity follows Boss max Health, not a separate shield-max value.
            bossHealthBar?.UpdateShield(currentShield);
        }

        public void EnableBossUI(CoreSystem.Core bossCore, string newName)
        {
            // Clears the cached health and the displayed-state flag, so the first health update
            // for this boss is not compared with the previous boss. Stamina stays hidden until an
            // update with a positive maximum arrives.
            activeBossCore = bossCore;
            combatFeedback.Bind(bossCore, health: null, poise: bossStaminaBar);
            entityName.text = newName;
            currentBossHealth = 0f;
            maxBossHealth = 0f;
            forceBossHealthSegmentPreview = false;
            hasDisplayedHealthState = false;
            bossHealthVisualPresentation?.ClearTransientEffects();
            SetBossStaminaVisible(false);
            // The first call creates the tween with auto-kill off so it can be replayed; later
            // calls replay it forward.
            if (posTween == null)
                posTween = bossUITransform.DOAnchorPosY(-50f, .5f).SetUpdate(true).SetAutoKill(false);
            else
                posTween.PlayForward();

            bossHealthBar?.SetShieldEnabled(true);

            if (bossFadeTween == null)
                bossFadeTween = bossUI.DOFade(1f, .5f).SetUpdate(true).SetAutoKill(false);
            else bossFadeTween.PlayForward();
        }

        /// <summary>
        /// Refreshes at once with an immediate sync, but only when something has been shown and the
        /// maximum health is positive.
        /// </summary>
        internal void SetBossHealthSegmentPreviewOverride(bool enabled)
        {
            forceBossHealthSegmentPreview = enabled;
            if (hasDisplayedHealthState && maxBossHealth > 0f)
                RefreshBossHealthDisplay(forceImmediate: true);
        }

        public void DisableBossUI(CoreSystem.Core bossCore)
        {
            if (bossCore != null && activeBossCore != bossCore) return;
            combatFeedback.Unbind();
            activeBossCore = null;
            ClearBuffUI();
            // If zero health was already displayed, the bar snaps to empty; otherwise it animates
            // back to full (1 of 1) before the panel hides.
            bool deathSyncAlreadyPresented = hasDisplayedHealthState && currentBossHealth <= 0f;
            if (deathSyncAlreadyPresented)
                bossHealthBar?.SyncBarImmediate(0f, 0f, 1f);
            else
                bossHealthBar?.UpdateBar(1f, 0f, 1f);
            bossStaminaBar?.UpdateBar(1f, 0f, 1f);
            SetBossStaminaVisible(false);
            bossHealthBar?.UpdateShield(0f);
            currentBossHealth = 0f;
            maxBossHealth = 0f;
            forceBossHealthSegmentPreview = false;
            hasDisplayedHealthState = false;
            // Keep an already-presented death layer-change effect through a
            // pre-cleanup disablement while still cleaning non-death exits.
            if (!deathSyncAlreadyPresented) bossHealthVisualPresentation?.ClearTransientEffects();
            // Plays the slide and fade tweens backwards to hide the panel.
            posTween?.PlayBackwards();
            bossFadeTween?.PlayBackwards();
        }

        public void UpdateBuffUI(Dictionary<BuffType, Dictionary<CoreSystem.Core, BuffHandler>> buffs)
        {
            CoolDownUtilities.UpdateBuffUI(buffs, uiMap, layout);
        }

        void RefreshBossHealthDisplay(bool forceImmediate = false)
        {
            BattleConfig battleConfig = ConfigInitSingleton<BattleConfig>.Current;
            POBProgressBar healthBar = bossHealthBar;
            if (!healthBar) return;

            // With no BattleConfig, both the threshold and the per-segment amount default to 0.
            float threshold = forceBossHealthSegmentPreview
                ? float.MinValue
                : battleConfig?.BossHealthSegmentThreshold ?? 0f;
            float perSegment = battleConfig?.BossHealthPerSegment ?? 0f;
            BossHealthSegmentState segmentSource = BossHealthSegmentCalculator.Calculate(
                currentBossHealth,
                maxBossHealth,
                threshold,
                perSegment);
            // When the calculator reports no segmentation, a plain state is built from raw current
            // and maximum health.
            BossHealthSegmentState state = segmentSource.IsSegmented
                ? segmentSource
                : new BossHealthSegmentState(false, 1, 0, currentBossHealth, maxBossHealth);
            BossHealthVisualTransition transition = BossHealthVisualLogic.Classify(
                hasDisplayedHealthState, forceImmediate, displayedHealthValue,
                displayedHealthState, currentBossHealth, state);
            // True when the display switches between segmented and plain since the last refresh.
            // In the plain branch this forces an immediate sync instead of an animated update.
            bool enteringSegmentRepresentation = hasDisplayedHealthState
                && displayedHealthState.IsSegmented != segmentSource.IsSegmented;

            if (!segmentSource.IsSegmented)
            {
                if (forceImmediate || enteringSegmentRepresentation)
                    healthBar.SyncBarImmediate(currentBossHealth, 0f, maxBossHealth);
                else
                    healthBar.UpdateBar(currentBossHealth, 0f, maxBossHealth);
                bossHealthVisualPresentation?.ApplyState(state, transition);
                StoreDisplayedState(state);
                return;
            }

            // The segment count and capacity both match the last displayed state; if either
            // differs, the bar jumps instead of animating.
            bool representationMatched = displayedHealthState.IsSegmented
                && displayedHealthState.CurrentSegments == segmentSource.CurrentSegments
                && Mathf.Approximately(displayedHealthState.SegmentCapacity,
                    segmentSource.SegmentCapacity);
            bool sync = forceImmediate || !hasDisplayedHealthState || !displayedHealthState.IsSegmented
                || !representationMatched;
            // Layer lost with segments still remaining. The plate updates first, the bar snaps to
            // full capacity, then animates down. For example, with capacity 1000 and 600 left in
            // the new layer, the bar shows 1000/1000 and tweens to 600/1000.
            bool representationEnded = bossHealthVisualPresentation
                && transition.Change == BossHealthVisualChange.LayerLost
                && segmentSource.CurrentSegments > 0;
            if (representationEnded)
            {
                bossHealthVisualPresentation.ApplyState(segmentSource, transition);
                healthBar.SyncBarImmediate(segmentSource.SegmentCapacity, 0f,
                    segmentSource.SegmentCapacity);
                healthBar.UpdateBar(segmentSource.SegmentValue, 0f,
                    segmentSource.SegmentCapacity);
            }
            else if (sync)
                healthBar.SyncBarImmediate(segmentSource.SegmentValue, 0f,
                    segmentSource.SegmentCapacity);
            else
                healthBar.UpdateBar(segmentSource.SegmentValue, 0f,
                    segmentSource.SegmentCapacity);
            // Skipped in the layer-loss path, which has already applied the state.
            if (!representationEnded)
                bossHealthVisualPresentation?.ApplyState(segmentSource, transition);
            StoreDisplayedState(state);
        }

        void StoreDisplayedState(BossHealthSegmentState state)
        {
            hasDisplayedHealthState = true;
            displayedHealthValue = currentBossHealth;
            displayedHealthState = state;
        }

        /// <summary>
        /// Returns every cached icon to the pool, skipping destroyed ones, then empties the map.
        /// </summary>
        void ClearBuffUI()
        {
            foreach (Dictionary<CoreSystem.Core, BuffUI> cache in uiMap.Values)
                foreach (BuffUI ui in cache.Values)
                    if (ui) AssetsSystem.AssetsManager.ReturnObjectToPool(ui.gameObject);
            uiMap.Clear();
        }
    }
}
