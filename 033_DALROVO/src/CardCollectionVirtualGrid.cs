/*
 * Shows a possibly very long card list in a scroll view by creating cell objects only for rows
 * near the viewport and moving them as the user scrolls. Init must run first. It stores the scroll
 * parts, takes cell size, spacing and padding from the prefab or a GridLayoutGroup, turns off
 * automatic layout on the content, and subscribes to scrolling. SetCards supplies the list and
 * resolvers. Each scroll or refresh then sizes the content, computes an index range through the
 * two static helpers, grows the pool and binds pool slots to consecutive cards.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// Virtualizes card collection cells by pooling rows currently near viewport. This avoids
    /// creating thousands of card UI objects when a series contains very large card counts.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class CardCollectionVirtualGrid : MonoBehaviour
    {
        /// <summary>
        /// Used only until Init replaces it with its clamped argument.
        /// </summary>
        private const int DefaultBufferRows = 2;

        /// <summary>
        /// Cell instances reused across scrolls. The pool only grows, and BindRange deactivates
        /// slots outside the current range rather than destroying them.
        /// </summary>
        private readonly List<CardCollectionElement> pool = new List<CardCollectionElement>();

        private IReadOnlyList<CardDataSO> cards = Array.Empty<CardDataSO>();
        /// <summary>
        /// Either resolver may be null, and BindRange then treats every card as not unlocked or not
        /// banned.
        /// </summary>
        private Func<CardDataSO, bool> isUnlocked;
        private Func<CardDataSO, bool> isBanned;
        private ScrollRect scrollRect;
        private RectTransform content;
        private RectTransform viewport;
        private CardCollectionElement prefab;
        private CardCollectionPanel owner;
        /// <summary>
        /// Fallback cell size and spacing, kept when neither the prefab's size nor a
        /// GridLayoutGroup on the content supplies values.
        /// </summary>
        private Vector2 cellSize = new Vector2(110f, 55f);
        private Vector2 spacing = new Vector2(25f, 25f);
        private RectOffset padding = new RectOffset();
        private int bufferRows = DefaultBufferRows;
        private int columnCount = 1;
        /// <summary>
        /// Slots the current range needs, which can be fewer than pool.Count after scrolling toward
        /// the list's end.
        /// </summary>
        private int visiblePoolSize;
        /// <summary>
        /// Incremented by each SetCards call so a deferred refresh can tell that a newer request
        /// has superseded it.
        /// </summary>
        private int layoutRefreshVersion;

        public int ActivePoolCount => pool.Count;

        public void Init(CardCollectionPanel ownerPanel, ScrollRect targetScrollRect,
            RectTransform targetContent, CardCollectionElement cardPrefab, int extraBufferRows)
        {
            owner = ownerPanel;
            scrollRect = targetScrollRect;
            content = targetContent;
            // Without a viewport, RefreshVisible measures this component's own RectTransform
            // instead.
            viewport = scrollRect ? scrollRect.viewport : null;
            prefab = cardPrefab;
            bufferRows = Mathf.Max(0, extraBufferRows);

            // Order matters here: the GridLayoutGroup values are read before PrepareContent
            // disables it.
            ResolveLayoutDefaults();
            PrepareContent();

            if (scrollRect != null)
            {
                // Removing the listener before adding it keeps a repeated Init from registering
                // HandleScroll twice.
                scrollRect.onValueChanged.RemoveListener(HandleScroll);
                scrollRect.onValueChanged.AddListener(HandleScroll);
            }
        }

        private void OnDestroy()
        {
            if (scrollRect != null)
                scrollRect.onValueChanged.RemoveListener(HandleScroll);
        }

        public void SetCards(IReadOnlyList<CardDataSO> sourceCards,
            Func<CardDataSO, bool> unlockedResolver, Func<CardDataSO, bool> bannedResolver)
        {
            cards = sourceCards ?? Array.Empty<CardDataSO>();
            isUnlocked = unlockedResolver;
            isBanned = bannedResolver;

            if (scrollRect != null)
            {
                // Stopping inertia and setting the normalized position to 1, which is the top,
                // makes a new list start at its first row.
                scrollRect.StopMovement();
                scrollRect.verticalNormalizedPosition = 1f;
            }

            // The immediate refresh shows cells at once, but the viewport size may not be final
            // yet, so a second refresh follows after this frame's layout.
            RefreshVisible();
            int requestVersion = ++layoutRefreshVersion;
            RefreshVisibleAfterLayoutAsync(requestVersion).Forget();
        }

        public void RefreshVisible()
        {
            if (content == null || prefab == null)
                return;

            float viewportHeightValue = viewport ? viewport.rect.height : ((RectTransform)transform).rect.height;
            float viewportWidthValue = viewport ? viewport.rect.width : ((RectTransform)transform).rect.width;

            // Columns are recomputed on every refresh, so a resized viewport reflows the grid.
            columnCount = CalculateColumnCount(viewportWidthValue, cellSize.x, spacing.x, padding);
            int totalRows = Mathf.CeilToInt(cards.Count / (float)columnCount);
            // For example, 100 cards in 3 columns make 34 rows, and with 55-high cells, 25 spacing
            // and no padding the content is 34*55 + 33*25 = 2695 tall.
            float totalHeight = padding.vertical + (totalRows * cellSize.y) +
                Mathf.Max(0, totalRows - 1) * spacing.y;

            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(0f, totalHeight));

            // The content is pivoted at its top, so its anchoredPosition.y grows as the user
            // scrolls down and serves as the scroll offset. Negative overscroll is clamped to
            // zero.
            CardCollectionVisibleRange range = CalculateVisibleRange(
                Mathf.Max(0f, content.anchoredPosition.y),
                viewportHeightValue,
                cards.Count,
                columnCount,
                cellSize.y,
                spacing.y,
                padding,
                bufferRows);

            EnsurePool(range.EndIndexExclusive - range.StartIndex);
            BindRange(range);
        }

        private void HandleScroll(Vector2 _)
        {
            RefreshVisible();
        }

        public void RefreshVisibleAfterLayout()
        {
            if (content == null || prefab == null)
                return;

            // Forcing canvas and layout rebuilds first makes the viewport rect report its real
            // size before it is measured.
            Canvas.ForceUpdateCanvases();
            if (scrollRect != null && scrollRect.transform is RectTransform scrollRectTransform)
                LayoutRebuilder.ForceRebuildLayoutImmediate(scrollRectTransform);
            if (viewport != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(viewport);

            RefreshVisible();
        }

        private async UniTask RefreshVisibleAfterLayoutAsync(int version)
        {
            // Waiting until PostLateUpdate lets this frame's layout pass finish.
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);

            // The refresh is skipped if a newer SetCards call has started another request, if
            // Unity has destroyed the object, or if it is disabled.
            if (version != layoutRefreshVersion || this == null || !isActiveAndEnabled)
                return;

            RefreshVisibleAfterLayout();
        }

        private void ResolveLayoutDefaults()
        {
            if (prefab != null && prefab.transform is RectTransform prefabRect)
            {
                Vector2 prefabSize = prefabRect.sizeDelta;
                // Prefab sizes of 1 or less on either axis are ignored, so the current cell size
                // is kept.
                if (prefabSize.x > 1f && prefabSize.y > 1f)
                    cellSize = prefabSize;
            }

            if (content != null && content.TryGetComponent(out GridLayoutGroup layoutGroup))
            {
                // Grid settings override the prefab size. The grid is then disabled so it does not
                // rearrange the manually positioned cells.
                cellSize = layoutGroup.cellSize;
                spacing = layoutGroup.spacing;
                padding = layoutGroup.padding;
                layoutGroup.enabled = false;
            }
        }

        private void PrepareContent()
        {
            if (content == null)
                return;

            // A top-edge anchor stretched across the width with a top-left pivot matches
            // PositionElement, which measures positions downward from the top-left corner.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, content.sizeDelta.y);
            content.offsetMin = new Vector2(0f, content.offsetMin.y);
            content.offsetMax = new Vector2(0f, content.offsetMax.y);

            // All layout groups and the size fitter are turned off because RefreshVisible sets the
            // content height and the cell positions itself.
            foreach (LayoutGroup layout in content.GetComponents<LayoutGroup>())
                layout.enabled = false;
            if (content.TryGetComponent(out ContentSizeFitter fitter))
                fitter.enabled = false;
            if (prefab != null)
                prefab.gameObject.SetActive(false);
        }

        private void EnsurePool(int required)
        {
            required = Mathf.Max(0, required);
            visiblePoolSize = required;

            while (pool.Count < required)
            {
                var element = Instantiate(prefab, content);
                // Localized fonts are applied once to each copy, when it is created.
                LocalizedUIFontManager.ApplyTo(element.gameObject);
                element.gameObject.name = $"{prefab.gameObject.name}_Virtual_{pool.Count}";
                element.gameObject.SetActive(false);

                if (element.transform is RectTransform rect)
                {
                    rect.anchorMin = new Vector2(0f, 1f);
                    rect.anchorMax = new Vector2(0f, 1f);
                    rect.pivot = new Vector2(0f, 1f);
                    // The same top-left anchor and pivot make anchoredPosition place each cell's
                    // top-left corner.
                    rect.sizeDelta = cellSize;
                }

                if (!element.TryGetComponent(out LayoutElement layoutElement))
                    layoutElement = element.gameObject.AddComponent<LayoutElement>();
                // ignoreLayout keeps any enabled parent layout from moving the cell.
                layoutElement.ignoreLayout = true;

                // Navigation is set up on the element's own Selectable, or else on the first one
                // in its children, inactive ones included.
                Selectable selectable = element.TryGetComponent(out Selectable ownSelectable) ? ownSelectable : element.GetComponentInChildren<Selectable>(true);
                CardCollectionPanel.ConfigureRuntimeGeometryNavigation(selectable);
                pool.Add(element);
            }
        }

        private void BindRange(CardCollectionVisibleRange range)
        {
            for (int poolIndex = 0; poolIndex < pool.Count; poolIndex++)
            {
                // Pool slot i shows card StartIndex + i, so slots are rebound to different cards
                // as the range moves.
                int cardIndex = range.StartIndex + poolIndex;
                CardCollectionElement element = pool[poolIndex];
                bool active = poolIndex < visiblePoolSize && cardIndex < range.EndIndexExclusive && cardIndex < cards.Count;
                element.gameObject.SetActive(active);
                if (!active)
                    continue;

                CardDataSO card = cards[cardIndex];
                PositionElement(element.transform as RectTransform, cardIndex);
                element.Bind(card, isUnlocked?.Invoke(card) ?? false, isBanned?.Invoke(card) ?? false, owner);
            }
        }

        private void PositionElement(RectTransform rect, int index)
        {
            if (rect == null)
                return;

            // For example, index 7 with 3 columns is row 2, column 1, so with 110x55 cells and 25
            // spacing x = padding.left + 135 and y = -padding.top - 160.
            int row = index / columnCount;
            int column = index % columnCount;
            float x = padding.left + column * (cellSize.x + spacing.x);
            float y = -padding.top - row * (cellSize.y + spacing.y);
            rect.anchoredPosition = new Vector2(x, y);
        }

        public static int CalculateColumnCount(float viewportWidth, float cellWidth, float spacingX, RectOffset padding)
        {
            // Clamping avoids division by zero for a zero cell width, and the final Max keeps at
            // least one column.
            cellWidth = Mathf.Max(1f, cellWidth);
            spacingX = Mathf.Max(0f, spacingX);
            float availableWidth = Mathf.Max(1f, viewportWidth - (padding?.horizontal ?? 0));
            // Adding one spacing to the width accounts for n cells needing only n-1 gaps. For
            // example, 500 wide with 110 cells and 25 spacing gives floor(525/135) = 3 columns,
            // since four would need 515.
            return Mathf.Max(1, Mathf.FloorToInt((availableWidth + spacingX) / (cellWidth + spacingX)));
        }

        public static CardCollectionVisibleRange CalculateVisibleRange(float scrollY, float viewportHeight,
            int itemCount, int columnCount, float cellHeight, float spacingY, RectOffset padding,
            int bufferRows)
        {
            if (itemCount <= 0)
                return new CardCollectionVisibleRange(0, 0);

            columnCount = Mathf.Max(1, columnCount);
            cellHeight = Mathf.Max(1f, cellHeight);
            spacingY = Mathf.Max(0f, spacingY);
            bufferRows = Mathf.Max(0, bufferRows);
            float rowStep = cellHeight + spacingY;
            int firstVisibleRow = Mathf.FloorToInt(Mathf.Max(0f, scrollY - (padding?.top ?? 0)) / rowStep);
            int startRow = Mathf.Max(0, firstVisibleRow - bufferRows);
            // The rows in view are rounded up, plus one row for a partly shown edge, plus the
            // buffer on both sides.
            int visibleRows = Mathf.CeilToInt(Mathf.Max(0f, viewportHeight) / rowStep) + 1 + bufferRows * 2;
            int endRow = Mathf.Min(Mathf.CeilToInt(itemCount / (float)columnCount), startRow + visibleRows);
            int start = Mathf.Min(itemCount, startRow * columnCount);
            // For example, scrollY 200, viewport 300, 100 items, 3 columns, 55 cells, 25 spacing,
            // no top padding and 2 buffer rows give rowStep 80, first visible row 2 and start row
            // 0. That makes 4+1+4 = 9 rows and the range 0 to 27.
            int end = Mathf.Min(itemCount, endRow * columnCount);
            return new CardCollectionVisibleRange(start, end);
        }
    }
}
