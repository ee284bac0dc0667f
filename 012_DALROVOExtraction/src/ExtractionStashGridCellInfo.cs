/*
 * Drives one cell of an extraction stash grid: Bind sets the cell's coordinates, callbacks, label,
 * background tint and icon, BindGridPresentation then turns the single cell whose coordinates
 * match an item placement into the owner of an overlay sized to the item's full footprint, and
 * BindSearchPresentation shows a progress bar while a hidden cell is being searched. The overlay
 * is made lazily as a sibling under the grid's parent and repositioned every LateUpdate, so its
 * lifetime is managed explicitly on disable and destroy. Clicks and drags are forwarded to the
 * bound callbacks with the cell's coordinates or the raw pointer event.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Lets Unity resolve references serialized under the earlier DALROVO.Runtime namespace.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionStashGridCellInfo : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Background tints: selection takes priority over occupancy, and empty cells get the
        /// faintest tint.
        /// </summary>
        private static readonly Color DefaultColor = new Color(1f, 1f, 1f, 0.08f);
        private static readonly Color OccupiedColor = new Color(1f, 1f, 1f, 0.18f);
        private static readonly Color SelectedColor = new Color(1f, 0.85f, 0.2f, 0.55f);

        [SerializeField] TMP_Text label;
        [SerializeField] Button button;
        [SerializeField] Image background;
        [SerializeField] Image icon;

        int cellX;
        int cellY;
        Action<int, int> onClicked;
        Action<int, int> onBeginDrag;
        Action<PointerEventData> onDragging;
        Action<PointerEventData> onEndDrag;
        /// <summary>
        /// Overlay spanning the whole item footprint; created once and reused across rebinds.
        /// </summary>
        RectTransform itemVisual;
        Image itemIcon;
        TMP_Text itemLabel;
        ExtractionItemGridPlacementView visualPlacement;
        /// <summary>
        /// Search bar and its fill are created on the first call that reports searching, so a cell
        /// that is never searched has neither.
        /// </summary>
        RectTransform searchProgress;
        RectTransform searchProgressFill;

        public void BindSearchPresentation(bool revealed, bool searching, float progress01)
        {
            if (button)
            {
                // An unrevealed cell cannot be clicked, whatever Bind set earlier.
                button.interactable = revealed;
            }

            if (!searchProgress && searching)
            {
                var go = new GameObject("SearchProgress", typeof(RectTransform), typeof(Image));
                searchProgress = (RectTransform)go.transform;
                searchProgress.SetParent(transform, false);
                searchProgress.anchorMin = new Vector2(0f, 0f);
                searchProgress.anchorMax = new Vector2(1f, 0f);
                searchProgress.pivot = new Vector2(0.5f, 0f);
                searchProgress.anchoredPosition = new Vector2(0f, 4f);
                // With anchors stretched along the bottom edge, this gives a bar 4 units tall,
                // inset 6 units on each side and raised 4 units.
                searchProgress.sizeDelta = new Vector2(-12f, 4f);
                var track = go.GetComponent<Image>();
                track.color = new Color(0f, 0f, 0f, .65f);
                track.raycastTarget = false;

                var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                searchProgressFill = (RectTransform)fillGo.transform;
                searchProgressFill.SetParent(searchProgress, false);
                searchProgressFill.anchorMin = Vector2.zero;
                // Zero offsets make the fill match its anchors exactly, so the anchorMax set below
                // alone decides its width.
                searchProgressFill.offsetMin = searchProgressFill.offsetMax = Vector2.zero;
                var fill = fillGo.GetComponent<Image>();
                fill.color = new Color(.38f, .72f, 1f);
                fill.raycastTarget = false;
            }

            if (!searchProgress)
            {
                return;
            }

            // The bar shows only while the cell is hidden and a search is running; once revealed
            // it hides even if searching stays true.
            searchProgress.gameObject.SetActive(!revealed && searching);
            // Fill width tracks progress, for example 0.25 fills the left quarter of the track;
            // out-of-range values are clamped.
            searchProgressFill.anchorMax = new Vector2(Mathf.Clamp01(progress01), 1f);
        }
        public void Bind(int x, int y, string displayText, bool isOccupied, bool isSelected, Action<int, int> onClicked, Action<int, int> onBeginDrag = null, Action<PointerEventData> onDragging = null, Action<PointerEventData> onEndDrag = null, Sprite iconSprite = null)
        {
            cellX = x;
            cellY = y;
            this.onClicked = onClicked;
            this.onBeginDrag = onBeginDrag;
            this.onDragging = onDragging;
            this.onEndDrag = onEndDrag;
            // Rebinding hides any overlay and drops the placement, so a reused cell shows no stale
            // item until BindGridPresentation is called again.
            if (itemVisual) itemVisual.gameObject.SetActive(false);
            visualPlacement = null;
            if (searchProgress) searchProgress.gameObject.SetActive(false);
            if (button)
            {
                button.interactable = true;
            }

            if (label)
            {
                label.enabled = true;
                label.text = displayText;
            }

            if (background)
            {
                background.color = isSelected
                    ? SelectedColor
                    : isOccupied ? OccupiedColor : DefaultColor;
            }
            // Called after the label is set, since BindGridPresentation later copies both the icon
            // sprite and the label text from this cell.
            BindIcon(iconSprite, isOccupied);
        }

        public void BindGridPresentation(ExtractionItemGridPlacementView placement)
        {
            // Every cell hides its own label and icon; only the cell at the placement's X,Y draws
            // the overlay for the whole item.
            if (label) label.enabled = false;
            if (icon) icon.enabled = false;
            if (placement == null || placement.X != cellX || placement.Y != cellY) return;
            if (!itemVisual)
            {
                var go = new GameObject("ItemVisual", typeof(RectTransform), typeof(LayoutElement));
                itemVisual = (RectTransform)go.transform;
                // Parented to the grid's parent rather than this cell so it can extend over
                // neighbouring cells.
                itemVisual.SetParent(transform.parent, false);
                // Keeps the grid layout from treating the overlay as another cell.
                go.GetComponent<LayoutElement>().ignoreLayout = true;
                itemVisual.anchorMin = itemVisual.anchorMax = new Vector2(0f, 1f);
                itemVisual.pivot = new Vector2(0f, 1f);
                var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(itemVisual, false);
                itemIcon = iconGo.GetComponent<Image>();
                itemIcon.preserveAspect = true;
                itemIcon.raycastTarget = false;
                if (label)
                {
                    // Cloning the cell label keeps the overlay text styled like it, stretched with
                    // a 4-unit inset and aligned to the bottom.
                    itemLabel = Instantiate(label, itemVisual);
                    itemLabel.name = "Label";
                    itemLabel.enabled = true;
                    itemLabel.raycastTarget = false;
                    itemLabel.alignment = TextAlignmentOptions.Bottom;
                    itemLabel.rectTransform.anchorMin = Vector2.zero;
                    itemLabel.rectTransform.anchorMax = Vector2.one;
                    itemLabel.rectTransform.offsetMin = new Vector2(4f, 4f);
                    itemLabel.rectTransform.offsetMax = new Vector2(-4f, -4f);
                }
            }
            visualPlacement = placement;
            itemIcon.sprite = icon ? icon.sprite : null;
            // Unity's object-to-bool conversion enables the image only when a sprite is present.
            itemIcon.enabled = itemIcon.sprite;
            if (itemLabel) itemLabel.text = label.text;
            itemVisual.gameObject.SetActive(true);
            // Last sibling draws the overlay above every cell.
            itemVisual.SetAsLastSibling();
            UpdateItemVisual();
        }

        /// <summary>
        /// Recomputed each frame because the layout group can move or resize cells after binding.
        /// </summary>
        void LateUpdate()
        {
            UpdateItemVisual();
        }

        void UpdateItemVisual()
        {
            if (!itemVisual || !itemVisual.gameObject.activeSelf || visualPlacement == null) return;
            var self = (RectTransform)transform;
            var grid = transform.parent.GetComponent<GridLayoutGroup>();
            var spacing = grid ? grid.spacing : Vector2.zero;
            // Footprint spans whole cells plus the gaps between them: 50-unit cells, spacing 4 and
            // Width 2 give 50*2+4*1 = 104.
            var size = new Vector2(
                self.rect.width * visualPlacement.Width + spacing.x * (visualPlacement.Width - 1),
                self.rect.height * visualPlacement.Height + spacing.y * (visualPlacement.Height - 1));
            // The cell rect is relative to its pivot, so this places the overlay's top-left pivot
            // on the cell's top-left corner in the shared parent space.
            itemVisual.localPosition = self.localPosition + new Vector3(self.rect.xMin, self.rect.yMax);
            itemVisual.sizeDelta = size;
            var iconRect = itemIcon.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(.5f, .5f);
            iconRect.anchoredPosition = Vector2.zero;
            var inner = new Vector2(Mathf.Max(0, size.x - 12), Mathf.Max(0, size.y - 12));
            // A rotated item swaps the inner size before turning it -90 degrees: a 104 by 158
            // footprint gives a 92 by 146 inner area, sized 146 by 92 and then rotated to fit.
            iconRect.sizeDelta = visualPlacement.Rotated ? new Vector2(inner.y, inner.x) : inner;
            iconRect.localRotation = Quaternion.Euler(0, 0, visualPlacement.Rotated ? -90f : 0f);
        }

        void BindIcon(Sprite sprite, bool isOccupied)
        {
            // A fallback icon is built only when none was assigned and a sprite is actually given;
            // the label is moved last so it draws above it.
            if (!icon && sprite)
            {
                var iconGameObject = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer));
                iconGameObject.transform.SetParent(transform, false);
                var rectTransform = (RectTransform)iconGameObject.transform;
                rectTransform.anchorMin = new Vector2(0.18f, 0.18f);
                rectTransform.anchorMax = new Vector2(0.82f, 0.82f);
                rectTransform.anchoredPosition = Vector2.zero;
                rectTransform.sizeDelta = Vector2.zero;
                icon = iconGameObject.AddComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;

                if (label)
                {
                    label.transform.SetAsLastSibling();
                }
            }

            if (!icon)
            {
                return;
            }

            icon.sprite = sprite;
            // The sprite is stored even when hidden, and the icon shows only for occupied cells
            // that have a sprite.
            icon.enabled = isOccupied && sprite;
        }

        void OnEnable()
        {
            if (button)
            {
                // Adding here and removing in OnDisable keeps exactly one listener across enable
                // cycles.
                button.onClick.AddListener(HandleClick);
            }
        }

        void OnDisable()
        {
            if (button)
            {
                button.onClick.RemoveListener(HandleClick);
            }
            // The overlay is not under this cell, so disabling the cell would not hide it on its
            // own.
            if (itemVisual) itemVisual.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            if (!itemVisual) return;
            // Destroy only works in play mode; in the editor the overlay must be removed
            // immediately.
            if (Application.isPlaying) Destroy(itemVisual.gameObject);
            else DestroyImmediate(itemVisual.gameObject);
        }

        void HandleClick()
        {
            onClicked?.Invoke(cellX, cellY);
        }
        /// <summary>
        /// Drag start reports the cell coordinates, while dragging and drag end pass the pointer
        /// event; unbound callbacks do nothing.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData) => onBeginDrag?.Invoke(cellX, cellY);
        public void OnDrag(PointerEventData eventData) => onDragging?.Invoke(eventData);
        public void OnEndDrag(PointerEventData eventData) => onEndDrag?.Invoke(eventData);
    }
}
