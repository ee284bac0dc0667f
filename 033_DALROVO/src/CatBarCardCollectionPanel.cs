/*
 * Fills a collection panel with cat bar catalog entries sorted by rarity and then by ID. Each
 * entry is labelled with its localized name in its rarity colour. Selecting an entry shows a popup
 * with its name and description. Each element's icon comes from a cache when one is available.
 * Otherwise the image is cleared and its entry is recorded in a static map keyed by image, so a
 * load that finishes after the element has been reused for another entry is thrown away.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO {
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class CatBarCardCollectionPanel : BaseCollectionPanel<CatBarItemCatalogEntry>, ICollectionStatusProvider {

        private static TextConfig textConfig => ConfigInitSingleton<TextConfig>.Current;

        // The entry whose icon each image is currently waiting for.
        private static readonly Dictionary<Image, CatBarItemCatalogEntry> PendingIconEntries =
            new Dictionary<Image, CatBarItemCatalogEntry>();

        /// <summary>
        /// Null entries are dropped before sorting, so they never become elements.
        /// </summary>
        protected override IEnumerable<CatBarItemCatalogEntry> QueryData() {
            return CatBarItemCatalogProvider.GetEntries()
                .Where(c => c != null)
                .OrderBy(c => c.Rarity)
                .ThenBy(c => c.ID);
        }

        public CollectionStatusInfo GetCollectionStatus() {
            // This counts the raw entries, nulls included, unlike QueryData, and passes that
            // single total for both arguments.
            int total = CatBarItemCatalogProvider.GetEntries().Count();
            return new CollectionStatusInfo(total, total);
        }

        protected override string LocalizeName(CatBarItemCatalogEntry data) {
            if (data == null) {
                return null;
            }

            // If the translation is missing or whitespace, the raw ID is shown instead, still in
            // the rarity colour.
            var nameText = LocalizationUtilities.GetText(textConfig.CatBarNameTable, data.ID);
            if (string.IsNullOrWhiteSpace(nameText)) {
                nameText = data.ID;
            }

            return nameText.StringColor(textConfig.GetRarityColor(data.Rarity));
        }

        protected override void OnItemSelected(RectTransform elementRect, CatBarItemCatalogEntry data) {
            DescriptionText.ShowRefreshable(elementRect, () => GetDescription(data), 400f, 24f);
        }

        protected override void OnItemDeselected(CatBarItemCatalogEntry data) {
            DescriptionText.HideSelection();
        }

        protected override void AfterItemCreated(GameObject go, CatBarItemCatalogEntry data, TextMeshProUGUI nameLabel) {
            // Forget starts the load without awaiting it, so the element appears before its icon
            // does.
            ApplyItemVisualAsync(go, data).Forget();
        }

        protected override void RefreshItemVisual(GameObject go, CatBarItemCatalogEntry data, TextMeshProUGUI nameLabel) {
            ApplyItemVisualAsync(go, data).Forget();
        }

        /// <summary>
        /// A null entry returns "?". Otherwise the result is two lines: the name in the rarity
        /// colour, then the description in DesColor. Each line falls back to the ID when its text
        /// is empty.
        /// </summary>
        private static string GetDescription(CatBarItemCatalogEntry data) {
            if (data == null) {
                return "?";
            }

            var nameText = LocalizationUtilities.GetText(textConfig.CatBarNameTable, data.ID);
            if (string.IsNullOrWhiteSpace(nameText)) {
                nameText = data.ID;
            }

            var desText = LocalizationUtilities.GetText(textConfig.CatBarDesTable, data.ID);
            if (string.IsNullOrWhiteSpace(desText)) {
                desText = data.ID;
            }

            return nameText.StringColor(textConfig.GetRarityColor(data.Rarity)) + "\n" +
                   desText.StringColor(textConfig.DesColor);
        }

        private static async UniTask ApplyItemVisualAsync(GameObject go, CatBarItemCatalogEntry data) {
            if (!go || data == null) {
                return;
            }

            var icon = FindEntryImage(go, "Icon");
            if (!icon) {
                return;
            }

            // On a cache hit, any pending entry for this image is removed. An earlier load still
            // in flight then fails its check and cannot overwrite this icon.
            if (CollectionIconProvider.TryGetCachedIcon(data.IconAddress, out var cachedIcon)) {
                PendingIconEntries.Remove(icon);
                ApplyIcon(icon, cachedIcon);
                return;
            }

            // The image is hidden while loading. Writing the map replaces any older entry for this
            // image: if it was loading A and is now reused for B, A's load finds B and is
            // discarded.
            ApplyIcon(icon, null);
            PendingIconEntries[icon] = data;

            var loadedIcon = await CatBarItemCatalogProvider.LoadIconAsync(data);
            // A reused element may have moved on to another entry while loading.
            bool stillCurrent = PendingIconEntries.TryGetValue(icon, out var pendingEntry) &&
                                ReferenceEquals(pendingEntry, data);
            if (stillCurrent) {
                PendingIconEntries.Remove(icon);
            }

            if (!stillCurrent) {
                return;
            }
            // The image may have been destroyed during the await, and Unity's bool check catches
            // that.
            if (!icon) {
                return;
            }

            ApplyIcon(icon, loadedIcon);
        }

        /// <summary>
        /// A null sprite disables the image rather than drawing an empty white box. Colour and
        /// aspect are reset on every call.
        /// </summary>
        private static void ApplyIcon(Image icon, Sprite sprite) {
            if (!icon) {
                return;
            }

            icon.sprite = sprite;
            icon.enabled = sprite != null;
            icon.preserveAspect = true;
            icon.color = Color.white;
        }
    }
}
