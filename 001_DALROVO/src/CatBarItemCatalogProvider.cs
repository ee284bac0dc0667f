/*
 * Gives runtime code access to the Cat bar item catalog held by the current POBAssetsData config,
 * and loads an entry's icon asynchronously. When that config is missing, lookups return an empty
 * sequence or false.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Runtime provider for the centralized Cat bar item catalog.
    /// </summary>
    public static class CatBarItemCatalogProvider
    {
        public static IEnumerable<CatBarItemCatalogEntry> GetEntries()
        {
            var assets = ConfigInitSingleton<POBAssetsData>.Current;
            return assets
                ? assets.GetCatBarItemCatalogEntries()
                : System.Linq.Enumerable.Empty<CatBarItemCatalogEntry>();
        }

        public static bool TryGetEntry(string id, out CatBarItemCatalogEntry entry)
        {
            entry = null;
            var assets = ConfigInitSingleton<POBAssetsData>.Current;
            // entry stays null when the assets are missing.
            return assets && assets.TryGetCatBarItemCatalogEntry(id, out entry);
        }

        public static UniTask<Sprite> LoadIconAsync(CatBarItemCatalogEntry entry)
        {
            // A null entry, or one without an icon address, completes at once with a null sprite
            // instead of calling the icon provider.
            return entry is { HasIconAddress: true }
                ? CollectionIconProvider.LoadIconAsync(entry.IconAddress)
                : UniTask.FromResult<Sprite>(null);
        }
    }
}
