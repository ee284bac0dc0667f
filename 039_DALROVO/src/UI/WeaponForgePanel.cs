/*
 * Runs one panel in two modes over a shared set of choice widgets. Weapon forge mode charges a
 * forge price and offers forge upgrades for a weapon, with an optional paid reroll. Class growth
 * mode offers buff options, possibly several picks in a row. Requests arrive through handlers
 * registered with GameplaySelectionPanelRouter; each handler sets panelMode and its state before
 * opening the panel. OnEnter then wires listeners for that mode, and OnExit unwires them,
 * completes any class growth selection and resets the mode. Every callback checks panelMode, so a
 * forge click or reroll does nothing in the wrong mode.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.UI
{
    public class WeaponForgePanel : BasePanel
    {
        #region 变量
        /// <summary>
        /// Lower bound on the number of widgets, because class growth mode always binds two.
        /// </summary>
        private const int DefaultForgeChoiceCount = 2;

        /// <summary>
        /// Chooses which flow the shared widgets and callbacks serve; None outside an open request.
        /// </summary>
        private enum PanelMode
        {
            None,
            WeaponForge,
            ClassGrowth
        }

        //控制页面试用的WeaponForge
        private readonly List<WeaponForgeInfoUI> forgeUI = new();
        /// <summary>
        /// Cloned in OnInitAsync to build the forgeUI pool under forgeLayout.
        /// </summary>
        [SerializeField] private WeaponForgeInfoUI forgeTemplate;
        [SerializeField] private Transform forgeLayout;
        [SerializeField] private Button reRollButton;
        private Core currentCore;
        private WeaponStatus currentWeaponStatus;
        /// <summary>
        /// Non-null forges currently displayed; HasAlternativeForgeCandidates uses it to decide
        /// whether a reroll can produce anything new.
        /// </summary>
        private readonly List<WeaponForgeDataSO> currentCandidates = new();
        private TMPro.TextMeshProUGUI reRollText;
        /// <summary>
        /// Stops a second forge request while one is loading, and makes class growth requests
        /// decline during the load.
        /// </summary>
        private bool isForgeRequestLoading = false;
        private PanelMode panelMode = PanelMode.None;
        private Core currentGrowthCore;
        private BuffType currentGrowthCounterBuffType;
        /// <summary>
        /// Picks still allowed in the current class growth request, starting at the request's
        /// MaxSelections.
        /// </summary>
        private int remainingGrowthSelections;
        /// <summary>
        /// Guards HandleClassGrowthSelected against re-entry while a commit is in progress.
        /// </summary>
        private bool isGrowthSelectionCommitting;

        private static WeaponConfig weaponConfig => ConfigInitSingleton<WeaponConfig>.Current;
        #endregion

        #region 生命周期
        protected override UniTask OnInitAsync()
        {
            // Widget count is the larger of the config count and 2: a config of 3 gives 3 widgets,
            // a config of 1 gives 2.
            int requiredChoiceCount = Mathf.Max(weaponConfig ? weaponConfig.ForgeChoiceCount : DefaultForgeChoiceCount, DefaultForgeChoiceCount);
            for (int i = 0; i < requiredChoiceCount; i++)
            {
                var forge = Instantiate(forgeTemplate, forgeLayout);
                forge.gameObject.SetActive(false);
                forgeUI.Add(forge);
            }

            if (reRollButton)
            {
                reRollText = reRollButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            }
            // Registered here and removed in OnDestroy, so the router only calls a live panel.
            GameplaySelectionPanelRouter.RegisterWeaponForgeHandler(HandleForgeRequest);
            GameplaySelectionPanelRouter.RegisterClassGrowthSelectionHandler(HandleClassGrowthRequest);

            return base.OnInitAsync();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            GameplaySelectionPanelRouter.UnregisterWeaponForgeHandler(HandleForgeRequest);
            GameplaySelectionPanelRouter.UnregisterClassGrowthSelectionHandler(HandleClassGrowthRequest);
            // A panel destroyed mid class growth still reports the selection as complete to the
            // router.
            if (panelMode == PanelMode.ClassGrowth)
            {
                GameplaySelectionPanelRouter.CompleteClassGrowthSelection();
            }

            // Removes the static event subscription so it does not outlive the panel.
            WeaponForgeInfoUI.OnForgeSelected -= HandleSelected;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // The player cannot close the panel; a choice has to be made.
            CanPlayerClose = false;
            if (exitButton)
            {
                exitButton.gameObject.SetActive(false);
            }
            ShowPlayerResourceLayout = panelMode != PanelMode.ClassGrowth;

            if (panelMode == PanelMode.WeaponForge)
            {
                // Subscribed on each enter and removed in OnExit, so one visit holds one
                // subscription.
                WeaponForgeInfoUI.OnForgeSelected += HandleSelected;

                if (reRollButton)
                {
                    reRollButton.onClick.AddListener(HandleReRoll);
                }
            }
            else if (panelMode == PanelMode.ClassGrowth)
            {
                if (reRollButton)
                {
                    reRollButton.gameObject.SetActive(false);
                }
                // Focus goes to the first choice only if it is already active in the hierarchy.
                if (forgeUI.Count > 0 && forgeUI[0].gameObject.activeInHierarchy && UnityEngine.EventSystems.EventSystem.current)
                {
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(forgeUI[0].gameObject);
                }
            }
        }

        public override void OnExit()
        {
            base.OnExit();
            if (exitButton)
            {
                exitButton.gameObject.SetActive(true);
            }

            WeaponForgeInfoUI.OnForgeSelected -= HandleSelected;
            if (reRollButton)
            {
                reRollButton.onClick.RemoveListener(HandleReRoll);
            }
            // Class growth is reported complete on every exit in that mode, before the state is
            // cleared below.
            if (panelMode == PanelMode.ClassGrowth)
            {
                GameplaySelectionPanelRouter.CompleteClassGrowthSelection();
            }
            panelMode = PanelMode.None;
            currentGrowthCore = null;
            remainingGrowthSelections = 0;
            isGrowthSelectionCommitting = false;
            ShowPlayerResourceLayout = true;
        }
        #endregion

        #region 方法

        /// <summary>
        /// Declines while class growth is active. Otherwise it accepts and returns true, even if
        /// the async load later gives up.
        /// </summary>
        private bool HandleForgeRequest(WeaponForgeRequest request)
        {
            if (panelMode == PanelMode.ClassGrowth)
            {
                return false;
            }

            HandleForgeRequestAsync(request.Core, request.WeaponStatus).Forget();
            return true;
        }

        /// <summary>
        /// Records the request, waits for the weapon series' forge pool, then checks the request is
        /// still current. It shows the choices, charges the forge price, and opens the panel only
        /// if every step succeeds. The finally block clears the loading flag on every path.
        /// </summary>
        private async UniTaskVoid HandleForgeRequestAsync(Core core, WeaponStatus weaponStatus)
        {
            if (isForgeRequestLoading)
            {
                return;
            }

            if (weaponStatus?.WeaponData == null)
            {
                return;
            }

            var requestedStatus = weaponStatus;
            var requestedCore = core;
            var sourceWeaponId = weaponStatus.WeaponData.ID;
            currentCore = core;
            currentWeaponStatus = weaponStatus;
            panelMode = PanelMode.WeaponForge;
            ShowPlayerResourceLayout = true;

            isForgeRequestLoading = true;
            try
            {
                await WeaponModDataProvider.EnsureForgePoolReadyAsync(currentWeaponStatus.WeaponData.WeaponSeries);
                // Gives up if the panel was destroyed, or if another request replaced the status,
                // core or weapon during the await.
                if (!this || !ReferenceEquals(currentWeaponStatus, requestedStatus) || currentCore != requestedCore
                    || currentWeaponStatus?.WeaponData == null || currentWeaponStatus.WeaponData.ID != sourceWeaponId)
                {
                    return;
                }
                if (IsCurrentWeaponEquipBlocked())
                {
                    return;
                }

                if (!ShowForgeChoices())
                {
                    return;
                }

                var resourceChange = weaponConfig.FinalForgePrice(currentCore);
                // Only an explicit true from the resource event counts as paid; false or null
                // leaves the panel unopened.
                var costDecreaseResult = SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Trigger(currentCore, resourceChange);

                if (costDecreaseResult != true)
                {
                    return;
                }

                UpdateReRollButton();
                PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.WeaponForgePanel);
            }
            finally
            {
                isForgeRequestLoading = false;
            }
        }

        /// <summary>
        /// Asks the weapon for up to ForgeChoiceCount forges. An empty result shows the
        /// "OutOfForges" warning and returns false with the candidate list cleared. Extra widgets
        /// are hidden, and extra candidates beyond the widget count are not shown. Reroll passes
        /// false for autoSelectFirst, so focus stays where it is.
        /// </summary>
        private bool ShowForgeChoices(bool playRefreshFeedback = false, bool autoSelectFirst = true)
        {
            int forgeChoiceCount = weaponConfig ? weaponConfig.ForgeChoiceCount : DefaultForgeChoiceCount;
            var selectedCandidates = currentWeaponStatus.SelectForges(forgeChoiceCount);
            currentCandidates.Clear();
            if (selectedCandidates.Count < 1)
            {
                POBAlert.WarningUITable("OutOfForges");
                return false;
            }

            currentCandidates.AddRange(selectedCandidates.Where(f => f));

            for (int i = 0; i < forgeUI.Count; i++)
            {
                if (i < selectedCandidates.Count)
                {
                    forgeUI[i].gameObject.SetActive(true);
                    forgeUI[i].InitForgeData(selectedCandidates[i]);
                    if (playRefreshFeedback)
                    {
                        forgeUI[i].PlayRefreshFeedback();
                    }
                }
                else
                {
                    forgeUI[i].gameObject.SetActive(false);
                }
            }

            if (autoSelectFirst && selectedCandidates.Count > 0 && UnityEngine.EventSystems.EventSystem.current)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(forgeUI[0].gameObject);
            }

            return true;
        }
        /// <summary>
        /// Declines without a core, during a forge load, or when this panel is already showing.
        /// Both failure paths clear the growth state again through ResetClassGrowthRequest.
        /// </summary>
        private bool HandleClassGrowthRequest(ClassGrowthSelectionRequest request)
        {
            if (!request.Core || isForgeRequestLoading || PanelManager.CurrentPanel == this)
                return false;

            currentGrowthCore = request.Core;
            currentGrowthCounterBuffType = request.GrowthCounterBuffType;
            remainingGrowthSelections = request.MaxSelections;
            panelMode = PanelMode.ClassGrowth;
            ShowPlayerResourceLayout = false;

            if (!ShowClassGrowthChoices())
            {
                ResetClassGrowthRequest();
                POBAlert.WarningUITable("ClassGrowthConfigInvalid");
                return false;
            }

            if (reRollButton)
            {
                reRollButton.gameObject.SetActive(false);
            }

            if (PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.WeaponForgePanel))
            {
                return true;
            }

            ResetClassGrowthRequest();
            return false;
        }
        /// <summary>
        /// Binds the first two widgets to allOptions[0] and allOptions[1] and hides the rest. Each
        /// click commits the option captured for its own widget. Any option without data aborts
        /// with false.
        /// </summary>
        private bool ShowClassGrowthChoices()
        {
            if (!ClassGrowthSelectionService.TryGetCandidates(currentGrowthCore, currentGrowthCounterBuffType, out var allOptions))
            {
                return false;
            }

            BuffData optionData = default;
            for (int i = 0; i < forgeUI.Count; i++)
            {
                if (i < 2)
                {
                    var option = allOptions[i];
                    if (!ClassGrowthSelectionService.TryGetOptionData(option, out optionData))
                    {
                        return false;
                    }

                    forgeUI[i].gameObject.SetActive(true);
                    forgeUI[i].BindChoice(BuffDisplayPresenter.BuildSelectionOptionText(optionData), () => HandleClassGrowthSelected(option));
                }
                else
                {
                    forgeUI[i].gameObject.SetActive(false);
                }
            }

            if (UnityEngine.EventSystems.EventSystem.current)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(forgeUI[0].gameObject);
            }
            return true;
        }

        /// <summary>
        /// Commits the option, then counts one pick used. With picks left and options still
        /// pending, the choices are redrawn and the panel stays open. Otherwise it closes; for
        /// example, MaxSelections 2 redraws after the first pick and closes after the second. A
        /// failed commit warns and leaves the panel open.
        /// </summary>
        private void HandleClassGrowthSelected(BuffType option)
        {
            if (panelMode != PanelMode.ClassGrowth || isGrowthSelectionCommitting)
            {
                return;
            }

            isGrowthSelectionCommitting = true;
            try
            {
                if (!ClassGrowthSelectionService.TryCommitOption(currentGrowthCore, currentGrowthCounterBuffType, option))
                {
                    POBAlert.WarningUITable("ClassGrowthConfigInvalid");
                    return;
                }

                remainingGrowthSelections--;
                if (remainingGrowthSelections > 0 &&
                    ClassGrowthSelectionService.GetPendingCount(currentGrowthCore, currentGrowthCounterBuffType) > 0)
                {
                    if (!ShowClassGrowthChoices())
                    {
                        POBAlert.WarningUITable("ClassGrowthConfigInvalid");
                    }
                    else
                    {
                        return;
                    }
                }

                PanelManager.Instance.ClosePanel(PanelKey);
            }
            finally
            {
                isGrowthSelectionCommitting = false;
            }
        }

        /// <summary>
        /// Clears the same state as OnExit but does not report completion to the router, since the
        /// panel never opened.
        /// </summary>
        private void ResetClassGrowthRequest()
        {
            panelMode = PanelMode.None;
            currentGrowthCore = null;
            remainingGrowthSelections = 0;
            isGrowthSelectionCommitting = false;
            ShowPlayerResourceLayout = true;
        }
        private void UpdateReRollButton()
        {
            RefreshReRollButton();
        }

        /// <summary>
        /// 刷新强化池重Roll按钮。被选中武器的池里没有除候选外的可用强化时，
        /// 隐藏按钮，避免消耗资源后把候选“roll”成完全相同的结果。
        /// </summary>
        private void RefreshReRollButton()
        {
            if (!reRollButton)
            {
                return;
            }

            // Outside forge mode the button is hidden and non-interactive.
            if (panelMode != PanelMode.WeaponForge)
            {
                reRollButton.gameObject.SetActive(false);
                reRollButton.interactable = false;
                return;
            }

            bool hasAlternatives = HasAlternativeForgeCandidates();
            reRollButton.gameObject.SetActive(hasAlternatives);
            reRollButton.interactable = hasAlternatives;

            if (reRollText)
            {
                // The label shows the reroll cost, or stays empty without a config.
                reRollText.text = weaponConfig
                    ? StringUtilities.ResourceString(weaponConfig.ForgeReRollResource)
                    : string.Empty;
            }
        }

        /// <summary>
        /// Checks run in order: mode, current weapon and core, equip block (which closes the
        /// panel), and whether alternatives exist. It then charges ForgeReRollResource and redraws
        /// with refresh feedback. The button is refreshed afterwards because the new candidates
        /// change what counts as an alternative.
        /// </summary>
        private void HandleReRoll()
        {
            if (panelMode != PanelMode.WeaponForge)
            {
                return;
            }

            if (currentWeaponStatus == null || currentCore == null)
            {
                return;
            }
            if (IsCurrentWeaponEquipBlocked())
            {
                PanelManager.Instance.ClosePanel(PanelKey);
                return;
            }

            if (!HasAlternativeForgeCandidates())
            {
                RefreshReRollButton();
                return;
            }

            var resourceChange = weaponConfig.ForgeReRollResource;
            var costDecreaseResult = SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Trigger(currentCore, resourceChange);

            if (costDecreaseResult != true)
            {
                return;
            }

            ShowForgeChoices(true, false);
            RefreshReRollButton();
        }

        /// <summary>
        /// 选中武器的强化池是否还有未被应用、且不在当前候选集里的强化。
        /// </summary>
        private bool HasAlternativeForgeCandidates()
        {
            if (currentWeaponStatus?.WeaponData == null)
            {
                return false;
            }

            // A null applied list is treated as empty. A forge counts only if it is non-null, not
            // yet applied, compatible with the weapon series and not among the shown candidates.
            var appliedForges = currentWeaponStatus.AppliedForges ?? new List<WeaponForgeDataSO>();
            return WeaponModDataProvider.GetLoadedForgesForSeries(currentWeaponStatus.WeaponData.WeaponSeries)
                .Where(forge => forge)
                .Where(forge => !appliedForges.Contains(forge))
                .Where(forge => currentWeaponStatus.IsCompatibleWithCurrentWeaponSeries(forge))
                .Any(forge => !currentCandidates.Contains(forge));
        }

        /// <summary>
        /// Applies the forge, checks the forge-count achievement, and sends a clone of the updated
        /// status through AddWeaponEvent before closing.
        /// </summary>
        private void HandleSelected(WeaponForgeDataSO forge)
        {
            if (panelMode != PanelMode.WeaponForge)
            {
                return;
            }

            if (forge == null || currentWeaponStatus == null || currentCore == null)
            {
                return;
            }
            if (IsCurrentWeaponEquipBlocked())
            {
                PanelManager.Instance.ClosePanel(PanelKey);
                return;
            }

            //应用强化
            currentWeaponStatus.AddForge(forge);
            // The achievement unlocks once the applied forge count reaches the configured
            // threshold, for example a threshold of 5 on the fifth forge.
            if (POBAchievements.TryGetThreshold(SpecialAchievementType.WeaponForgeCount, out float forgeThreshold) &&
                currentWeaponStatus.AppliedForges.Count >= forgeThreshold)
            {
                POBAchievements.Unlock(SpecialAchievementType.WeaponForgeCount);
            }

            SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(currentCore, currentWeaponStatus.Clone());
            PanelManager.Instance.ClosePanel();
        }

        /// <summary>
        /// Shared check for HandleForgeRequestAsync, HandleReRoll and HandleSelected:
        /// WeaponEquipPolicy decides whether this core may equip this weapon status.
        /// </summary>
        private bool IsCurrentWeaponEquipBlocked()
        {
            return WeaponEquipPolicy.IsBlocked(currentCore, currentWeaponStatus);
        }
        #endregion
    }
}
