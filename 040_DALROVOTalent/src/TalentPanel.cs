/*
 * Drives a talent screen. On entry it builds the talent UI from the player's current talent
 * statuses and finishes all tweens at once, so the panel opens in its final state. It then records
 * each talent's stack count and subscribes to return input, talent-change events and the reset
 * button. Each talent change is compared with that record to find the talents that gained stacks.
 * Those talents are rebuilt and animated, and then the record is taken again. On exit the handlers
 * are removed, the record is cleared and the talent save data is written.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO.Talent
{
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class TalentPanel : BasePanel
    {
        [SerializeField] private Button resetButton;

        private static TextConfig TextConfig => POBAssets.TextConfig;

        private TalentUIGenerator _talentUI;
        /// <summary>
        /// Found among this object and its children on first use, then cached.
        /// </summary>
        private TalentUIGenerator talentUI => _talentUI ?? (_talentUI = GetComponentInChildren<TalentUIGenerator>());

        /// <summary>
        /// Stack count per talent as of the last snapshot. HandleTalentChange compares incoming
        /// statuses against it.
        /// </summary>
        private readonly Dictionary<TalentDataSO, int> previousTalentStacks = new()
        {
        };

        public override void OnEnter()
        {
            talentUI.ResetVisibilityRuntimeState();
            talentUI.InitializeTalentUI();

            var talentStatuses = PersistentSingleton<Player>.Instance.Core.GetCoreComponent<PlayerInventory>().TalentInventory.CurrentTalentStatus;
            // The immediate refresh plus the completed tweens below show final values without any
            // opening animation.
            UpdateTalents(talentStatuses, true);
            foreach (var talent in talentUI.TalentUIElements.Values)
            {
                talent.CompleteTweens();
            }

            foreach (var talent in talentUI.PreviewTalentUIElements.Values)
            {
                talent.CompleteTweens();
            }

            // The snapshot is taken after the initial refresh, so the first change event is
            // compared with the stacks shown on entry.
            CaptureTalentStacks(talentStatuses);

            base.OnEnter();
            // These subscriptions are added here and removed in OnExit. They must stay paired, or
            // re-entering the panel would attach each handler twice.
            POBInputManager.OnReturn += TalentUIElement.HandleReturnClick;
            TalentInventory.OnTalentChange += HandleTalentChange;
            resetButton.onClick.AddListener(HandleResetTalents);
        }

        public override void OnExit()
        {
            base.OnExit();
            POBInputManager.OnReturn -= TalentUIElement.HandleReturnClick;
            TalentInventory.OnTalentChange -= HandleTalentChange;
            resetButton.onClick.RemoveListener(HandleResetTalents);
            previousTalentStacks.Clear();
            // Save data is written on every exit, whether or not anything changed.
            SaveTalents();
        }

        private void SaveTalents()
        {
            var talentInventory = PersistentSingleton<Player>.Instance.Core.GetCoreComponent<PlayerInventory>().TalentInventory;
            SaveUtilities.AddPermKeyAndFlush(SaveUtilities.TalentsKey, talentInventory.BuildSaveData());
        }

        private void HandleTalentChange(Core _, Dictionary<TalentDataSO, TalentStatus> data)
        {
            // Example: a snapshot of {A:1, B:2} and new data of {A:2, B:2, C:1} yield [A, C].
            var increasedTalents = GetStackIncreasedTalents(previousTalentStacks, data);
            talentUI.InitializeTalentUI(increasedTalents);
            UpdateTalents(data, true);

            if (increasedTalents.Count > 0)
                talentUI.PlayQueuedUnlockAnimations(increasedTalents);

            // Re-snapshot so the next event is compared with this state.
            CaptureTalentStacks(data);
        }

        private void UpdateTalents(Dictionary<TalentDataSO, TalentStatus> data, bool immediate = false)
        {
            // Every status is applied in this first pass before any element redraws. Talents
            // without a UI element are skipped.
            foreach (var element in data)
            {
                if (!talentUI.TalentUIElements.TryGetValue(element.Key, out var ui))
                    continue;

                ui.SetStatus(element.Value.Stacks, element.Value.IsUnlocked);
            }

            foreach (var element in data)
            {
                if (!talentUI.TalentUIElements.TryGetValue(element.Key, out var ui))
                    continue;

                ui.UpdateUI(immediate);
            }

            // Preview elements are redrawn whether or not they appear in the data.
            foreach (var element in talentUI.PreviewTalentUIElements.Values)
                element.UpdateUI(immediate);
        }

        private void CaptureTalentStacks(Dictionary<TalentDataSO, TalentStatus> data)
        {
            previousTalentStacks.Clear();
            foreach (var element in data)
                previousTalentStacks[element.Key] = element.Value.Stacks;
        }

        private static List<TalentDataSO> GetStackIncreasedTalents(Dictionary<TalentDataSO, int> previousStacks, Dictionary<TalentDataSO, TalentStatus> currentStatuses)
        {
            var increasedTalents = new List<TalentDataSO>();
            foreach (var element in currentStatuses)
            {
                // A talent missing from the snapshot leaves the count at 0, so any stacks it has
                // now count as an increase.
                previousStacks.TryGetValue(element.Key, out var previousStackCount);
                if (element.Value.Stacks > previousStackCount)
                    increasedTalents.Add(element.Key);
            }

            return increasedTalents;
        }

        private void HandleResetTalents()
        {
            var talentInventory = PersistentSingleton<Player>.Instance.Core.GetCoreComponent<PlayerInventory>().TalentInventory;
            // No refresh happens here directly. The display updates only through
            // HandleTalentChange.
            talentInventory.ResetAll(true);
        }
    }
}
