/*
 * Shows the achievement list in one scrollable panel, optionally filtered by category from a
 * dropdown. Each Refresh asks the AchievementManager for definitions, sorts them, grows a pool of
 * row widgets to fit, binds each visible row to its state and progress, and hides the leftover
 * rows. It then writes an "unlocked/total" summary and scrolls back to the top.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelnoLio.Achievement;
using TelnoLio.Core;

namespace DALROVO
{
    /// <summary>
    /// Achievements panel.
    /// PanelKey = <see cref="POBPanelKey.AchievementPanel"/> = 41.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")]
    public sealed class POBAchievementPanel : BasePanel
    {
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text summaryText;
        [SerializeField] private RectTransform entryContainer;
        [SerializeField] private POBAchievementPanelEntry entryPrefab;
        [SerializeField] private TMP_Dropdown categoryDropdown;
        [SerializeField] private ScrollRect scrollRect;

        /// <summary>
        /// Pooled rows reused across refreshes; the pool only grows, and rows beyond the current
        /// count are deactivated rather than destroyed.
        /// </summary>
        private readonly List<POBAchievementPanelEntry> entries = new();
        /// <summary>
        /// Reused scratch list, cleared at the start of every Refresh so no definitions carry over
        /// between calls.
        /// </summary>
        private readonly List<AchievementSO> achievementBuffer = new(96);
        /// <summary>
        /// A null filter means all categories.
        /// </summary>
        private AchievementCategory? categoryFilter;

        protected override UniTask OnInitAsync()
        {
            PanelKey = POBPanelKey.AchievementPanel;
            PanelBgType = PanelBGType.Transparent;
            CanPlayerClose = true;

            if (titleText)
                titleText.SetText("Achievements", true);

            ConfigureCategoryDropdown();
            return UniTask.CompletedTask;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Refresh();
        }

        public void SetCategoryFilter(AchievementCategory? category)
        {
            categoryFilter = category;
            Refresh();
        }

        /// <summary>
        /// Rebuilds the whole list; it runs on every OnEnter and every filter change.
        /// </summary>
        public void Refresh()
        {
            AchievementManager manager = ResolveManager();
            achievementBuffer.Clear();

            // With no manager the buffer stays empty, so the later loops that call manager methods
            // never run and the summary reads "0/0".
            if (manager != null)
            {
                if (categoryFilter.HasValue)
                    manager.GetAchievementsByCategory(categoryFilter.Value, achievementBuffer);
                else
                    achievementBuffer.AddRange(manager.GetAllAchievements());
            }

            achievementBuffer.Sort(CompareAchievements);
            EnsureEntryPool(achievementBuffer.Count);

            int unlockedCount = 0;
            for (int i = 0; i < achievementBuffer.Count; i++)
            {
                AchievementState state = manager.GetState(achievementBuffer[i]);
                // Displayed counts as unlocked too, matching the rule the row widget uses for its
                // completed marker.
                if (state == AchievementState.Unlocked || state == AchievementState.Displayed)
                    unlockedCount++;
            }

            // The pool may be smaller than the list when the prefab or container is missing, so
            // only rows that exist are bound.
            int boundCount = Mathf.Min(achievementBuffer.Count, entries.Count);
            for (int i = 0; i < boundCount; i++)
            {
                AchievementSO definition = achievementBuffer[i];
                entries[i].Bind(definition, manager.GetState(definition), manager.GetProgress(definition));
                entries[i].gameObject.SetActive(true);
            }

            for (int i = boundCount; i < entries.Count; i++)
                entries[i].gameObject.SetActive(false);

            if (summaryText)
            {
                summaryText.SetText(string.Format(
                    "{0}/{1}",
                    unlockedCount,
                    achievementBuffer.Count), true);
            }

            if (scrollRect)
                scrollRect.verticalNormalizedPosition = 1f;
        }

        private void ConfigureCategoryDropdown()
        {
            if (!categoryDropdown)
                return;

            categoryDropdown.ClearOptions();
            // Option 0 is "All", and option n maps to the (n-1)th enum value.
            // HandleCategoryChanged relies on the same Enum.GetValues order to undo this mapping.
            List<string> options = new()
            {
                "All",
            };

            foreach (AchievementCategory category in Enum.GetValues(typeof(AchievementCategory)))
                options.Add(category.ToString());

            categoryDropdown.AddOptions(options);
            // Removing the listener before adding it keeps a single subscription if this setup
            // runs more than once.
            categoryDropdown.onValueChanged.RemoveListener(HandleCategoryChanged);
            categoryDropdown.onValueChanged.AddListener(HandleCategoryChanged);
        }

        private void HandleCategoryChanged(int optionIndex)
        {
            // An index of 0, or any negative value, clears the filter.
            if (optionIndex <= 0)
            {
                SetCategoryFilter(null);
                return;
            }

            var categories = (AchievementCategory[])Enum.GetValues(typeof(AchievementCategory));
            // The clamp keeps an out-of-range option index on the last category instead of
            // throwing.
            SetCategoryFilter(categories[Mathf.Clamp(optionIndex - 1, 0, categories.Length - 1)]);
        }

        private void EnsureEntryPool(int count)
        {
            if (!entryPrefab || !entryContainer)
                return;

            while (entries.Count < count)
            {
                // New rows are parented under the container and get the localized font applied
                // once, when they are created.
                var entry = UnityEngine.Object.Instantiate(entryPrefab, entryContainer);
                LocalizedUIFontManager.ApplyTo(entry.gameObject);
                entries.Add(entry);
            }
        }

        private static AchievementManager ResolveManager()
        {
            // Falls back to a scene search when the singleton instance is not set, and may still
            // return null.
            return Singleton<AchievementManager>.Instance != null
                ? Singleton<AchievementManager>.Instance
                : UnityEngine.Object.FindFirstObjectByType<AchievementManager>();
        }

        /// <summary>
        /// Missing or destroyed assets sort last. Otherwise rows are ordered by SortOrder, with
        /// ties broken by ordinal AchievementId so the order stays stable across refreshes.
        /// </summary>
        private static int CompareAchievements(AchievementSO left, AchievementSO right)
        {
            if (ReferenceEquals(left, right))
                return 0;
            if (!left)
                return 1;
            if (!right)
                return -1;

            int orderCompare = left.SortOrder.CompareTo(right.SortOrder);
            return orderCompare != 0
                ? orderCompare
                : string.CompareOrdinal(left.AchievementId, right.AchievementId);
        }
    }
}
