/*
 * Drives a closable archive browser that lists archive snapshots from POBArchiveRuntime in a grid,
 * filtered by a category dropdown, with a detail page for the chosen entry. Entering registers the
 * panel as a view, so runtime changes call Refresh, which waits for loading, rebuilds the
 * dropdown, then rebuilds the grid. The grid reuses a pool of spawned entry widgets by index
 * against currentSnapshots, and selectedArchiveId links the highlighted widget to the detail page.
 * Picking a widget marks it read and swaps the browser page for the detail page; the back button
 * swaps them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    [MovedFrom(true, null, "POB.Runtime", null)]
    public sealed class ArchivePanel : BasePanel, IPOBArchiveView, IPanelWarmup
    {
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private TextMeshProUGUI progressText;
        [SerializeField] private TMP_Dropdown categoryDropdown;
        [SerializeField] private GameObject browserPage;
        [SerializeField] private GameObject detailPage;
        [SerializeField] private ScrollRect gridScrollRect;
        [SerializeField] private RectTransform gridContent;
        [SerializeField] private ArchivePanelEntry entryPrefab;
        [SerializeField] private Button detailBackButton;
        [SerializeField] private TextMeshProUGUI detailTitleText;
        [SerializeField] private TextMeshProUGUI detailStateText;
        [SerializeField] private TextMeshProUGUI detailPreviewText;
        [SerializeField] private TextMeshProUGUI detailContentText;
        [SerializeField] private ScrollRect detailScrollRect;
        [SerializeField] private TextMeshProUGUI footerText;
        [SerializeField] private TextMeshProUGUI requirementText;

        /// <summary>
        /// Pool of spawned widgets that only grows; widget i shows currentSnapshots[i], and widgets
        /// past the snapshot count are deactivated rather than destroyed.
        /// </summary>
        private readonly List<ArchivePanelEntry> spawnedEntries = new List<ArchivePanelEntry>();
        /// <summary>
        /// Dropdown option i maps to categoryKeys[i]; slot 0 is always the empty string, which
        /// GetSnapshots treats as every category.
        /// </summary>
        private readonly List<string> categoryKeys = new List<string>();
        private List<ArchiveEntrySnapshot> currentSnapshots = new List<ArchiveEntrySnapshot>();
        /// <summary>
        /// Ordinal id of the highlighted entry; when null, empty or absent from the current list,
        /// RebuildGrid replaces it with the first snapshot's id.
        /// </summary>
        private string selectedArchiveId;
        private string selectedCategory;
        /// <summary>
        /// Guards RefreshAsync so overlapping refreshes don't rebuild the widgets at the same time.
        /// </summary>
        private bool isRefreshing;

        protected override async UniTask OnInitAsync()
        {
            PanelKey = POBPanelKey.ArchivePanel;
            PanelBgType = PanelBGType.Transparent;
            CanPlayerClose = true;
            ShowPlayerResourceLayout = false;
            KeepTimeRunning = false;

            // Listeners are added once here and removed in OnDestroy, so entering the panel
            // repeatedly doesn't stack handlers.
            if (categoryDropdown)
            {
                categoryDropdown.onValueChanged.AddListener(HandleCategoryChanged);
            }

            if (detailBackButton)
            {
                detailBackButton.onClick.AddListener(ShowBrowserPage);
            }

            // Init waits for the archive assets, so later refreshes find the load already
            // completed.
            await POBArchiveRuntime.EnsureLoadedAsync();
        }

        public override void OnEnter()
        {
            // Registered before the first Refresh so later runtime changes reach this panel;
            // OnExit and OnDestroy both unregister, which is harmless twice because the runtime
            // holds views in a set.
            POBArchiveRuntime.RegisterView(this);
            base.OnEnter();
            Refresh();
        }

        public override void OnExit()
        {
            POBArchiveRuntime.UnregisterView(this);
            base.OnExit();
        }

        protected override void OnDestroy()
        {
            if (categoryDropdown)
            {
                categoryDropdown.onValueChanged.RemoveListener(HandleCategoryChanged);
            }

            if (detailBackButton)
            {
                detailBackButton.onClick.RemoveListener(ShowBrowserPage);
            }

            POBArchiveRuntime.UnregisterView(this);
            base.OnDestroy();
        }

        public void Refresh()
        {
            // Fire-and-forget: callers, including the runtime's view refresh loop, don't wait for
            // the rebuild.
            RefreshAsync().Forget();
        }

        public async UniTask WarmupAsync(System.Threading.CancellationToken cancellationToken)
        {
            await POBArchiveRuntime.EnsureLoadedAsync();
            // Cancellation is only checked once loading has finished; the shared load itself keeps
            // running.
            cancellationToken.ThrowIfCancellationRequested();
        }

        private async UniTask RefreshAsync()
        {
            // A refresh requested while one is running returns here and is not queued.
            if (isRefreshing)
            {
                return;
            }

            isRefreshing = true;
            try
            {
                await POBArchiveRuntime.EnsureLoadedAsync();
                RebuildCategories();
                RebuildGrid();
            }
            finally
            {
                // Reset in finally so an exception during a rebuild doesn't block every later
                // refresh.
                isRefreshing = false;
            }
        }

        private void RebuildCategories()
        {
            // Keeps the previous filter only if that category still exists; e.g. filter "lore"
            // after all lore entries are gone becomes "" and the dropdown shows index 0.
            string currentCategory = selectedCategory;
            categoryKeys.Clear();
            categoryKeys.Add(string.Empty);
            categoryKeys.AddRange(POBArchiveRuntime.GetCategories());

            if (!categoryKeys.Contains(currentCategory))
            {
                currentCategory = string.Empty;
            }

            selectedCategory = currentCategory;
            if (!categoryDropdown)
            {
                return;
            }

            categoryDropdown.ClearOptions();
            categoryDropdown.AddOptions(categoryKeys.Select(ResolveCategoryLabel).ToList());
            // IndexOf cannot return -1 here after the reset above; Max still clamps it to the All
            // option.
            int index = Mathf.Max(0, categoryKeys.IndexOf(selectedCategory));
            // Set without notification so HandleCategoryChanged doesn't run, which would clear the
            // selection and rebuild the grid a second time.
            categoryDropdown.SetValueWithoutNotify(index);
        }

        private void RebuildGrid()
        {
            // Snapshots are fetched fresh on each rebuild, so unlock and read states match the
            // current save data.
            currentSnapshots = POBArchiveRuntime.GetSnapshots(selectedCategory);
            int unlockedCount = currentSnapshots.Count(snapshot => snapshot.IsUnlocked);
            int totalCount = currentSnapshots.Count;

            if (titleText)
            {
                titleText.text = LocalizeUi("Archive.PanelTitle", "Archives");
            }

            if (progressText)
            {
                // Counts only within the current filter; e.g. 3 unlocked of 5 listed shows "3/5".
                progressText.text = $"{unlockedCount}/{totalCount}";
            }

            EnsureEntryCount(totalCount);
            // If the prefab or content is unassigned the pool stays smaller than totalCount, and
            // only existing widgets get bound.
            for (int i = 0; i < spawnedEntries.Count; i++)
            {
                bool active = i < totalCount;
                spawnedEntries[i].gameObject.SetActive(active);
                if (!active)
                {
                    continue;
                }

                ArchiveEntrySnapshot snapshot = currentSnapshots[i];
                bool selected = string.Equals(snapshot.ArchiveId, selectedArchiveId, StringComparison.Ordinal);
                spawnedEntries[i].Bind(snapshot, selected, SelectSnapshot);
            }

            // With no snapshots, FirstOrDefault returns a default snapshot whose ArchiveId matches
            // nothing in the empty list, so RefreshDetail falls through to the empty detail state.
            if (string.IsNullOrEmpty(selectedArchiveId) || currentSnapshots.All(snapshot => snapshot.ArchiveId != selectedArchiveId))
            {
                selectedArchiveId = currentSnapshots.FirstOrDefault().ArchiveId;
            }

            // Rebinds because the selection may have changed after the loop above bound the
            // widgets.
            RepaintSelection();
            RefreshGridLayout();

            // An open detail page is refreshed in place with the new data; otherwise the browser
            // page is shown.
            if (!IsDetailPageVisible())
            {
                ShowBrowserPage();
            }
            else
            {
                RefreshDetail();
            }

            if (gridScrollRect)
            {
                // A normalized position of 1 is the top of the scroll view.
                gridScrollRect.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Instantiates under gridContent until the pool holds count widgets, applying localized
        /// fonts to each new one; existing widgets are reused as they are.
        /// </summary>
        private void EnsureEntryCount(int count)
        {
            if (!entryPrefab || !gridContent)
            {
                return;
            }

            while (spawnedEntries.Count < count)
            {
                ArchivePanelEntry entry = Instantiate(entryPrefab, gridContent);
                LocalizedUIFontManager.ApplyTo(entry.gameObject);
                entry.gameObject.SetActive(true);
                spawnedEntries.Add(entry);
            }
        }

        private void RefreshGridLayout()
        {
            if (!gridContent)
            {
                return;
            }

            // Forces layout now so widgets that were just spawned or activated are positioned
            // immediately instead of on a later canvas update.
            LayoutRebuilder.ForceRebuildLayoutImmediate(gridContent);
            Canvas.ForceUpdateCanvases();
        }

        private void SelectSnapshot(ArchiveEntrySnapshot snapshot)
        {
            selectedArchiveId = snapshot.ArchiveId;
            // Only unlocked, unread entries are marked read; MarkRead saves and refreshes
            // registered views, which can rebuild this panel, so the detail page is shown last.
            if (snapshot.IsUnlocked && !snapshot.IsRead)
            {
                POBArchiveRuntime.MarkRead(snapshot.ArchiveId);
            }

            RefreshDetail();
            RepaintSelection();
            ShowDetailPage();
        }

        private void RefreshDetail()
        {
            // Linear ordinal search; a null or empty selection, or an id missing from the current
            // list, leaves the detail page in its empty state.
            ArchiveEntrySnapshot? snapshot = null;
            foreach (ArchiveEntrySnapshot item in currentSnapshots)
            {
                if (string.Equals(item.ArchiveId, selectedArchiveId, StringComparison.Ordinal))
                {
                    snapshot = item;
                    break;
                }
            }

            if (!snapshot.HasValue)
            {
                SetDetailEmpty();
                return;
            }

            ArchiveEntrySnapshot value = snapshot.Value;
            if (detailTitleText)
            {
                detailTitleText.text = value.Title;
            }

            if (detailStateText)
            {
                detailStateText.text = value.StateLabel;
            }

            if (detailPreviewText)
            {
                detailPreviewText.text = value.Preview;
            }

            if (detailContentText)
            {
                detailContentText.text = value.Content;
            }

            if (requirementText)
            {
                // E.g. a label "Chapter 2" shows as "Requirement: Chapter 2" with the fallback
                // prefix; the runtime gives unlocked snapshots an empty label, which blanks the
                // line.
                requirementText.text = string.IsNullOrEmpty(value.RequirementLabel) ? string.Empty : LocalizeUi("Archive.RequirementPrefix", "Requirement") + ": " + value.RequirementLabel;
            }

            if (footerText)
            {
                footerText.text = LocalizeUi("Archive.Footer", "Back");
            }

            if (detailScrollRect)
            {
                detailScrollRect.verticalNormalizedPosition = 1f;
            }
        }

        private void SetDetailEmpty()
        {
            string emptyText = LocalizeUi("Archive.Empty", "No archives");
            if (detailTitleText)
            {
                detailTitleText.text = emptyText;
            }

            if (detailStateText)
            {
                detailStateText.text = string.Empty;
            }

            if (detailPreviewText)
            {
                detailPreviewText.text = string.Empty;
            }

            if (detailContentText)
            {
                detailContentText.text = emptyText;
            }

            if (requirementText)
            {
                requirementText.text = string.Empty;
            }

            if (footerText)
            {
                footerText.text = LocalizeUi("Archive.Footer", "Back");
            }
        }

        private void RepaintSelection()
        {
            // Bounded by both lists, since the pool can be shorter than the snapshot list when the
            // prefab or content is unassigned.
            for (int i = 0; i < currentSnapshots.Count && i < spawnedEntries.Count; i++)
            {
                ArchiveEntrySnapshot snapshot = currentSnapshots[i];
                bool selected = string.Equals(snapshot.ArchiveId, selectedArchiveId, StringComparison.Ordinal);
                spawnedEntries[i].Bind(snapshot, selected, SelectSnapshot);
            }
        }

        private void ShowBrowserPage()
        {
            if (browserPage)
            {
                browserPage.SetActive(true);
            }

            if (detailPage)
            {
                detailPage.SetActive(false);
            }

            if (requirementText)
            {
                requirementText.text = string.Empty;
            }

            if (footerText)
            {
                footerText.text = LocalizeUi("Archive.Footer", "Back");
            }

            // Rebinding refreshes the highlight when returning from the detail page.
            RepaintSelection();
        }

        private void ShowDetailPage()
        {
            if (browserPage)
            {
                browserPage.SetActive(false);
            }

            if (detailPage)
            {
                detailPage.SetActive(true);
            }

            if (detailScrollRect)
            {
                detailScrollRect.verticalNormalizedPosition = 1f;
            }

            if (detailBackButton)
            {
                // The back button is passed to SetSelected once the detail page is active.
                SetSelected(detailBackButton.gameObject);
            }
        }

        private bool IsDetailPageVisible()
        {
            // Checks activeSelf, so the page counts as visible even if a parent object is
            // inactive.
            return detailPage && detailPage.activeSelf;
        }

        private void HandleCategoryChanged(int index)
        {
            // Out-of-range indexes are ignored; a valid change clears the selection so RebuildGrid
            // picks the first entry of the new category.
            if (index < 0 || index >= categoryKeys.Count)
            {
                return;
            }

            selectedCategory = categoryKeys[index];
            selectedArchiveId = string.Empty;
            RebuildGrid();
        }

        private string ResolveCategoryLabel(string category)
        {
            // The empty key is the All option; e.g. "lore" looks up "Archive.Category.lore" and
            // falls back to "lore" itself.
            if (string.IsNullOrEmpty(category))
            {
                return LocalizeUi("Archive.Category.All", "All");
            }

            return LocalizeUi("Archive.Category." + category, category);
        }

        private static string LocalizeUi(string key, string fallback)
        {
            // Falls back when no text config or UI table exists, or when the lookup gives empty
            // text or the key itself ignoring case; e.g. "archive.footer" for key "Archive.Footer"
            // yields "Back".
            if (textConfig == null || textConfig.UIContent == null)
            {
                return fallback;
            }

            string resolved = POBUtilities.LocalizationUtilities.GetText(textConfig.UIContent, key);
            return !string.IsNullOrEmpty(resolved) && !string.Equals(resolved, key, StringComparison.OrdinalIgnoreCase)
                ? resolved
                : fallback;
        }
    }
}
