/*
 * Drives a panel where the player picks a class and then one of its tiers, and where locked tiers
 * show their unlock conditions and an unlock action. On entry the class buttons and tier rows are
 * built once. The player's class save data is then loaded into the working copy `saveData` and the
 * saved class is re-selected. Every tier status is asked of ClassTierUnlockEvaluator against that
 * working copy, and unlocks and selections change only the copy until OnExit validates it,
 * broadcasts it, heals the player and saves it. `selectionVersion` goes up on enter, exit and
 * class change, so an unlock animation that finishes after any of these does not apply its tier.
 */
using System.Collections.Generic;
using DG.Tweening;
using MoreMountains.Feedbacks;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TelnoLio.Quest;

namespace DALROVO
{
    public class ClassSelectorPanel : BasePanel
    {
        [Header("UI")]
        [SerializeField] GameObject classButtonPrefab;
        [SerializeField] Transform buttonsParent;
        [SerializeField] GameObject tierRowPrefab;
        [SerializeField] Transform tierColumn;
        [SerializeField] TextMeshProUGUI infoText;
        [SerializeField] GameObject selectionObj;
        [SerializeField] GameObject tierSelectObj;
        [SerializeField] GameObject unlockStateScrollView;
        [SerializeField] GameObject unlockStateGroup;
        [SerializeField] TextMeshProUGUI unlockStateConditionText;
        [SerializeField] Button unlockInfoActionButton;
        [SerializeField] TextMeshProUGUI unlockInfoActionText;

        /// <summary>
        /// Read from the config singleton on every access. Its enumeration order sets the order in
        /// which class buttons are created.
        /// </summary>
        private static Dictionary<PlayerClassType, ClassData> classData => ConfigInitSingleton<POBAssetsData>.Current.ClassData;
        private static Player player => Player.Instance;

        /// <summary>
        /// Holds the class whose tiers are shown. HandlePickup sets it to -1 before re-selecting,
        /// so the early return for the same class cannot skip the refresh.
        /// </summary>
        PlayerClassType currentClassType;
        /// <summary>
        /// Holds the tier the unlock action button acts on. It is set only while that button is
        /// shown, and HideUnlockInfoAction clears it whenever it hides the button.
        /// </summary>
        ClassTier? pendingUnlockInfoTier;
        /// <summary>
        /// Works as a generation counter. PlayTierUnlockSuccessFeedback captures it and runs its
        /// callback only if it has not changed since.
        /// </summary>
        int selectionVersion;
        /// <summary>
        /// Holds the working selection, copied from the player on entry. Evaluator calls update it
        /// through ref, and it is broadcast and saved only in OnExit.
        /// </summary>
        ClassSaveData saveData;
        /// <summary>
        /// Enum.GetValues returns the values sorted by their underlying value. Row creation, row
        /// refresh and the fallback search all follow this order.
        /// </summary>
        static readonly ClassTier[] AllTiers = (ClassTier[])System.Enum.GetValues(typeof(ClassTier));

        /// <summary>
        /// These lookups are filled by the two generation methods. A row whose main node lacks a
        /// Button or a label gets no entry, so later lookups for that tier quietly skip it.
        /// </summary>
        readonly Dictionary<PlayerClassType, Transform> classButtons = new();
        readonly Dictionary<PlayerClassType, TextMeshProUGUI> classButtonTexts = new();
        readonly Dictionary<ClassTier, Transform> tierRows = new();
        readonly Dictionary<ClassTier, Button> tierMainButtons = new();
        readonly Dictionary<ClassTier, TextMeshProUGUI> tierMainLabels = new();

        /// <summary>
        /// The UI is built only once: a non-empty classButtons means it already exists. The action
        /// button is still rebound and hidden on every entry.
        /// </summary>
        void Generate()
        {
            if (classButtons.Count > 0)
            {
                BindUnlockInfoActionButton();
                return;
            }

            GenerateClassButtons();
            GenerateTierRows();
            BindUnlockInfoActionButton();
        }

        void GenerateClassButtons()
        {
            // Clones copy the active state of the template, so the template is switched on while
            // instantiating and hidden again afterwards.
            classButtonPrefab.SetActive(true);
            buttonsParent.DestroyChildObjects();
            classButtons.Clear();
            classButtonTexts.Clear();

            foreach (var kv in classData)
            {
                var btnObj = Instantiate(classButtonPrefab, buttonsParent);
                btnObj.name = $"Class_{kv.Key}";

                var txt = btnObj.GetComponentInChildren<TextMeshProUGUI>();
                if (txt) txt.text = kv.Key.ToString();

                var btn = btnObj.GetComponent<Button>();
                // Each listener holds its own copy of the class key, so every button reports the
                // class it was made for.
                var captured = kv.Key;
                btn.onClick.AddListener(() => OnClassButtonClicked(captured));

                classButtons[captured] = btnObj.transform;
                classButtonTexts[captured] = txt;
            }
            classButtonPrefab.SetActive(false);
        }

        void GenerateTierRows()
        {
            tierRowPrefab.SetActive(true);
            tierColumn.DestroyChildObjects();
            tierRows.Clear();
            tierMainButtons.Clear();
            tierMainLabels.Clear();

            foreach (var tier in AllTiers)
            {
                var rowObj = Instantiate(tierRowPrefab, tierColumn);
                rowObj.name = $"TierRow_{tier}";

                // The row prefab is expected to have the main tier button as child 0 and a second
                // node as child 1. The second node is always hidden here.
                var mainNode = rowObj.transform.GetChild(0);
                var extNode = rowObj.transform.GetChild(1);
                var mainBtn = mainNode.GetComponent<Button>();
                var mainText = mainNode.GetComponentInChildren<TextMeshProUGUI>(true);

                extNode.gameObject.SetActive(false);

                if (mainText) mainText.text = tier.ToString();

                var capturedTier = tier;
                if (mainBtn)
                {
                    mainBtn.onClick.AddListener(() => OnTierMainClicked(capturedTier));
                }
                // This Select trigger lets keyboard or gamepad navigation onto a row show that
                // tier's info without a click.
                mainNode.gameObject.AddEventTrigger(EventTriggerType.Select, () => OnTierSelected(capturedTier));

                tierRows[capturedTier] = rowObj.transform;
                if (mainBtn) tierMainButtons[capturedTier] = mainBtn;
                if (mainText) tierMainLabels[capturedTier] = mainText;
            }
            tierRowPrefab.SetActive(false);
        }

        /// <summary>
        /// RemoveListener runs before AddListener so that repeated OnEnter calls leave exactly one
        /// handler. With no button assigned, only the unlock-state group is hidden.
        /// </summary>
        void BindUnlockInfoActionButton()
        {
            if (!unlockInfoActionButton)
            {
                HideUnlockStatePresentation();
                return;
            }

            unlockInfoActionButton.onClick.RemoveListener(OnUnlockInfoActionClicked);
            unlockInfoActionButton.onClick.AddListener(OnUnlockInfoActionClicked);
            if (!unlockInfoActionText)
            {
                // If no label is assigned, the first TextMeshProUGUI under the button is used,
                // including inactive ones.
                unlockInfoActionText = unlockInfoActionButton.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            if (unlockInfoActionText)
            {
                unlockInfoActionText.text = LocalizationUtilities.GetText(textConfig.UIContent, "Unlock");
                unlockInfoActionText.color = Color.white;
            }
            // The action button starts hidden. Only RefreshUnlockInfoAction shows it, for a tier
            // that can be unlocked.
            HideUnlockInfoAction(restoreSelection: false);
            HideUnlockStatePresentation();
        }

        public override void OnEnter()
        {
            // Bumping the counter first invalidates any unlock callback left over from an earlier
            // session.
            selectionVersion++;
            Generate();
            HandlePickup();
            base.OnEnter();
        }

        public override void OnExit()
        {
            // The counter is bumped before anything else, so an unlock animation still running
            // cannot apply a tier after the panel has closed.
            selectionVersion++;
            HideUnlockInfoAction(restoreSelection: false);
            base.OnExit();
            // If the evaluator cannot restore a usable tier, the player gets the Locked denial and
            // an error is logged. Nothing is broadcast, healed or saved, though base.OnExit has
            // already run.
            if (!ClassTierUnlockEvaluator.TryRestoreSelection(ref saveData, classData))
            {
                EffectManager.Instance.LockDeniedFeedBacks("Locked");
                Debug.LogError("[ClassSelector] No unlocked class tier is available; selection was not applied or saved.");
                return;
            }

            // The order is: clear the item pool, broadcast the init-class event with the player's
            // core and saveData, heal, then persist the same saveData under ClassDataKey.
            AssetsSystem.AssetsManager.ClearPool(PoolType.Item);
            SubjectEvent<PlayerInitClassEvent, CoreSystem.Core, ClassSaveData>.Trigger(player.Core, saveData);

            player.Heal(true);
            SaveUtilities.AddPermKeyAndFlush(SaveUtilities.ClassDataKey, saveData);

        }

        /// <summary>
        /// Fires the same init-class event as OnExit, but with a default ClassSaveData in place of
        /// the working copy.
        /// </summary>
        void DeleteSave()
        {
            SubjectEvent<PlayerInitClassEvent, CoreSystem.Core, ClassSaveData>.Trigger(player.Core, default);
        }

        void HandlePickup()
        {
            // The working copy is reloaded on every entry, so changes from an earlier session that
            // were never saved are dropped.
            saveData = player.CurrentClassSaveData;

            var savedClass = saveData.Class;

            // Force re-select so visuals update
            currentClassType = (PlayerClassType)(-1);
            // OnClassButtonClicked returns early when the type equals currentClassType. The -1
            // sentinel rules that out, so the tier rows and info text are always rebuilt.
            OnClassButtonClicked(savedClass);

            // Update localized names
            foreach (var kv in classButtonTexts)
            {
                // Button labels start as enum names from GenerateClassButtons and are replaced
                // here with localized names from the class table.
                kv.Value.text = LocalizationUtilities.GetText(textConfig.ClassTable, kv.Key.ToString());
            }

            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(this.PanelKey);
        }

        void OnClassButtonClicked(PlayerClassType type)
        {
            // A class that is missing, has null data or has no released tier is refused with the
            // Locked feedback, and the current selection stays as it is.
            if (!classData.TryGetValue(type, out var data) || data == null || !data.HasReleasedTier)
            {
                EffectManager.Instance.LockDeniedFeedBacks("Locked");
                return;
            }

            if (currentClassType == type) return;

            // Switching class hides the unlock action and bumps the version, so an unlock
            // animation for the old class cannot apply its tier to the new one.
            HideUnlockInfoAction(restoreSelection: false);
            currentClassType = type;
            selectionVersion++;
            RefreshAllTierRows();

            var rememberedTier = saveData.GetRememberedTier(type);
            if (CanUseTier(type, rememberedTier))
            {
                ApplyTierSelection(rememberedTier);
            }
            else
            {
                FindFirstTierFallback(out var unlockedTier, out var firstLockedTier, out var firstLockedStatus);
                if (unlockedTier.HasValue)
                {
                    ApplyTierSelection(unlockedTier.Value);
                }
                else if (firstLockedTier.HasValue)
                {
                    ShowLockedTierPresentation(firstLockedTier.Value, firstLockedStatus);
                }
                else
                {
                    ShowLockedFallbackText();
                }
            }

            // Moves the class highlight onto the clicked button. The 3 is passed through to
            // MoveSelect unchanged.
            MoveSelect(selectionObj.transform, classButtons[type], 3);
        }

        void OnTierMainClicked(ClassTier tier)
        {
            // Only Unlocked tiers are applied. Every other status only focuses the row, and
            // statuses that cannot be unlocked also play denial feedback.
            var status = GetTierStatus(currentClassType, tier);

            if (status == ClassTierUnlockStatus.Unlocked)
            {
                ApplyTierSelection(tier);
            }
            else if (status == ClassTierUnlockStatus.ResourceLocked || status == ClassTierUnlockStatus.QuestReady)
            {
                // Locked-but-unlockable tiers still take focus so the unlock action is shown
                // instead of silently doing nothing.
                OnTierSelected(tier);
            }
            else if (status != ClassTierUnlockStatus.Unlocked)
            {
                // Keep the row focused when clicked, but don't overwrite the status text with
                // the generic denial message.
                OnTierSelected(tier);
                // InProduction maps to the InProduction alert key; every other status uses Locked.
                ShowTierDeniedFeedback(status);
            }
        }

        /// <summary>
        /// Selecting a row never changes saveData. It only chooses between the class description
        /// and the unlock conditions plus action button.
        /// </summary>
        void OnTierSelected(ClassTier tier)
        {
            var status = GetTierStatus(currentClassType, tier);
            if (status == ClassTierUnlockStatus.Unlocked)
            {
                ShowClassDescription(tier);
            }
            else
            {
                RefreshUnlockStatePresentation(tier, status);
                RefreshUnlockInfoAction(tier, status);
            }
        }

        /// <summary>
        /// The evaluator decides whether the tier can be selected and records it in saveData. If it
        /// refuses, the highlight, text and rows stay as they were.
        /// </summary>
        void ApplyTierSelection(ClassTier tier)
        {
            if (!ClassTierUnlockEvaluator.TrySelectTier(currentClassType, tier, ref saveData, classData))
            {
                return;
            }

            // restoreSelection is true here, so if focus was on the action button, for example
            // right after confirming an unlock, focus moves to this tier's main button instead of
            // staying on a hidden object.
            HideUnlockInfoAction(restoreSelection: true, fallbackTier: tier);

            // Move tierSelectObj to the main button of the selected row
            tierSelectObj.SetActive(true);
            MoveSelect(
                tierSelectObj.transform,
                tierRows[tier].GetChild(0), // main row = first child
                3);

            ShowClassDescription(tier);
            // Rows are refreshed last so that a tier unlocked just before this call loses its lock
            // icon.
            RefreshAllTierRows();
        }

        /// <summary>
        /// Status is read from the working saveData, not the player's stored copy, so unlocks made
        /// in this session show at once.
        /// </summary>
        ClassTierUnlockStatus GetTierStatus(PlayerClassType cls, ClassTier tier)
        {
            return ClassTierUnlockEvaluator.GetStatus(cls, tier, saveData, classData);
        }

        bool CanUseTier(PlayerClassType cls, ClassTier tier)
        {
            return GetTierStatus(cls, tier) == ClassTierUnlockStatus.Unlocked;
        }

        /// <summary>
        /// Only ResourceLocked and QuestReady show the action button. QuestLocked, InProduction and
        /// Unlocked hide it.
        /// </summary>
        void RefreshUnlockInfoAction(ClassTier tier, ClassTierUnlockStatus status)
        {
            if (!unlockInfoActionButton)
            {
                return;
            }

            if (status == ClassTierUnlockStatus.ResourceLocked || status == ClassTierUnlockStatus.QuestReady)
            {
                // Records which tier the button will unlock. OnUnlockInfoActionClicked reads it
                // back and checks the status again.
                pendingUnlockInfoTier = tier;
                if (unlockInfoActionText)
                {
                    unlockInfoActionText.text = BuildUnlockActionText(tier, status);
                    unlockInfoActionText.color = Color.white;
                }

                unlockInfoActionButton.interactable = true;
                unlockInfoActionButton.gameObject.SetActive(true);
                return;
            }

            HideUnlockInfoAction(restoreSelection: false);
        }

        /// <summary>
        /// Hides the scroll view in favour of the unlock-state group. The same condition text goes
        /// into both infoText and the optional condition label.
        /// </summary>
        void RefreshUnlockStatePresentation(ClassTier tier, ClassTierUnlockStatus status)
        {
            if (unlockStateScrollView)
            {
                unlockStateScrollView.SetActive(false);
            }
            if (unlockStateGroup)
            {
                unlockStateGroup.SetActive(true);
            }

            var text = BuildUnlockConditionText(tier, status);
            infoText.text = text;
            if (unlockStateConditionText)
            {
                unlockStateConditionText.text = text;
            }
        }

        /// <summary>
        /// Does the reverse of RefreshUnlockStatePresentation: the state group is hidden and the
        /// scroll view shown again.
        /// </summary>
        void HideUnlockStatePresentation()
        {
            if (unlockStateGroup)
            {
                unlockStateGroup.SetActive(false);
            }
            if (unlockStateScrollView)
            {
                unlockStateScrollView.SetActive(true);
            }
        }

        /// <summary>
        /// The description path always hides the unlock action and condition group first, so no
        /// stale lock text stays beside the description.
        /// </summary>
        void ShowClassDescription(ClassTier tier)
        {
            HideUnlockInfoAction(restoreSelection: false);
            HideUnlockStatePresentation();
            infoText.text = LocalizationUtilities.GetClassText(currentClassType, tier);
        }

        /// <summary>
        /// Focus is checked before the button is hidden. If the button had focus and
        /// restoreSelection is set, focus goes to fallbackTier's main button when that button is
        /// active and interactable; otherwise focus is cleared. The ClassTier.I default only
        /// matters if a caller passes true without a tier.
        /// </summary>
        void HideUnlockInfoAction(bool restoreSelection = false, ClassTier fallbackTier = ClassTier.I)
        {
            var hadFocus = restoreSelection &&
                           unlockInfoActionButton &&
                           EventSystem.current &&
                           EventSystem.current.currentSelectedGameObject == unlockInfoActionButton.gameObject;
            pendingUnlockInfoTier = null;
            if (unlockInfoActionButton)
            {
                unlockInfoActionButton.gameObject.SetActive(false);
            }

            if (!hadFocus)
            {
                return;
            }

            if (tierMainButtons.TryGetValue(fallbackTier, out var fallbackButton) &&
                fallbackButton &&
                fallbackButton.gameObject.activeInHierarchy &&
                fallbackButton.interactable)
            {
                EventSystem.current.SetSelectedGameObject(fallbackButton.gameObject);
            }
            else
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// The status is read again at click time because it may have changed since the button was
        /// shown. If the tier is no longer unlockable, the button hides, denial feedback plays and
        /// the row is redrawn.
        /// </summary>
        void OnUnlockInfoActionClicked()
        {
            if (!pendingUnlockInfoTier.HasValue)
            {
                HideUnlockInfoAction(restoreSelection: false);
                EffectManager.Instance.LockDeniedFeedBacks("Locked");
                return;
            }

            var tier = pendingUnlockInfoTier.Value;
            var status = GetTierStatus(currentClassType, tier);
            if (status == ClassTierUnlockStatus.ResourceLocked || status == ClassTierUnlockStatus.QuestReady)
            {
                ConfirmUnlockTier(tier);
                return;
            }

            HideUnlockInfoAction(restoreSelection: false);
            ShowTierDeniedFeedback(status);
            RefreshTierRow(tier);
        }

        /// <summary>
        /// ResourceLocked tries to pay the configured ClassCost through the player's core, and
        /// QuestReady tries the quest unlock. On success, the tier is applied after the icon
        /// animation. On failure, or for any other status, the row is redrawn and its conditions
        /// are shown again.
        /// </summary>
        void ConfirmUnlockTier(ClassTier tier)
        {
            var status = GetTierStatus(currentClassType, tier);
            switch (status)
            {
                case ClassTierUnlockStatus.ResourceLocked:
                    if (ClassTierUnlockEvaluator.TryUnlockResourceTier(
                        player.Core,
                        currentClassType,
                        tier,
                        ref saveData,
                        classData,
                        ConfigInitSingleton<POBAssetsData>.Current.ClassCost))
                    {
                        PlayTierUnlockSuccessFeedback(tier, () => ApplyTierSelection(tier));
                        return;
                    }

                    EffectManager.Instance.LockDeniedFeedBacks("Locked");
                    break;
                case ClassTierUnlockStatus.QuestReady:
                    if (ClassTierUnlockEvaluator.TryUnlockQuestTier(currentClassType, tier, ref saveData, classData))
                    {
                        PlayTierUnlockSuccessFeedback(tier, () => ApplyTierSelection(tier));
                        return;
                    }

                    EffectManager.Instance.LockDeniedFeedBacks("Locked");
                    break;
                default:
                    ShowTierDeniedFeedback(status);
                    break;
            }

            RefreshTierRow(tier);
            OnTierSelected(tier);
        }

        /// <summary>
        /// The callback is wrapped with a version check. For example, version 5 is captured, the
        /// player switches class during the 0.16 s tween, and the version becomes 6, so the tier is
        /// not applied. With no main button or lock icon, the wrapped callback runs at once.
        /// </summary>
        void PlayTierUnlockSuccessFeedback(ClassTier tier, System.Action onComplete)
        {
            var unlockVersion = selectionVersion;
            var complete = onComplete;
            onComplete = () =>
            {
                if (selectionVersion == unlockVersion)
                {
                    complete?.Invoke();
                }
            };

            if (!tierMainButtons.TryGetValue(tier, out var mainButton) || !mainButton)
            {
                onComplete?.Invoke();
                return;
            }

            var icon = FindTierMainLockIcon(mainButton.transform);
            if (!icon)
            {
                onComplete?.Invoke();
                return;
            }

            // Running tweens on the icon are killed and its color and scale reset, so a repeated
            // unlock starts from a clean state.
            icon.DOKill();
            icon.transform.DOKill();
            icon.color = Color.white;
            icon.transform.localScale = Vector3.one;

            // SetUpdate(true) runs both tweens on unscaled time, so they still finish while
            // Time.timeScale is zero.
            icon.DOFade(0f, 0.16f).SetUpdate(true);
            icon.transform.DOScale(Vector3.one * 1.3f, 0.16f)
                .SetEase(Ease.OutBack)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    // The icon is restored before the callback runs. ApplyTierSelection then
                    // refreshes the rows, and SetTierMainUnlockedVisual hides the icon.
                    icon.color = Color.white;
                    icon.transform.localScale = Vector3.one;
                    onComplete?.Invoke();
                });
        }

        void RefreshAllTierRows()
        {
            foreach (var tier in AllTiers)
            {
                RefreshTierRow(tier);
            }
        }

        /// <summary>
        /// Does nothing before the rows are generated. A status not named in the switch leaves the
        /// row's visuals unchanged.
        /// </summary>
        void RefreshTierRow(ClassTier tier)
        {
            if (!tierRows.ContainsKey(tier)) return;

            var status = GetTierStatus(currentClassType, tier);

            // Update main button text and lock icon
            if (tierMainButtons.TryGetValue(tier, out var mainButton) && mainButton)
            {
                // Locked tiers stay clickable so players can inspect unlock details and activate
                // the explicit unlock confirmation action when available.
                mainButton.interactable = true;

                switch (status)
                {
                    case ClassTierUnlockStatus.Unlocked:
                        SetTierMainUnlockedVisual(mainButton.transform, tier);
                        break;
                    case ClassTierUnlockStatus.InProduction:
                    case ClassTierUnlockStatus.ResourceLocked:
                    case ClassTierUnlockStatus.QuestLocked:
                    case ClassTierUnlockStatus.QuestReady:
                        SetTierMainLockedVisual(mainButton.transform);
                        break;
                }
            }
        }

        void ShowTierDeniedFeedback(ClassTierUnlockStatus status)
        {
            EffectManager.Instance.LockDeniedFeedBacks(GetTierDeniedAlertKey(status));
        }

        string GetTierDeniedAlertKey(ClassTierUnlockStatus status)
        {
            switch (status)
            {
                case ClassTierUnlockStatus.InProduction:
                    return "InProduction";
                default:
                    return "Locked";
            }
        }

        /// <summary>
        /// Stops at the first Unlocked tier in AllTiers order. Along the way, firstLocked keeps the
        /// earliest tier with a lock status. firstLockedStatus starts as InProduction but only
        /// means something when firstLocked has a value.
        /// </summary>
        void FindFirstTierFallback(out ClassTier? firstUnlocked, out ClassTier? firstLocked, out ClassTierUnlockStatus firstLockedStatus)
        {
            firstUnlocked = null;
            firstLocked = null;
            firstLockedStatus = ClassTierUnlockStatus.InProduction;

            foreach (var tier in AllTiers)
            {
                var status = GetTierStatus(currentClassType, tier);
                if (status == ClassTierUnlockStatus.Unlocked)
                {
                    firstUnlocked = tier;
                    return;
                }

                if (firstLocked == null && IsUnlockStateStatus(status))
                {
                    firstLocked = tier;
                    firstLockedStatus = status;
                }
            }
        }

        /// <summary>
        /// These four lock statuses are the ones whose conditions can be shown. Any other
        /// non-Unlocked status is skipped by the fallback search.
        /// </summary>
        bool IsUnlockStateStatus(ClassTierUnlockStatus status)
        {
            return status == ClassTierUnlockStatus.ResourceLocked ||
                   status == ClassTierUnlockStatus.QuestLocked ||
                   status == ClassTierUnlockStatus.QuestReady ||
                   status == ClassTierUnlockStatus.InProduction;
        }

        /// <summary>
        /// No tier is applied in this case, so the tier highlight is hidden while the conditions of
        /// the first locked tier are shown.
        /// </summary>
        void ShowLockedTierPresentation(ClassTier tier, ClassTierUnlockStatus status)
        {
            tierSelectObj.SetActive(false);
            RefreshUnlockStatePresentation(tier, status);
            RefreshUnlockInfoAction(tier, status);
        }

        /// <summary>
        /// Used when no tier has a usable status. Only the localized Locked text remains.
        /// </summary>
        void ShowLockedFallbackText()
        {
            tierSelectObj.SetActive(false);
            HideUnlockStatePresentation();
            HideUnlockInfoAction();
            infoText.text = LocalizationUtilities.GetText(textConfig.UIContent, "Locked");
        }

        /// <summary>
        /// Returns the title, a blank line, then the condition. ResourceLocked shows the cost, or
        /// just Unlock when the cost string is blank. QuestReady joins the ready line and the
        /// objective lines, dropping whichever is blank. QuestLocked formats the requirement, or
        /// falls back to Locked.
        /// </summary>
        string BuildUnlockConditionText(ClassTier tier, ClassTierUnlockStatus status)
        {
            var lockedText = LocalizationUtilities.GetText(textConfig.UIContent, "Locked");
            var targetTitle = BuildUnlockTargetTitle(tier);
            var conditionText = lockedText;

            switch (status)
            {
                case ClassTierUnlockStatus.ResourceLocked:
                    var costText = StringUtilities.ResourceString(ClassTierUnlockEvaluator.GetResourceUnlockCost(
                        currentClassType,
                        tier,
                        classData,
                        ConfigInitSingleton<POBAssetsData>.Current.ClassCost));
                    conditionText = string.IsNullOrWhiteSpace(costText)
                        ? LocalizationUtilities.GetText(textConfig.UIContent, "Unlock")
                        : string.Format(
                            LocalizationUtilities.GetText(textConfig.UIContent, "ClassTierUnlockRequired"),
                            costText);
                    break;
                case ClassTierUnlockStatus.QuestReady:
                    var questReadyText = LocalizationUtilities.GetText(textConfig.UIContent, "ClassTierUnlockReady");
                    var questReadyConditionText = BuildQuestRequirementText(tier, status);
                    conditionText = string.IsNullOrWhiteSpace(questReadyConditionText)
                        ? questReadyText
                        : (string.IsNullOrWhiteSpace(questReadyText)
                            ? questReadyConditionText
                            : questReadyText + "\n" + questReadyConditionText);
                    break;
                case ClassTierUnlockStatus.QuestLocked:
                    var questText = BuildQuestRequirementText(tier, status);
                    conditionText = string.IsNullOrWhiteSpace(questText)
                        ? lockedText
                        : string.Format(
                            LocalizationUtilities.GetText(textConfig.UIContent, "ClassTierUnlockQuestRequirement"),
                            questText);
                    break;
                case ClassTierUnlockStatus.InProduction:
                    conditionText = LocalizationUtilities.GetText(textConfig.UIContent, "InProduction");
                    break;
            }

            return targetTitle + "\n\n" + conditionText;
        }

        /// <summary>
        /// The class name is colored with CostColor and the tier with IconUnlockColor. If the
        /// localized format is blank, "{0}{1}" is used instead, and the result is wrapped in a
        /// TextMeshPro 120% size tag.
        /// </summary>
        string BuildUnlockTargetTitle(ClassTier tier)
        {
            var className = StringUtilities.StringColor(
                LocalizationUtilities.GetText(textConfig.ClassTable, $"{currentClassType}"),
                textConfig.CostColor);
            var tierText = StringUtilities.StringColor($"{tier}", textConfig.IconUnlockColor);
            var titleFormat = LocalizationUtilities.GetText(textConfig.UIContent, "ClassTierUnlockTitleFormat");
            if (string.IsNullOrWhiteSpace(titleFormat))
            {
                titleFormat = "{0}{1}";
            }

            return "<size=120%>" + string.Format(titleFormat, className, tierText) + "</size>";
        }

        /// <summary>
        /// Returns the localized Unlock label whatever the tier or status.
        /// </summary>
        string BuildUnlockActionText(ClassTier tier, ClassTierUnlockStatus status)
        {
            return LocalizationUtilities.GetText(textConfig.UIContent, "Unlock");
        }

        /// <summary>
        /// Text is chosen in this order: objective lines, then the localized quest title, then the
        /// trimmed quest id. It is empty when there is no class data, no tier data or no quest
        /// requirement, and callers then use their own fallback text.
        /// </summary>
        string BuildQuestRequirementText(ClassTier tier, ClassTierUnlockStatus status)
        {
            if (!classData.TryGetValue(currentClassType, out var data) || data == null)
            {
                return string.Empty;
            }

            if (!data.TryGetTierData(tier, out var tierData) ||
                tierData == null ||
                !tierData.UnlockRequirement.HasQuestRequirement)
            {
                return string.Empty;
            }

            var questId = tierData.UnlockRequirement.QuestId.Trim();
            var objectiveText = BuildQuestObjectiveLines(questId, status);
            if (!string.IsNullOrWhiteSpace(objectiveText))
            {
                return objectiveText;
            }

            if (POBQuestRuntime.TryGetConfig(questId, out var questConfig))
            {
                var configTitle = POBQuestLocalization.ResolveQuestTitle(questConfig);
                if (!string.IsNullOrWhiteSpace(configTitle))
                {
                    return configTitle;
                }
            }

            return questId;
        }

        /// <summary>
        /// Only the first snapshot with a matching id is used. If its objectives give no text, the
        /// loop stops and config-based lines are built instead.
        /// </summary>
        string BuildQuestObjectiveLines(string questId, ClassTierUnlockStatus status)
        {
            if (string.IsNullOrWhiteSpace(questId))
            {
                return string.Empty;
            }

            var snapshots = POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.All);
            for (var i = 0; i < snapshots.Count; i++)
            {
                if (snapshots[i].QuestId != questId)
                {
                    continue;
                }

                var runtimeText = BuildQuestObjectiveLines(snapshots[i].Objectives);
                if (!string.IsNullOrWhiteSpace(runtimeText))
                {
                    return runtimeText;
                }

                break;
            }

            return POBQuestRuntime.TryGetConfig(questId, out var config)
                ? BuildConfigObjectiveLines(config, status)
                : string.Empty;
        }

        /// <summary>
        /// Keeps only objectives that produce a non-blank line and joins them with newlines. Empty
        /// or null input gives an empty string.
        /// </summary>
        static string BuildQuestObjectiveLines(POBQuestObjectiveSnapshot[] objectives)
        {
            if (objectives == null || objectives.Length == 0)
            {
                return string.Empty;
            }

            var lines = new List<string>();
            for (var i = 0; i < objectives.Length; i++)
            {
                var line = FormatQuestObjectiveLine(objectives[i]);
                if (!string.IsNullOrWhiteSpace(line))
                {
                    lines.Add(line);
                }
            }

            return lines.Count > 0 ? string.Join("\n", lines) : string.Empty;
        }

        /// <summary>
        /// Config conditions carry no live progress, so current is set to target when the status is
        /// QuestReady and to 0 otherwise. For example, with a target of 10, QuestLocked gives 0 of
        /// 10, not complete, and QuestReady gives 10 of 10, complete. Hidden and null conditions
        /// are skipped.
        /// </summary>
        static string BuildConfigObjectiveLines(QuestConfigSO config, ClassTierUnlockStatus status)
        {
            if (config == null || config.Conditions == null || config.Conditions.Count == 0)
            {
                return string.Empty;
            }

            var lines = new List<string>();
            for (var i = 0; i < config.Conditions.Count; i++)
            {
                var condition = config.Conditions[i];
                if (condition == null || condition.IsHidden)
                {
                    continue;
                }

                var target = condition.GetTargetProgress();
                var current = status == ClassTierUnlockStatus.QuestReady ? target : 0;
                var objective = new POBQuestObjectiveSnapshot(
                    POBQuestLocalization.ResolveObjectiveText(config.questId, condition),
                    POBQuestLocalization.FormatProgress(current, target),
                    current,
                    target,
                    current >= target);
                var line = FormatQuestObjectiveLine(objective);
                if (!string.IsNullOrWhiteSpace(line))
                {
                    lines.Add(line);
                }
            }

            return lines.Count > 0 ? string.Join("\n", lines) : string.Empty;
        }

        /// <summary>
        /// A blank objective text drops the whole line even if progress text exists. Otherwise the
        /// progress follows the text after a space.
        /// </summary>
        static string FormatQuestObjectiveLine(POBQuestObjectiveSnapshot objective)
        {
            if (string.IsNullOrWhiteSpace(objective.Text))
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(objective.ProgressText)
                ? objective.Text
                : objective.Text + " " + objective.ProgressText;
        }

        /// <summary>
        /// Enables the POBButtonSelector, shifts the label to x = -18 and puts the lock icon at x =
        /// 34 so the two sit side by side. raycastTarget is turned off so the icon does not take
        /// clicks meant for the button.
        /// </summary>
        Image SetTierMainLockedVisual(Transform mainNode)
        {
            var button = mainNode.GetComponent<POBButtonSelector>();
            if (button)
            {
                button.enabled = true;
            }

            var label = mainNode.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label)
            {
                label.gameObject.SetActive(true);
                label.rectTransform.anchoredPosition = new Vector2(-18, label.rectTransform.anchoredPosition.y);
            }

            var lockIcon = FindTierMainLockIcon(mainNode);
            if (!lockIcon)
            {
                return null;
            }

            lockIcon.gameObject.SetActive(true);
            lockIcon.color = Color.white;
            lockIcon.rectTransform.anchoredPosition = new Vector2(34, lockIcon.rectTransform.anchoredPosition.y);
            lockIcon.transform.localScale = Vector3.one;
            lockIcon.preserveAspect = true;
            lockIcon.raycastTarget = false;
            return lockIcon;
        }

        /// <summary>
        /// The label is reset to the tier name and centred at x = 0. Killing the icon's tweens also
        /// stops a running unlock animation; DOTween does not run OnComplete on a plain kill, so
        /// that pending callback is dropped.
        /// </summary>
        void SetTierMainUnlockedVisual(Transform mainNode, ClassTier tier)
        {
            var label = mainNode.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label)
            {
                label.text = tier.ToString();
                label.gameObject.SetActive(true);
                label.rectTransform.anchoredPosition = new Vector2(0f, label.rectTransform.anchoredPosition.y);
            }

            var lockIcon = FindTierMainLockIcon(mainNode);
            if (!lockIcon)
            {
                return;
            }

            lockIcon.DOKill();
            if (lockIcon.transform)
            {
                lockIcon.transform.DOKill();
            }

            lockIcon.gameObject.SetActive(false);
            lockIcon.color = Color.white;
            lockIcon.rectTransform.anchoredPosition = new Vector2(0f, lockIcon.rectTransform.anchoredPosition.y);
            lockIcon.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Transform.Find with a plain name searches only direct children for "LockIcon". The
        /// result is null if the child is missing or has no Image.
        /// </summary>
        Image FindTierMainLockIcon(Transform mainNode)
        {
            var lockIconTransform = mainNode.Find("LockIcon");
            return lockIconTransform && lockIconTransform.TryGetComponent<Image>(out var lockIcon)
                ? lockIcon
                : null;
        }
    }
}
