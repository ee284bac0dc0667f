/*
 * Shows the card collection as a sidebar of card series and a virtualized grid of the selected
 * series' cards, and lets the player ban or unban whole series. When the panel is enabled, Open
 * drops saved bans for series that have no selectable cards, then GenerateAsync builds the series
 * views once, lays out the sidebar and grid, and creates one button per series. Later refreshes
 * rebuild the views from the save data and relabel the existing buttons rather than recreating
 * them. Ban changes write into SaveUtilities.BannedCardSeries, rebuild the views, and raise
 * CollectionStatusChanged, and the bans are saved again on disable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class CardCollectionPanel : MonoSingleton<CardCollectionPanel>, ICollectionStatusProvider, ICollectionBanStatusProvider, ICollectionLocalizationRefreshTarget
    {
        /// <summary>
        /// Used as the grid's cell template; it is deactivated in PrepareRuntimeLayout so the
        /// template itself never shows among the cards.
        /// </summary>
        [SerializeField] private CardCollectionElement cardPrefab;
        [SerializeField] private InventorySynergyElement synergyPrefab;
        /// <summary>
        /// When set, series buttons are cloned from this prefab. Otherwise they are cloned from
        /// synergyPrefab, and with neither set no buttons are built.
        /// </summary>
        [SerializeField] private GameObject seriesButtonPrefab;
        [SerializeField] private RectTransform groupPrefab;
        /// <summary>
        /// Must be a RectTransform under a ScrollRect for the grid to be set up; otherwise
        /// PrepareRuntimeLayout stops early and no grid exists.
        /// </summary>
        [SerializeField] private Transform cardLayout;
        [SerializeField] private ScrollRect seriesScrollRect;
        [SerializeField] private RectTransform seriesContent;
        /// <summary>
        /// Marker that is reparented under the selected series button and pops in there.
        /// </summary>
        [SerializeField] private Transform seriesSelectionObject;
        [SerializeField] private TextMeshProUGUI banAmount;
        [Header("可选：固定系列显示顺序")]
        [SerializeField] private ItemSeries[] fixedSeriesOrder;
        [SerializeField] private POBButtonSelector banAmountButton;
        /// <summary>
        /// Passed unchanged to the virtual grid's Init as its buffer row count.
        /// </summary>
        [SerializeField, Min(0)] private int virtualGridBufferRows = 2;
        /// <summary>
        /// Fraction of the width given to the sidebar, used only when the sidebar is built at
        /// runtime.
        /// </summary>
        [SerializeField, Range(0.12f, 0.4f)] private float runtimeSeriesSidebarRatio = 0.22f;

        /// <summary>
        /// Ordered list that drives button order and the fallback selection. seriesViewMap holds
        /// the same views keyed by series for lookups.
        /// </summary>
        private readonly List<CardCollectionSeriesView> seriesViews = new List<CardCollectionSeriesView>();
        private readonly Dictionary<ItemSeries, CardCollectionSeriesView> seriesViewMap = new Dictionary<ItemSeries, CardCollectionSeriesView>();
        private readonly Dictionary<ItemSeries, SeriesButtonEntry> seriesButtons = new Dictionary<ItemSeries, SeriesButtonEntry>();
        /// <summary>
        /// Each series maps to the Button whose click selects or bans it and which gets focus when
        /// the series is selected.
        /// </summary>
        private readonly Dictionary<ItemSeries, Button> seriesClickTargets = new Dictionary<ItemSeries, Button>();
        private ScrollRect cardScrollRect;
        private RectTransform cardContent;
        private RectTransform runtimeRoot;
        private CardCollectionVirtualGrid virtualGrid;
        private ItemSeries currentSeries;
        /// <summary>
        /// generated is set once the layout and buttons exist. generating blocks a second
        /// GenerateAsync while one is still before or at its await.
        /// </summary>
        private bool generated;
        private bool generating;

        private static HashSet<ItemSeries> bannedSeries => SaveUtilities.BannedCardSeries;
        private HashSet<string> collectedCardIDs => SaveUtilities.CollectedCardIDs;
        private static TextConfig textConfig => ConfigInitSingleton<TextConfig>.Current;
        private static PickupConfig pickupConfig => ConfigInitSingleton<PickupConfig>.Current;

        /// <summary>
        /// Loads the collected card IDs and the card bans into SaveUtilities before the panel reads
        /// them through the properties above.
        /// </summary>
        public override UniTask InitAsync()
        {
            SaveUtilities.LoadCardCollection();
            SaveUtilities.LoadCardBan();
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Each subscription here is removed in OnDisable, so repeated enable and disable cycles
        /// never stack handlers.
        /// </summary>
        private void OnEnable()
        {
            if (banAmountButton)
                banAmountButton.OnSelected += HandleBanAmount;
            if (banAmountButton)
                banAmountButton.OnDeselected += HandleHideDescription;

            TalentInventory.OnTalentChange += HandleTalentChange;
            Open();
        }

        /// <summary>
        /// Saves bans on every disable, so changes made while the panel was open are kept even if
        /// they were not saved right away.
        /// </summary>
        private void OnDisable()
        {
            if (cardLayout)
                UIUtility.KillStaggerFade(cardLayout);
            if (banAmountButton)
                banAmountButton.OnSelected -= HandleBanAmount;
            if (banAmountButton)
                banAmountButton.OnDeselected -= HandleHideDescription;
            TalentInventory.OnTalentChange -= HandleTalentChange;
            SaveUtilities.SaveCardBan();
        }

        /// <summary>
        /// A talent change can change which cards are selectable or banned, so views, labels,
        /// visible cells and the ban counter are all rebuilt.
        /// </summary>
        private void HandleTalentChange(DALROVO.CoreSystem.Core core, Dictionary<DALROVO.Item.TalentDataSO, DALROVO.Talent.TalentStatus> data)
        {
            RefreshSeriesViews();
            RefreshSeriesButtons();
            virtualGrid?.RefreshVisible();
            UpdateBanText();
        }

        private void HandleHideDescription()
            => DescriptionText.HideSelection();

        /// <summary>
        /// GenerateAsync runs synchronously up to its first await, so on the first open the views
        /// and buttons already exist when the following refresh and select run. The forced select
        /// re-applies currentSeries to the grid on later opens.
        /// </summary>
        private void Open()
        {
            NormalizeBanListForVisibility();
            GenerateAsync().Forget();
            RefreshSeriesViews();
            RefreshSeriesButtons();
            SelectSeries(currentSeries, true);
            UpdateBanText();
        }

        public void RefreshLocalization()
        {
            RefreshSeriesViews();
            RefreshSeriesButtons();
            virtualGrid?.RefreshVisible();
            UpdateBanText();
        }

        /// <summary>
        /// Returns early without setting generated when there are no cards or no views, so the next
        /// Open tries again.
        /// </summary>
        private async UniTask GenerateAsync()
        {
            if (generated || generating)
                return;

            generating = true;
            var allCards = CardDataProvider.GetSelectableCards().ToList();
            if (allCards.Count == 0)
            {
                generating = false;
                return;
            }

            seriesViews.Clear();
            seriesViewMap.Clear();
            // CollectionBanAccess's effective banned set is passed only to fill each view's banned
            // flag. Button ban visuals come from IsCardVisuallyBanned.
            foreach (var view in BuildSeriesViews(allCards, fixedSeriesOrder, collectedCardIDs, CollectionBanAccess.GetEffectivePlayerBannedCardSeries()))
            {
                seriesViews.Add(view);
                seriesViewMap[view.Series] = view;
            }

            if (seriesViews.Count == 0)
            {
                generating = false;
                return;
            }

            // Applies the platform UI variant before the layout is measured, so the sizes read
            // below match the active variant.
            var uiVariants = GetComponent<PlatformUiVariantController>();
            uiVariants?.ApplyCurrent();

            PrepareRuntimeLayout();
            BuildSeriesButtons();
            generated = true;
            currentSeries = seriesViews[0].Series;
            // Forces the canvas and the three layouts to rebuild now, so the grid and sidebar have
            // real sizes before the first SetCards.
            ForceCollectionLayoutRebuild();
            SelectSeries(currentSeries, true);
            // Waits until after the frame's late update, when layout has settled, then lets the
            // grid recompute its visible cells.
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
            virtualGrid?.RefreshVisibleAfterLayout();
            generating = false;
        }

        private void ForceCollectionLayoutRebuild()
        {
            Canvas.ForceUpdateCanvases();
            if (cardLayout is RectTransform cardLayoutRect)
                LayoutRebuilder.ForceRebuildLayoutImmediate(cardLayoutRect);
            if (cardScrollRect != null && cardScrollRect.transform is RectTransform cardScrollRect2)
                LayoutRebuilder.ForceRebuildLayoutImmediate(cardScrollRect2);
            if (seriesScrollRect != null && seriesScrollRect.transform is RectTransform seriesScrollRect2)
                LayoutRebuilder.ForceRebuildLayoutImmediate(seriesScrollRect2);
        }

        /// <summary>
        /// Lazy iterator, so nothing is grouped until the caller enumerates it. Null cards yield
        /// nothing and null entries are skipped. Example: fixedOrder [B] with A holding 3 cards, B
        /// 1 and C 5 yields B, then C, then A.
        /// </summary>
        public static IEnumerable<CardCollectionSeriesView> BuildSeriesViews(
            IEnumerable<CardDataSO> cards,
            IEnumerable<ItemSeries> fixedOrder,
            ISet<string> collectedIds,
            ISet<ItemSeries> banned)
        {
            if (cards == null)
                yield break;

            // Within a series, cards are sorted by ascending Rarity. This order is what the grid
            // receives.
            var groupedCache = cards
                .Where(c => c != null)
                .GroupBy(c => c.ItemSeries)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<CardDataSO>)g.OrderBy(c => c.Rarity).ToList());

            var orderedSeries = new List<ItemSeries>();
            if (fixedOrder != null)
            {
                foreach (var series in fixedOrder)
                {
                    // A fixed-order series with no cards is skipped, and a series listed twice is
                    // added once.
                    if (groupedCache.ContainsKey(series) && !orderedSeries.Contains(series))
                        orderedSeries.Add(series);
                }
            }

            orderedSeries.AddRange(groupedCache.Keys
                .Where(series => !orderedSeries.Contains(series))
                .OrderByDescending(series => groupedCache[series].Count));

            foreach (var series in orderedSeries)
            {
                var seriesCards = groupedCache[series];
                // With no collected set every series reports 0 unlocked. Otherwise it counts the
                // series' cards whose ID is in the set.
                var unlockedCount = collectedIds == null
                    ? 0
                    : seriesCards.Count(card => collectedIds.Contains(card.ID));
                yield return new CardCollectionSeriesView(series, seriesCards, unlockedCount, banned != null && banned.Contains(series));
            }
        }

        /// <summary>
        /// Drops bans for series that have no selectable card, so a hidden series cannot hold a ban
        /// slot. The save is written only when something was actually removed.
        /// </summary>
        private void NormalizeBanListForVisibility()
        {
            var visibleSeries = CardDataProvider.GetSelectableCards()
                .Where(card => card != null)
                .Select(card => card.ItemSeries)
                .ToList();

            // With no selectable cards yet the visible set is unknown, so saved bans are kept.
            if (visibleSeries.Count == 0)
                return;

            if (RemoveBannedSeriesWithoutVisibleCards(bannedSeries, visibleSeries) <= 0)
                return;

            SaveUtilities.SaveCardBan();
        }

        /// <summary>
        /// Iterates over a copy of the set because entries are removed while looping. A null
        /// visibleSeries counts as empty and unbans every series. Example: banned {A, B} and
        /// visible [A] removes B and returns 1.
        /// </summary>
        internal static int RemoveBannedSeriesWithoutVisibleCards(ISet<ItemSeries> banned, IEnumerable<ItemSeries> visibleSeries)
        {
            if (banned == null)
                return 0;

            var visible = visibleSeries?.ToHashSet() ?? new HashSet<ItemSeries>();
            var removed = 0;

            foreach (var series in banned.ToList())
            {
                if (visible.Contains(series))
                    continue;

                if (banned.Remove(series))
                    removed++;
            }

            return removed;
        }

        /// <summary>
        /// Does nothing until GenerateAsync has filled the list once, so refresh events that arrive
        /// before generation do not build views early.
        /// </summary>
        private void RefreshSeriesViews()
        {
            if (seriesViews.Count == 0)
                return;

            seriesViews.Clear();
            seriesViewMap.Clear();
            foreach (var view in BuildSeriesViews(CardDataProvider.GetSelectableCards(), fixedSeriesOrder, collectedCardIDs, CollectionBanAccess.GetEffectivePlayerBannedCardSeries()))
            {
                seriesViews.Add(view);
                seriesViewMap[view.Series] = view;
            }
        }

        /// <summary>
        /// A designer-provided sidebar is used when both its ScrollRect and content are set.
        /// Otherwise a split layout is built, only once, because runtimeRoot is then non-null. The
        /// grid component is reused if present and added if not.
        /// </summary>
        private void PrepareRuntimeLayout()
        {
            if (!cardLayout || !cardPrefab)
                return;

            cardContent = cardLayout as RectTransform;
            cardScrollRect = cardLayout.GetComponentInParent<ScrollRect>(true);
            if (cardScrollRect == null || cardContent == null)
                return;

            if (groupPrefab)
                groupPrefab.gameObject.SetActive(false);
            if (cardPrefab)
                cardPrefab.gameObject.SetActive(false);

            if (HasConfiguredSeriesSidebar(seriesScrollRect, seriesContent))
            {
                ConfigureSeriesScrollRect(seriesScrollRect, seriesContent);
            }
            else if (runtimeRoot == null)
            {
                CreateRuntimeSplitLayout();
            }

            virtualGrid = cardLayout.GetComponent<CardCollectionVirtualGrid>();
            if (virtualGrid == null)
                virtualGrid = cardLayout.gameObject.AddComponent<CardCollectionVirtualGrid>();
            virtualGrid.Init(this, cardScrollRect, cardContent, cardPrefab, virtualGridBufferRows);
        }

        public static bool HasConfiguredSeriesSidebar(ScrollRect configuredScrollRect, RectTransform configuredContent)
            => configuredScrollRect != null && configuredContent != null;

        /// <summary>
        /// Example: "Fire", 3, 10 and pure red give "Fire &lt;color=#FF0000&gt;3/10&lt;/color&gt;".
        /// ToHtmlStringRGB drops alpha, so only six hex digits appear.
        /// </summary>
        public static string FormatSeriesButtonLabel(string seriesName, int unlockedCount, int totalCount, Color seriesColor)
        {
            string hexColor = ColorUtility.ToHtmlStringRGB(seriesColor);
            return $"{seriesName} <color=#{hexColor}>{unlockedCount}/{totalCount}</color>";
        }

        public static string FormatCollectionCountText(int currentCount, int totalCount)
            => CollectionStatusUtility.FormatCount(currentCount, totalCount);

        /// <summary>
        /// Inserts a wrapper in the card scroll view's slot, copying its anchors, offsets and
        /// sibling index so the area and draw order stay the same. The scroll view then moves
        /// inside the wrapper beside a new sidebar. With ratio 0.22 the sidebar spans 0 to 0.22 of
        /// the width less 10 units, and the cards span 0.22 to 1 plus 10 units, leaving a 20-unit
        /// gap.
        /// </summary>
        private void CreateRuntimeSplitLayout()
        {
            var cardScrollRectTransform = cardScrollRect.transform as RectTransform;
            var contentParent = cardScrollRectTransform?.parent as RectTransform;
            if (cardScrollRectTransform == null || contentParent == null)
                return;

            var runtimeRootGO = new GameObject("CardCollectionVirtualizedLayout", typeof(RectTransform));
            runtimeRoot = runtimeRootGO.GetComponent<RectTransform>();
            runtimeRoot.SetParent(contentParent, false);
            runtimeRoot.SetSiblingIndex(cardScrollRectTransform.GetSiblingIndex());
            runtimeRoot.anchorMin = cardScrollRectTransform.anchorMin;
            runtimeRoot.anchorMax = cardScrollRectTransform.anchorMax;
            runtimeRoot.pivot = cardScrollRectTransform.pivot;
            runtimeRoot.anchoredPosition = cardScrollRectTransform.anchoredPosition;
            runtimeRoot.sizeDelta = cardScrollRectTransform.sizeDelta;
            runtimeRoot.offsetMin = cardScrollRectTransform.offsetMin;
            runtimeRoot.offsetMax = cardScrollRectTransform.offsetMax;

            cardScrollRectTransform.SetParent(runtimeRoot, false);
            cardScrollRectTransform.anchorMin = new Vector2(runtimeSeriesSidebarRatio, 0f);
            cardScrollRectTransform.anchorMax = Vector2.one;
            cardScrollRectTransform.offsetMin = new Vector2(10f, 0f);
            cardScrollRectTransform.offsetMax = Vector2.zero;

            CreateSeriesSidebar(runtimeRoot);
        }

        /// <summary>
        /// Builds ScrollRect, then masked Viewport, then Content. Content is anchored to the top
        /// edge with a top pivot and a preferred-height fitter, so it grows downward as buttons are
        /// added and the scroll range follows its height. This replaces seriesContent and
        /// seriesScrollRect, which BuildSeriesButtons then fills.
        /// </summary>
        private void CreateSeriesSidebar(RectTransform parent)
        {
            var scrollGO = new GameObject("Series Scroll View", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            var scrollRect = scrollGO.GetComponent<RectTransform>();
            scrollRect.SetParent(parent, false);
            scrollRect.anchorMin = Vector2.zero;
            scrollRect.anchorMax = new Vector2(runtimeSeriesSidebarRatio, 1f);
            scrollRect.offsetMin = Vector2.zero;
            scrollRect.offsetMax = new Vector2(-10f, 0f);
            scrollGO.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.12f);

            var viewportGO = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            var viewport = viewportGO.GetComponent<RectTransform>();
            viewport.SetParent(scrollRect, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
            viewportGO.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.02f);
            // The mask still clips the buttons even though its own image is not drawn.
            viewportGO.GetComponent<Mask>().showMaskGraphic = false;

            var contentGO = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            seriesContent = contentGO.GetComponent<RectTransform>();
            seriesContent.SetParent(viewport, false);
            seriesContent.anchorMin = new Vector2(0f, 1f);
            seriesContent.anchorMax = new Vector2(1f, 1f);
            seriesContent.pivot = new Vector2(0.5f, 1f);
            seriesContent.anchoredPosition = Vector2.zero;
            seriesContent.sizeDelta = Vector2.zero;

            var layout = contentGO.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.childControlWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            contentGO.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            seriesScrollRect = scrollGO.GetComponent<ScrollRect>();
            ConfigureSeriesScrollRect(seriesScrollRect, seriesContent, viewport);
        }

        /// <summary>
        /// Forces vertical-only scrolling. A sensitivity of zero or less is replaced by the card
        /// scroll's sensitivity, or by 18 when there is no card scroll.
        /// </summary>
        private void ConfigureSeriesScrollRect(ScrollRect targetScrollRect, RectTransform targetContent, RectTransform viewportOverride = null)
        {
            if (!targetScrollRect || !targetContent)
                return;

            if (viewportOverride)
                targetScrollRect.viewport = viewportOverride;
            targetScrollRect.content = targetContent;
            targetScrollRect.horizontal = false;
            targetScrollRect.vertical = true;
            if (targetScrollRect.scrollSensitivity <= 0f)
                targetScrollRect.scrollSensitivity = cardScrollRect ? cardScrollRect.scrollSensitivity : 18f;
        }

        /// <summary>
        /// Series that already have a button are skipped, so calling this again after new series
        /// appear adds only the missing buttons.
        /// </summary>
        private void BuildSeriesButtons()
        {
            var usesCustomPrefab = seriesButtonPrefab != null;
            var prefabGO = usesCustomPrefab ? seriesButtonPrefab : synergyPrefab ? synergyPrefab.gameObject : null;
            if (!seriesContent || !prefabGO)
                return;

            foreach (var seriesView in seriesViews)
            {
                if (seriesButtons.ContainsKey(seriesView.Series))
                    continue;

                var entry = Instantiate(prefabGO, seriesContent);
                LocalizedUIFontManager.ApplyTo(entry, null);
                entry.SetActive(true);
                var synergyElement = entry.GetComponent<InventorySynergyElement>();
                if (synergyElement)
                    synergyElement.Init(seriesView.Series);
                var entryRect = entry.transform as RectTransform;
                var listLayout = entry.GetComponent<LayoutElement>();
                // Custom prefabs keep their own measured height, synergy prefabs get 48, and
                // either applies only when the LayoutElement has no positive preferred height.
                var fallbackHeight = usesCustomPrefab
                    ? ResolveSeriesButtonHeight(entryRect)
                    : 48f;
                if (listLayout == null)
                    listLayout = entry.AddComponent<LayoutElement>();
                if (listLayout.preferredHeight <= 0f)
                    listLayout.preferredHeight = fallbackHeight;
                // Looks for a Button on the entry, then on its children including inactive ones,
                // and adds one as a last resort so every entry is clickable.
                var clickTarget = entry.GetComponent<Button>();
                if (clickTarget == null)
                    clickTarget = entry.GetComponentInChildren<Button>(true);
                if (clickTarget == null)
                    clickTarget = entry.AddComponent<Button>();
                ConfigureRuntimeGeometryNavigation(clickTarget);
                // Copied into a local so each listener keeps its own series.
                var capturedSeries = seriesView.Series;
                clickTarget.onClick.AddListener(() => HandleSeriesButtonClick(capturedSeries));
                seriesClickTargets[seriesView.Series] = clickTarget;
                // Synergy elements get no description target. Other entries get one, reused or
                // added, set to their series.
                var descriptionTarget = synergyElement
                    ? null
                    : entry.GetComponent<CardCollectionSeriesDescriptionTarget>();
                if (!synergyElement && descriptionTarget == null)
                    descriptionTarget = entry.AddComponent<CardCollectionSeriesDescriptionTarget>();
                if (descriptionTarget)
                    descriptionTarget.Configure(seriesView.Series);
                var label = entry.GetComponentInChildren<TextMeshProUGUI>(true);
                seriesButtons[seriesView.Series] = new SeriesButtonEntry(entry.transform, label, synergyElement, descriptionTarget);
            }

            RefreshSeriesButtons();
        }

        internal static void ConfigureRuntimeGeometryNavigation(Selectable selectable)
            => RuntimeGeometryNavigationUtility.Configure(selectable);

        /// <summary>
        /// A click on the already-selected series toggles its ban. A click on any other series only
        /// selects it.
        /// </summary>
        private void HandleSeriesButtonClick(ItemSeries series)
        {
            if (series.Equals(currentSeries) && seriesViewMap.ContainsKey(series))
            {
                BanOrUnban(series);
                return;
            }

            SelectSeries(series);
        }

        /// <summary>
        /// Example: a stretched rect with sizeDelta.y of 0 falls through to its measured rect
        /// height, and if that is also 1 or less the result is 48.
        /// </summary>
        private static float ResolveSeriesButtonHeight(RectTransform rect)
        {
            if (rect == null)
                return 48f;

            if (rect.sizeDelta.y > 1f)
                return rect.sizeDelta.y;

            var height = rect.rect.height;
            return height > 1f ? height : 48f;
        }

        /// <summary>
        /// Holds the parts of one series button that RefreshSeriesButtons updates.
        /// </summary>
        private readonly struct SeriesButtonEntry
        {
            public SeriesButtonEntry(Transform transform, TextMeshProUGUI label, InventorySynergyElement synergyElement, CardCollectionSeriesDescriptionTarget descriptionTarget)
            {
                Transform = transform;
                Label = label;
                SynergyElement = synergyElement;
                DescriptionTarget = descriptionTarget;
            }

            public Transform Transform { get; }
            public TextMeshProUGUI Label { get; }
            public InventorySynergyElement SynergyElement { get; }
            public CardCollectionSeriesDescriptionTarget DescriptionTarget { get; }
        }

        /// <summary>
        /// Series without a button are skipped. The text goes to the synergy element when present,
        /// else to the first TextMeshPro label, and the scale is reset to one.
        /// </summary>
        private void RefreshSeriesButtons()
        {
            foreach (var seriesView in seriesViews)
            {
                if (!seriesButtons.TryGetValue(seriesView.Series, out var entry))
                    continue;

                if (entry.SynergyElement)
                    entry.SynergyElement.Init(seriesView.Series);
                if (entry.DescriptionTarget)
                    entry.DescriptionTarget.Configure(seriesView.Series);

                var localName = LocalizationUtilities.GetSynergyName(seriesView.Series);
                var seriesColor = ConfigInitSingleton<TextConfig>.Current.GetSeriesColor(seriesView.Series);
                var content = FormatSeriesButtonLabel(localName, seriesView.UnlockedCount, seriesView.TotalCount, seriesColor);
                if (entry.SynergyElement)
                    entry.SynergyElement.UpdateUI(content);
                else if (entry.Label)
                    entry.Label.SetText(content);
                entry.Transform.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// Unless forced, selecting the current series does nothing. An unknown series falls back
        /// to the first view, and currentSeries takes the view's series, not the argument. The grid
        /// gets this view's cards plus the unlock and ban tests used to draw each cell.
        /// </summary>
        private void SelectSeries(ItemSeries series, bool force = false)
        {
            if (!force && series.Equals(currentSeries))
                return;

            if (!seriesViewMap.TryGetValue(series, out var view))
                view = seriesViews.Count > 0 ? seriesViews[0] : default;

            currentSeries = view.Series;
            virtualGrid?.SetCards(view.Cards, IsUnlocked, IsCardVisuallyBanned);
            RefreshSeriesButtons();
            if (seriesClickTargets.TryGetValue(currentSeries, out var selectedButton))
            {
                selectedButton.Select();
                MoveSeriesSelection(selectedButton.transform);
            }
            UpdateBanText();
        }

        /// <summary>
        /// Kills any running tween first so a quick reselect does not leave the marker half-scaled.
        /// The marker is parented under the button at sibling index 1 by default, and
        /// SetUpdate(true) makes its 0.2 second pop-in ignore the time scale.
        /// </summary>
        private void MoveSeriesSelection(Transform target, int siblingIndex = 1)
        {
            if (!seriesSelectionObject || !target)
                return;

            if (seriesSelectionObject is not RectTransform selectionRect)
                return;
            selectionRect.DOKill();
            selectionRect.SetParent(target, false);
            selectionRect.SetSiblingIndex(Mathf.Max(0, siblingIndex));
            selectionRect.anchoredPosition = Vector2.zero;
            selectionRect.localScale = Vector3.zero;
            selectionRect.DOScale(Vector3.one, 0.2f)
                    .SetEase(Ease.OutBack)
                    .SetUpdate(true);
        }

        /// <summary>
        /// The text is passed as a function so the tooltip can fetch it again, for instance after a
        /// language change.
        /// </summary>
        private void HandleBanAmount()
        {
            if (!banAmountButton)
                return;
            var anchor = (RectTransform)banAmountButton.transform;
            DescriptionText.ShowRefreshable(
                (RectTransform)banAmountButton.transform,
                () => LocalizationUtilities.GetText(textConfig.UIHelpInfoTable, "BanAmount"),
                CollectionStatusUtility.LeftTooltipOffset(anchor, 24f),
                400f,
                24f);
        }

        private bool IsSeriesBanned(ItemSeries series)
            => CollectionBanAccess.IsPlayerCardSeriesBanned(series);

        private bool IsUnlocked(CardDataSO card)
            => collectedCardIDs.Contains(card.ID);

        private bool IsCardPoolFiltered(CardDataSO card)
            => CardUtility.IsCardPoolFiltered(card);

        /// <summary>
        /// A null card counts as not banned. Otherwise a card looks banned when its series is
        /// banned or the card pool filters it.
        /// </summary>
        private bool IsCardVisuallyBanned(CardDataSO card)
            => card && (IsSeriesBanned(card.ItemSeries) || IsCardPoolFiltered(card));

        /// <summary>
        /// Counts every collected ID against the total number of cards in CardUtility.AllCards.
        /// </summary>
        public CollectionStatusInfo GetCollectionStatus()
            => new CollectionStatusInfo(collectedCardIDs.Count, CardUtility.AllCards.Count);

        public CollectionStatusInfo GetBanStatus()
            => new CollectionStatusInfo(CollectionBanAccess.GetEffectivePlayerBannedCardCount(), CollectionBanAccess.GetCardBanSlotLimit(pickupConfig.CardMaxBan));

        /// <summary>
        /// When bans are locked this does nothing. A new ban is refused with a message once the
        /// saved set already holds the slot limit. On success the counter, views and grid refresh
        /// before the status event fires, so listeners see the new state.
        /// </summary>
        public void BanOrUnban(ItemSeries series)
        {
            if (!CollectionBanAccess.CanModifyCardBan())
                return;

            if (!IsSeriesBanned(series))
            {
                var banLimit = CollectionBanAccess.GetCardBanSlotLimit(pickupConfig.CardMaxBan);
                if (bannedSeries.Count >= banLimit)
                {
                    LocalizationUtilities.BanMax();
                    return;
                }

                bannedSeries.Add(series);
                UpdateBanText();
                RefreshSeriesAfterStateChange();
                BaseEvent<CollectionStatusChanged>.Trigger();
                LocalizationUtilities.BanUnban(series, true);
            }
            else
            {
                TryUnbanSeries(series);
            }
        }

        /// <summary>
        /// Stops quietly when bans are locked, the series is not banned, or the saved set did not
        /// contain it, so nothing refreshes or fires in those cases.
        /// </summary>
        public void TryUnbanSeries(ItemSeries series)
        {
            if (!CollectionBanAccess.CanModifyCardBan())
                return;

            if (!IsSeriesBanned(series))
                return;

            if (!bannedSeries.Remove(series))
                return;
            UpdateBanText();
            RefreshSeriesAfterStateChange();
            BaseEvent<CollectionStatusChanged>.Trigger();
            LocalizationUtilities.BanUnban(series, false);
        }

        /// <summary>
        /// Keeps the current series and only redraws the visible cells when the series still has a
        /// view. Otherwise it falls back to the first series, and with no views it changes nothing.
        /// </summary>
        private void RefreshSeriesAfterStateChange()
        {
            var selected = currentSeries;
            RefreshSeriesViews();
            RefreshSeriesButtons();
            if (seriesViewMap.TryGetValue(selected, out _))
            {
                currentSeries = selected;
                virtualGrid?.RefreshVisible();
                return;
            }
            if (seriesViews.Count > 0)
                SelectSeries(seriesViews[0].Series, true);
        }

        /// <summary>
        /// Shows the effective banned count over the slot limit, using the same limit that
        /// BanOrUnban checks.
        /// </summary>
        private void UpdateBanText()
        {
            if (banAmount)
                banAmount.text = CollectionStatusUtility.FormatCount(CollectionBanAccess.GetEffectivePlayerBannedCardCount(), CollectionBanAccess.GetCardBanSlotLimit(pickupConfig.CardMaxBan));
        }
    }
}
