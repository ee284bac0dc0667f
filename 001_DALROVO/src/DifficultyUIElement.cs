/*
 * Drives one difficulty row in the selection panel. SetData takes a DifficultyConfig, and the
 * length of its DifficultyData array sets maxStacks; every later stack change goes through
 * SetStacksAbsolute. SetStacksAbsolute clamps the target, picks that level's DifficultyDataSO when
 * DifficultyPanel allows applying it, and swaps the ability on the player's Core by raising
 * RemoveAbilityEvent and then AddAbilityEvent. The Core and data that were actually applied are
 * remembered, so removal hits the same pair even if Player.Instance later returns a different
 * Core. A click adds one stack, and the return input, subscribed only while this row is selected,
 * removes one.
 */
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO
{
    public class DifficultyUIElement : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [Header("Colors")]
        [SerializeField] private Color iconLockColor = new(0.3f, 0.3f, 0.3f, 1f);
        [SerializeField] private Color iconUnlockColor = new(1.0f, 1.0f, 1.0f, 1f);
        [SerializeField] private Color bgLockColor = new(0.2f, 0.2f, 0.2f, 1f);
        [SerializeField] private Color bgUnlockColor = new(0.4f, 0.4f, 0.4f, 1f);
        [SerializeField] private Color bgMaxColor = new(0.6f, 0.5f, 0.1f, 1f);

        /// <summary>
        /// Триггерится в <see cref="SetStacksAbsolute"/> ТОЛЬКО при реальной смене
        /// выбранного стака: первый аргумент — имя DifficultyConfig,
        /// второй — выбранный стак (0..maxStacks).
        /// </summary>
        public static event System.Action<string, int> OnDifficultyChanged;

        [SerializeField] private Button button;
        [SerializeField] private Image icon;
        [SerializeField] private Image iconBG;
        [SerializeField] private TMPro.TMP_Text stacks;
        [SerializeField] private Image clearedBadge;

        private DifficultyConfig config;
        private int currentStacks = 0;
        private int maxStacks = 0;
        private Core appliedCore;              // куда реально повешено, чтобы корректно снять AddAbility
        private DifficultyDataSO appliedData;  // какой DifficultyDataSO повешен реально

        public Button Button => button;

        /// <summary>
        /// Stack n maps to DifficultyData[n - 1], and stack 0 means no level. With three entries,
        /// stack 3 reads index 2.
        /// </summary>
        private DifficultyDataSO currentData =>
            currentStacks <= 0 ? null : config.DifficultyData[currentStacks - 1];

        private void Start()
        {
            button.onClick.AddListener(HandleButtonClick);
        }

        private void OnDestroy()
        {
            RemoveAbilityIfActive();

            POBInputManager.OnReturn -= HandleReturnClick;

            if (button) button.onClick.RemoveAllListeners();
        }

        public void OnSelect(BaseEventData eventData)
        {
            ShowDescription();

            // Subscribing only on select means the return input lowers stacks just for the focused
            // row. OnDeselect and OnDestroy remove the handler.
            POBInputManager.OnReturn += HandleReturnClick;
        }

        public void OnDeselect(BaseEventData eventData)
        {
            DescriptionText.Hide();

            POBInputManager.OnReturn -= HandleReturnClick;
        }

        public void SetData(DifficultyPanel newPanel, DifficultyConfig newData, int startStacks)
        {
            // On invalid data the method returns early, so the previous config and stacks stay as
            // they were.
            if (newData == null || newData.DifficultyData == null || newData.DifficultyData.Length == 0)
            {
                Debug.LogError("Invalid difficulty configuration data.");
                return;
            }

            config = newData;                               // Data Excel
            icon.sprite = newData.Icon;                     // Image
            maxStacks = newData.DifficultyData.Length;      // Difficulty Level

            SetStacksAbsolute(startStacks);                 // 切换当前难度级的效果
        }

        /// <summary>
        /// 外部复位:直接清掉当前选中（与 SetStacksAbsolute(0) 等价）。
        /// </summary>
        public void Reset()
        {
            SetStacksAbsolute(0);
        }

        /// <summary>
        /// 直接选到该难度线的最高档。
        /// </summary>
        public void SetToMax()
        {
            SetStacksAbsolute(maxStacks);
        }

        private void ShowDescription()
        {
            string text = LocalizationUtilities.GetDifficultySelectionText(
                currentStacks,
                maxStacks,
                config,
                currentData,
                false
            );

            DescriptionText.Show(transform as RectTransform, text, 400f, 24f);
        }

        public void SetStacks(int increaseStacks)
        {
            // Outside play mode no stack change or ability event happens.
            if (!Application.isPlaying) return;

            // The target may go out of range here. At 3/3, SetStacks(+1) asks for 4, which is
            // clamped back to 3.
            int target = currentStacks + increaseStacks;
            SetStacksAbsolute(target);
        }

        /// <summary>
        /// 绝对轨道:把本行难度直接定到 0 (OffState) 或 1..maxStacks (难度级)。
        /// 当前难度级的效果通过 AddAbilityEvent/RemoveAbilityEvent 完成;切换档位 = 解除上一档 + 应用新档。
        /// </summary>
        public void SetStacksAbsolute(int targetStacks)
        {
            if (!Application.isPlaying) return;

            // With maxStacks 3, a target of -1 becomes 0 and a target of 5 becomes 3.
            int clamped = Mathf.Clamp(targetStacks, 0, maxStacks);
            bool changed = clamped != currentStacks;
            currentStacks = clamped;

            // When the panel disallows applying, desired is null. Any applied ability is then
            // removed, while currentStacks still keeps the chosen level.
            DifficultyDataSO desired = DifficultyPanel.CanApplySelectionDifficulty ? currentData : null;
            TryGetPlayerCore(out var currentCore);

            // Both fields are compared, so the ability is reapplied to a different Core even when
            // the stack did not change.
            if (appliedData != desired || appliedCore != currentCore)
            {
                // Removal runs before addition, so the previous level's ability is not left active
                // alongside the new one.
                RemoveRuntimeAbility();

                if (desired && currentCore)
                {
                    SubjectEvent<AddAbilityEvent, Core, POBItemDataSO>.Trigger(currentCore, desired);

                    // These fields are set only after an ability is actually added. Otherwise they
                    // stay null from RemoveRuntimeAbility.
                    appliedCore = currentCore;
                    appliedData = desired;
                }
            }

            // Reapplying with the same stack count does not raise the event; only a change of the
            // clamped value does.
            if (changed)
                OnDifficultyChanged?.Invoke(config.name, currentStacks);

            RefreshVisualState();
        }

        private bool TryGetPlayerCore(out Core core)
        {
            var player = Player.Instance;
            core = player ? player.Core : null;
            return core != null;
        }

        /// <summary>
        /// 按当前 currentStacks 决定视觉:
        /// 图标按是否选中两色;BG 三态 (max / unlock / lock)。
        /// </summary>
        private void RefreshVisualState()
        {
            stacks.text = $"{currentStacks}/{maxStacks}";

            icon.color = currentStacks > 0 ? iconUnlockColor : iconLockColor;
            // With maxStacks 3, stack 3 gives bgMaxColor, stacks 1 and 2 give bgUnlockColor, and 0
            // gives bgLockColor.
            iconBG.color = currentStacks == maxStacks ? bgMaxColor
                         : currentStacks > 0          ? bgUnlockColor : bgLockColor;

            // 通关角标:当前档已通关时亮起。
            if (clearedBadge)
            {
                bool cleared = DifficultyPanel.IsSelectionDifficultyCleared(config.name, currentStacks);
                clearedBadge.gameObject.SetActive(cleared);
            }

            // 进入更深一档 / 解除当前档后，重刷描述保持同步
            if (UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject == gameObject)
                ShowDescription();
        }

        public void RemoveAbilityIfActive()
        {
            RemoveRuntimeAbility();
            // The count is zeroed without calling RefreshVisualState or raising
            // OnDifficultyChanged, so the text and colors keep their old values until the next
            // refresh.
            currentStacks = 0;
        }

        private void RemoveRuntimeAbility()
        {
            // Unity's object truthiness is used here, so a destroyed Core or asset counts as
            // absent and no remove event is sent.
            if (appliedCore && appliedData)
            {
                SubjectEvent<RemoveAbilityEvent, Core, POBItemDataSO>
                    .Trigger(appliedCore, appliedData);
            }

            appliedCore = null;
            appliedData = null;
        }

        #region Input

        /// <summary>
        /// 点击 / 手柄 submit → 增加一档。
        /// </summary>
        private void HandleButtonClick()
        {
            this.SetStacks(+1);
        }

        /// <summary>
        /// 返回键 → 减一档。
        /// </summary>
        private void HandleReturnClick()
        {
            this.SetStacks(-1);
        }
        #endregion
    }
}
