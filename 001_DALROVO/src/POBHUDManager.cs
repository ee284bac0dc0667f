/*
 * Drives the in-game HUD. It subscribes to the player's Stats (health, stamina, blood energy,
 * shield) to refresh progress bars, listens for resource-change events to animate counters, and
 * fades the HUD groups in and out. OnEnable binds to Player.Instance and registers the death,
 * input and room-entry handlers. OnDisable and OnDestroy kill the fade tweens and unbind, so no
 * stale stats keep calling back. BindPlayer remembers the bound Stats in registeredPlayerStats, so
 * binding the same Stats twice does nothing, while a different one first detaches the old.
 * Entering a room forces the HUD visible and rewrites the level and difficulty labels.
 */
using System.Collections.Generic;
using DG.Tweening;
using MoreMountains.Feedbacks;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class POBHUDManager : MonoSingleton<POBHUDManager>
    {
        /// <summary>
        /// Fade time in seconds shared by showing and hiding the HUD, the resources layout and the
        /// challenge condition group.
        /// </summary>
        [SerializeField] private float hideDuration = 0.5f;
        /// <summary>
        /// Time in seconds a resource counter takes to count from its shown value to a new target.
        /// </summary>
        [SerializeField] private float lerpDuration = 0.5f;
        [SerializeField] private CanvasGroup hudCanvasGroup;
        [SerializeField] private POBProgressBar healthBar;
        [SerializeField] private POBProgressBar staminaBar;
        [SerializeField] private POBProgressBar bloodEnergyBar;
        [SerializeField] private TMP_Text bloodSample;
        [SerializeField] private TMP_Text coin;
        [SerializeField] private TMP_Text relationship;
        [SerializeField] private TMP_Text forgeToken;
        [SerializeField] private Ease lerpEase;
        [SerializeField] private MMF_Player dashDeniedFeedBacks;
        [SerializeField] private AudioInfo dashDenyAudio;
        [SerializeField] private TMP_Text difficultyText;
        [SerializeField] private TMP_Text conditionText;
        [SerializeField] private CanvasGroup conditionGroup;
        [SerializeField] private TMP_Text levelText;
        [SerializeField] private TMP_Text versionText;

        //UI - Group
        [SerializeField] private CanvasGroup resourcesLayout;
        /// <summary>
        /// Re-read from POBAssets on every access rather than cached.
        /// </summary>
        private static TextConfig textConfig => POBAssets.TextConfig;

        /// <summary>
        /// Only the four resource types added in InitVar have a view, and HandleResource ignores
        /// every other type.
        /// </summary>
        private Dictionary<ResourceType, ResourceView> resources;
        private CoreSystem.Stats registeredPlayerStats;
        private Tweener coinTween;
        private Tweener bloodSampleTween;
        private Tweener relationshipTween;
        private Dictionary<ResourceType, System.Action<int>> resourceHandlers;
        /// <summary>
        /// Tracks the requested visibility, not the current alpha, because it flips as soon as a
        /// fade starts.
        /// </summary>
        private bool hudVisible;
        private readonly HUDCombatFeedbackBinding combatFeedback = new();

        protected override void Awake()
        {
            base.Awake();
            // Builds the resource views and hides the HUD before OnEnable runs, so the handlers
            // registered there find the dictionary ready.
            InitVar();
            
            versionText.text = "POB:" + POBAssetsData.CurrentVersion;
        }

        #region Internal Logic

        private void InitVar()
        {
            // Each view starts with Value 0, so the first resource event counts up from zero.
            resources = new Dictionary<ResourceType, ResourceView>()
            {
                {ResourceType.Coin, new ResourceView { Type = ResourceType.Coin, Text = coin }},
                {ResourceType.BloodSample, new ResourceView { Type = ResourceType.BloodSample, Text = bloodSample }},
                {ResourceType.Relationship, new ResourceView { Type = ResourceType.Relationship, Text = relationship }},
                {ResourceType.ForgeToken, new ResourceView { Type = ResourceType.ForgeToken, Text = forgeToken }},
            };
            
            // The HUD starts transparent with hudVisible false, so the first room entry fades it
            // in.
            hudCanvasGroup.alpha = 0;
            hudVisible = false;

            resourcesLayout.alpha = 0;
            // Child images stop receiving raycasts so the HUD never blocks pointer input.
            // GetComponentsInChildren without includeInactive skips images on inactive children at
            // this point.
            foreach (var image in GetComponentsInChildren<Image>())
            {
                image.raycastTarget = false;
            }
        }

        private void OnEnable()
        {
            // A null or destroyed Player.Instance makes BindPlayer just unbind, so the bars stay
            // empty until BindPlayer is called again.
            BindPlayer(Player.Instance);
            PlayerDeathState.OnPlayerDeath += HideHUD;
            OnPlayerResourceChangeEvent.Register(HandleResource);
            POBInputManager.OnHideHUD += SetHUDVisible;
            POBSceneManager.OnRoomPresentationEnter += HandleEnterRoomWithArc;
            
            // Gives the camera manager the first Canvas found under this HUD.
            CameraManager.Instance.SetUICanvas(GetComponentInChildren<Canvas>());
        }

        private void OnDisable()
        {
            // Tweens are killed before unbinding so no fade keeps running on a disabled HUD.
            KillHudFadeTweens();
            UnbindPlayerStats();
            PlayerDeathState.OnPlayerDeath -= HideHUD;
            OnPlayerResourceChangeEvent.Unregister(HandleResource);
            POBInputManager.OnHideHUD -= SetHUDVisible;
            POBSceneManager.OnRoomPresentationEnter -= HandleEnterRoomWithArc;
        }

        private void OnDestroy()
        {
            KillHudFadeTweens();
            UnbindPlayerStats();
        }
        #endregion

        #region Stat Callback

        /// <summary>
        /// Attaches the HUD to a player's Stats and combat feedback, then pushes the current values
        /// so the bars are right without waiting for a change.
        /// </summary>
        public void BindPlayer(Player player)
        {
            // Unity's bool conversion treats a destroyed Player as false, so a dead reference
            // counts as no stats.
            var stats = player ? player.Stats : null;
            if (stats == null)
            {
                UnbindPlayerStats();
                return;
            }

            // Rebinding the same Stats would subscribe every handler a second time, so it returns
            // early.
            if (registeredPlayerStats == stats)
            {
                return;
            }

            // The old Stats are detached before the new ones are stored, so the handlers never
            // listen to two players at once.
            UnbindPlayerStats();
            registeredPlayerStats = stats;
            combatFeedback.Bind(player.Core, healthBar, staminaBar);
            healthBar?.ResetFeedbackForBinding();
            staminaBar?.ResetFeedbackForBinding();
            bloodEnergyBar?.ResetFeedbackForBinding();
            registeredPlayerStats.Health.OnValueChange += UpdateHealth;
            registeredPlayerStats.Stamina.OnValueChange += UpdateStamina;
            registeredPlayerStats.BloodEnergy.OnValueChange += UpdateBloodEnergy;
            registeredPlayerStats.Shield.OnValueChange += UpdateShield;
            // The change events only fire later, so the bars are filled here from the current
            // values.
            UpdateHealth(registeredPlayerStats.Health.CurrentValue, registeredPlayerStats.Health.MaxValue);
            UpdateStamina(registeredPlayerStats.Stamina.CurrentValue, registeredPlayerStats.Stamina.MaxValue);
            UpdateBloodEnergy(registeredPlayerStats.BloodEnergy.CurrentValue,
                registeredPlayerStats.BloodEnergy.MaxValue);
            UpdateShield(registeredPlayerStats.Shield.CurrentValue, registeredPlayerStats.Shield.MaxValue);
        }

        private void UnbindPlayerStats()
        {
            // Combat feedback is released even when no Stats were bound.
            combatFeedback.Unbind();

            if (registeredPlayerStats == null)
            {
                return;
            }

            registeredPlayerStats.Health.OnValueChange -= UpdateHealth;
            registeredPlayerStats.Stamina.OnValueChange -= UpdateStamina;
            registeredPlayerStats.BloodEnergy.OnValueChange -= UpdateBloodEnergy;
            registeredPlayerStats.Shield.OnValueChange -= UpdateShield;
            // Cleared so that a later BindPlayer with the same Stats is not skipped as a
            // duplicate.
            registeredPlayerStats = null;
        }

        /// <summary>
        /// Called on player death, and only starts a fade-out if the HUD is shown.
        /// </summary>
        private void HideHUD()
        {
            if (hudVisible)
            {
                SetHUDVisible(false);
            }
        }

        /// <summary>
        /// Toggle used by the hide-HUD input event: each call flips between shown and hidden.
        /// </summary>
        private void SetHUDVisible()
        {
            var visible = !hudVisible;
            SetHUDVisible(visible);
        }

        public void SetHUDVisible(bool visible)
        {
            hudVisible = visible;
            // Stops any running fade first so two fades never fight over alpha, and a toggle
            // mid-fade reverses from the current alpha.
            hudCanvasGroup.DOKill();
            if (visible)
            {
                // SetUpdate(true) runs the fade on unscaled time so it still progresses while
                // Time.timeScale is 0. SetLink ties the tween's life to the GameObject.
                hudCanvasGroup.DOFade(1, hideDuration)
                    .SetUpdate(true)
                    .SetLink(hudCanvasGroup.gameObject);
            }
            else
            {
                hudCanvasGroup.DOFade(0, hideDuration)
                    .SetUpdate(true)
                    .SetLink(hudCanvasGroup.gameObject);
            }


            resourcesLayout.DOKill();
            if (visible)
            {
                resourcesLayout.DOFade(1, hideDuration)
                    .SetUpdate(true)
                    .SetLink(resourcesLayout.gameObject);
            }
            else
            {
                resourcesLayout.DOFade(0, hideDuration)
                    .SetUpdate(true)
                    .SetLink(resourcesLayout.gameObject);
            }
        }

        /// <summary>
        /// Runs on every room presentation: it ensures the HUD is shown, hides the challenge group
        /// and builds the level label.
        /// </summary>
        private void HandleEnterRoomWithArc(LevelType level, RoomConfig roomConfig, int totalRoom, string currentRoomName)
        {
            if (!hudVisible)
            {
                SetHUDVisible(true);
            }

            conditionGroup.alpha = 0;
            var endlessMode = POBSceneManager.CurrentRunMode == GameRunMode.Endless ||
                              roomConfig.RoomType == RoomType.EndlessRoom;
            var towerMode = roomConfig.RoomType == RoomType.RoomTower;
            // In endless mode this reads the localized "Endless" text plus totalRoom. Otherwise a
            // level value of 3 gives "1 - N" and 4 gives "2 - N", where N is LevelRoomCount, and
            // values below 3 give null.
            var endlessStr = endlessMode
                ? $"{LocalizationUtilities.GetText(textConfig.UIContent, "Endless")} : {totalRoom}"
                : (int)level >= 3
                    ? $"{(int)level - 3 + 1} - {POBSceneManager.LevelRoomCount}"
                    : null;
            // Tower rooms override the label: a unique tower room shows nothing, and any other
            // shows the localized tower name, or "" when the lookup returns null.
            endlessStr = towerMode
                ? LevelConfig.CheckUniqueRoom(RoomType.RoomTower, currentRoomName)
                    ? string.Empty
                    : LocalizationUtilities.GetText(textConfig.TowerName, roomConfig.TowerLevelType.ToString()) ?? ""
                : endlessStr;
            levelText.text = endlessStr;
            // Level values 0 to 2 show no difficulty text and skip the difficulty lookup.
            if ((int)level <= 2)
            {
                difficultyText.text = string.Empty;
                return;
            }

            // Tower rooms leave the previous difficulty text untouched.
            if (!towerMode)
            {
                var diffStr = LocalizationUtilities.GetText(textConfig.DifficultyName,
                    DifficultyPanel.CurrentDifficultyType.ToString());
                // The run seed is appended as " - seed" only when one is set.
                var seedStr = string.IsNullOrEmpty(POBSceneManager.CurrentSeed) ? string.Empty : $" - {POBSceneManager.CurrentSeed}";
                difficultyText.text = diffStr + seedStr;
            }   
        }

        /// <summary>
        /// Fades the challenge condition group in or out. Without SetUpdate(true) this fade uses
        /// scaled time, unlike the HUD fades.
        /// </summary>
        public void SetChallenge(bool challenge)
        {
            conditionGroup.DOKill();
            conditionGroup.DOFade(challenge ? 1 : 0, hideDuration).SetLink(conditionGroup.gameObject);
        }

        /// <summary>
        /// Each group is checked with Unity's bool conversion because during teardown the
        /// components may already be destroyed.
        /// </summary>
        private void KillHudFadeTweens()
        {
            if (hudCanvasGroup)
            {
                hudCanvasGroup.DOKill();
            }

            if (resourcesLayout)
            {
                resourcesLayout.DOKill();
            }

            if (conditionGroup)
            {
                conditionGroup.DOKill();
            }
        }

        #endregion

        /// <summary>
        /// Times under 0.01, including negatives, are treated as zero and clear the text. Otherwise
        /// one decimal is shown, so 3.46 reads "3.5".
        /// </summary>
        public void UpdateChallengeTime(float time)
        {
            if (time < 0.01f)
            {
                time = 0;
            }

            conditionText.text = time > 0 ? $"{time:F1}" : string.Empty;
        }


        public void DashDenied()
        {
            // The sound is sent only when a clip is assigned, while the feedback player runs
            // whenever it exists.
            if (dashDenyAudio.AudioClip)
                SFXEvent.Trigger(dashDenyAudio);
            dashDeniedFeedBacks?.PlayFeedbacks();
        }

        #region Stat Update

        /// <summary>
        /// The bars always use 0 as their minimum.
        /// </summary>
        public void UpdateHealth(float currentHealth, float maxHealth)
        {
            healthBar?.UpdateBar(currentHealth, 0f, maxHealth);
        }

        public void UpdateStamina(float currentStamina, float maxStamina)
        {
            staminaBar?.UpdateBar(currentStamina, 0f, maxStamina);
        }

        public void UpdateBloodEnergy(float currentBloodPool, float maxBloodPool)
        {
            bloodEnergyBar?.UpdateBar(currentBloodPool, 0f, maxBloodPool);
        }

        /// <summary>
        /// The shield is drawn on the health bar, and maxShield is not used.
        /// </summary>
        public void UpdateShield(float currentShield, float maxShield)
        {
            healthBar?.UpdateShield(currentShield);
        }

        #endregion

        #region Resource Update

        private void HandleResource((ResourceType type, int amount) context)
        {
            if (!resources.TryGetValue(context.type, out var view)) return;
            UpdateResource(view, context.amount);
        }

        /// <summary>
        /// Animates a resource counter toward targetAmount, or sets it at once when there is
        /// nothing to animate.
        /// </summary>
        private void UpdateResource(ResourceView view, int targetAmount)
        {
            // 每次调用先 Kill 旧 tween（如果有）
            if (view.Tween != null && view.Tween.IsActive())
            {
                // Kill(true) completes the old tween first, so its OnComplete snaps Value to the
                // old target. For example, a count from 0 to 100 stopped at 50 by a new target of
                // 150 jumps to 100, then counts from 100 to 150.
                view.Tween.Kill(true);
                view.Tween = null;
            }

            // When the value already equals the target, the text is only refreshed, which also
            // fills the label on a first event of 0.
            if (view.Value == targetAmount)
            {
                view.Value = targetAmount;
                if (view.Text != null)
                {
                    view.Text.text = StringUtilities.ResourceString(view.Type, targetAmount);
                }
                return;
            }

            // Without a label there is nothing to animate, so Value jumps to the target.
            if (view.Text == null)
            {
                view.Value = targetAmount;
                return;
            }

            // Tweens the integer Value and rewrites the label on each step. The getter reads
            // view.Value, so the count starts from whatever is shown now.
            view.Tween = DOTween.To(
                    () => view.Value,
                    x =>
                    {
                        view.Value = x;
                        view.Text.text = StringUtilities.ResourceString(view.Type, x);
                    },
                    targetAmount,
                    lerpDuration)
                .SetEase(lerpEase)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    // Snaps to the exact target in case easing left Value short, and clears Tween
                    // so the next update sees no active tween.
                    view.Value = targetAmount;
                    view.Text.text = StringUtilities.ResourceString(view.Type, targetAmount);
                    view.Tween = null;
                });
        }

        #endregion
    }

    /// <summary>
    /// Mutable reference type, so the dictionary, the tween setter and OnComplete all share and
    /// update the same instance.
    /// </summary>
    public class ResourceView
    {
        public ResourceType Type;
        public TMP_Text Text;
        public Tweener Tween;
        public int Value;
    }
}
