/*
 * Cycles horizontally through keepsakes, showing the previous, current and next icons plus an
 * "index/total" label. SetItems replaces the list, drops entries without Data and returns to the
 * first item. Every index change runs Refresh and then NotifyCurrentChanged, which raises
 * CurrentChanged with the current item or Empty when the list is empty. Left and right moves and
 * clicks on either side of the pivot wrap around the ends, and with fewer than two items
 * navigation does nothing. ShouldOverridePOBButtonMove reports when left or right input belongs to
 * the carousel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public sealed class InventoryKeepsakeCarousel : MonoBehaviour, IMoveHandler, IPointerClickHandler, IPOBButtonMoveOverride
    {
        [SerializeField] Image previousIcon;
        [SerializeField] Image currentIcon;
        [SerializeField] Image nextIcon;
        [SerializeField] TextMeshProUGUI countText;
        [SerializeField] Vector3 currentScale = new(1.15f, 1.15f, 1f);
        [SerializeField] Vector3 sideScale = new(0.8f, 0.8f, 1f);
        [SerializeField, Range(0f, 1f)] float sideAlpha = 0.55f;

        /// <summary>
        /// Holds only entries with non-null Data; currentIndex stays within 0 to Count minus 1
        /// while the list is non-empty, and is 0 when it is empty.
        /// </summary>
        readonly List<InventoryKeepsakeDisplayData> items = new();
        int currentIndex;

        public event Action<InventoryKeepsakeDisplayData> CurrentChanged;
        public event Action Empty;
        public int Count => items.Count;
        public int CurrentIndex => currentIndex;
        /// <summary>
        /// These map to GetVisibleItem offsets -1, 0 and 1, and Refresh uses them to fill the three
        /// slots.
        /// </summary>
        public InventoryKeepsakeDisplayData? PreviousItemForTest => GetVisibleItem(-1);
        public InventoryKeepsakeDisplayData? CurrentItemForTest => GetVisibleItem(0);
        public InventoryKeepsakeDisplayData? NextItemForTest => GetVisibleItem(1);

        public void SetItems(IEnumerable<InventoryKeepsakeDisplayData> source)
        {
            items.Clear();
            if (source != null)
            {
                // Entries with null Data are removed here, which is why ApplySlot and
                // TryGetCurrent can rely on Data being set.
                items.AddRange(source.Where(item => item.Data != null));
            }

            // The index is always reset, and listeners are notified even for an empty list, in
            // which case they get Empty.
            currentIndex = 0;
            Refresh();
            NotifyCurrentChanged();
        }

        public bool TryGetCurrent(out InventoryKeepsakeDisplayData item)
        {
            if (items.Count == 0)
            {
                item = default;
                return false;
            }

            item = items[currentIndex];
            return true;
        }

        public bool MoveNext()
        {
            // With zero or one item the index cannot change, so no refresh or event happens.
            if (items.Count <= 1)
            {
                return false;
            }

            // Wraps forward: with 3 items at index 2, this gives (2 + 1) % 3 = 0.
            currentIndex = (currentIndex + 1) % items.Count;
            Refresh();
            NotifyCurrentChanged();
            return true;
        }

        public bool MovePrevious()
        {
            if (items.Count <= 1)
            {
                return false;
            }

            // Adding Count keeps the value non-negative before the modulo: at index 0 of 3, this
            // gives (0 - 1 + 3) % 3 = 2.
            currentIndex = (currentIndex - 1 + items.Count) % items.Count;
            Refresh();
            NotifyCurrentChanged();
            return true;
        }

        public void SetCurrentIndex(int index)
        {
            // An empty list keeps index 0 but still refreshes and notifies, so the slots clear and
            // Empty fires.
            if (items.Count == 0)
            {
                currentIndex = 0;
                Refresh();
                NotifyCurrentChanged();
                return;
            }

            // Double modulo also wraps negative input: index -1 with 4 items gives -1 % 4 = -1,
            // then (-1 + 4) % 4 = 3, and index 9 gives 1.
            currentIndex = ((index % items.Count) + items.Count) % items.Count;
            Refresh();
            NotifyCurrentChanged();
        }

        public void OnMove(AxisEventData eventData)
        {
            if (eventData == null || items.Count <= 1)
            {
                return;
            }

            if (eventData.moveDir == MoveDirection.Left)
            {
                MovePrevious();
                // Only left and right are consumed; up and down are left untouched so normal
                // navigation can still handle them.
                eventData.Use();
            }
            else if (eventData.moveDir == MoveDirection.Right)
            {
                MoveNext();
                eventData.Use();
            }
        }

        public bool ShouldOverridePOBButtonMove(MoveDirection moveDir)
        {
            // Uses the same condition as OnMove, so an override is reported exactly when OnMove
            // would act.
            return items.Count > 1 && (moveDir == MoveDirection.Left || moveDir == MoveDirection.Right);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || items.Count <= 1)
            {
                return;
            }

            if (transform is RectTransform rectTransform &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out var localPoint))
            {
                // A negative local x means the click landed left of the rect's pivot.
                if (localPoint.x < 0f)
                {
                    MovePrevious();
                    return;
                }
            }

            // Any other click, including one whose point conversion fails, advances to the next
            // item.
            MoveNext();
        }

        InventoryKeepsakeDisplayData? GetVisibleItem(int offset)
        {
            if (items.Count == 0)
            {
                return null;
            }

            if (offset == 0)
            {
                return items[currentIndex];
            }

            // With a single item both side slots stay empty.
            if (items.Count <= 1)
            {
                return null;
            }

            if (items.Count == 2)
            {
                // With two items only the next slot shows the other item, so the same keepsake is
                // not drawn on both sides.
                return offset > 0 ? items[(currentIndex + 1) % items.Count] : null;
            }

            // With 5 items at index 0, offset -1 gives (0 - 1 + 5) % 5 = 4.
            return items[(currentIndex + offset + items.Count) % items.Count];
        }

        void Refresh()
        {
            ApplySlot(previousIcon, PreviousItemForTest, sideScale, sideAlpha);
            ApplySlot(currentIcon, CurrentItemForTest, currentScale, 1f);
            ApplySlot(nextIcon, NextItemForTest, sideScale, sideAlpha);

            if (!countText)
            {
                return;
            }

            // The label is hidden for zero or one item; at index 1 of 3 it reads "2/3".
            countText.gameObject.SetActive(items.Count > 1);
            countText.text = items.Count > 1 ? $"{currentIndex + 1}/{items.Count}" : string.Empty;
        }

        static void ApplySlot(Image image, InventoryKeepsakeDisplayData? item, Vector3 scale, float alpha)
        {
            if (!image)
            {
                return;
            }

            // An empty slot is disabled, its sprite is cleared and its alpha is set to 0, but its
            // scale is still applied.
            var hasItem = item.HasValue && item.Value.Data != null;
            image.enabled = hasItem;
            image.sprite = hasItem ? item.Value.Data.Icon : null;
            image.preserveAspect = true;
            image.transform.localScale = scale;

            var color = image.color;
            color.a = hasItem ? alpha : 0f;
            image.color = color;
        }

        void NotifyCurrentChanged()
        {
            if (TryGetCurrent(out var item))
            {
                CurrentChanged?.Invoke(item);
                return;
            }

            // Reached only when the list is empty, since TryGetCurrent succeeds whenever it has
            // items.
            Empty?.Invoke();
        }
    }
}
