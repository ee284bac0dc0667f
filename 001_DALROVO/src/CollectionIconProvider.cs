using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    /// <summary>
    /// Collection previews are small, but programmatic tab/page refreshes can ask for
    /// the same address dozens of times. Cache by address and keep handles until
    /// they are released so returned sprites remain valid.
    /// </summary>
    public static class CollectionIconProvider
    {
        private sealed class CachedIcon
        {
            public Sprite Sprite;
            public AsyncOperationHandle<Sprite> Handle;
        }

        private static readonly Dictionary<string, CachedIcon> Icons = new Dictionary<string, CachedIcon>();

        /// <summary>
        /// Holds loads still in flight so concurrent callers await one request. Entries are removed
        /// once the load settles, whatever the outcome.
        /// </summary>
        private static readonly Dictionary<string, AsyncLazy<Sprite>> pendingIconLoads =
            new Dictionary<string, AsyncLazy<Sprite>>(System.StringComparer.Ordinal);

        // Unity preserves static fields across Play Mode editor reloads unless a
        // project disables that domain-reload optimization. A stale handle from a
        // previous scene must never be treated as a valid cache hit in a later run.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            ReleaseAll();
        }

        /// <summary>
        /// Non-blocking cache probe used by virtualized cards. A null or missing cached
        /// sprite reports a miss without starting a load.
        /// </summary>
        public static bool TryGetCachedIcon(string address, out Sprite icon)
        {
            icon = null;
            if (string.IsNullOrWhiteSpace(address))
                return false;

            if (!Icons.TryGetValue(address, out CachedIcon cachedIcon) || cachedIcon?.Sprite == null)
                return false;

            icon = cachedIcon.Sprite;
            return true;
        }

        public static async UniTask<Sprite> LoadIconAsync(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return null;

            // Several catalog entries can reference the same sprite, so an async miss
            // is shared by key to avoid duplicate acquisition requests.
            if (TryGetCachedIcon(address, out Sprite cachedSprite))
                return cachedSprite;

            // A second caller for the same address awaits the existing load instead of starting
            // another.
            if (pendingIconLoads.TryGetValue(address, out AsyncLazy<Sprite> pendingLoad))
                return await pendingLoad;

            pendingLoad = new AsyncLazy<Sprite>(() => LoadIconInternalAsync(address));
            pendingIconLoads[address] = pendingLoad;
            try
            {
                return await pendingLoad;
            }
            finally
            {
                // The sprite handle stays in Icons; the in-flight entry is only
                // needed until the load settles.
                pendingIconLoads.Remove(address);
            }
        }

        /// <summary>
        /// Prewarms an explicit background batch of UI icons, loading at most
        /// maxConcurrency addresses at a time.
        /// </summary>
        public static async UniTask PreloadIconsAsync(IEnumerable<string> addresses, int maxConcurrency = 4)
        {
            if (addresses == null)
                return;

            // A value below 1 is raised to 1, so the loop still makes progress.
            maxConcurrency = Mathf.Max(1, maxConcurrency);
            var uniqueAddresses = addresses
                .Where(address => !string.IsNullOrWhiteSpace(address))
                .Distinct(System.StringComparer.Ordinal)
                .ToArray();

            var batch = new List<UniTask<Sprite>>(maxConcurrency);
            foreach (string address in uniqueAddresses)
            {
                // Addresses already cached are skipped and do not take a slot in the batch.
                if (TryGetCachedIcon(address, out _))
                    continue;

                batch.Add(LoadIconAsync(address));
                if (batch.Count >= maxConcurrency)
                {
                    // Waits for the whole batch to finish, then yields a frame before starting the
                    // next, so at most maxConcurrency loads are in flight.
                    await UniTask.WhenAll(batch);
                    batch.Clear();
                    await UniTask.Yield(PlayerLoopTiming.Update);
                }
            }

            if (batch.Count > 0)
                await UniTask.WhenAll(batch);
        }

        private static async UniTask<Sprite> LoadIconInternalAsync(string address)
        {
            // Checked again because another load may have filled the cache before this lazy body
            // ran.
            if (TryGetCachedIcon(address, out Sprite cachedSprite))
                return cachedSprite;

            var handle = Addressables.LoadAssetAsync<Sprite>(address);
            try
            {
                await handle.Task;
            }
            catch
            {
                if (handle.IsValid())
                    Addressables.Release(handle);

                return null;
            }

            // Treat every miss as non-cacheable so a later load can try again
            // after the asset or address is added.
            if (handle.Status != AsyncOperationStatus.Succeeded || !handle.Result)
            {
                if (handle.IsValid())
                    Addressables.Release(handle);

                return null;
            }

            Icons[address] = new CachedIcon
            {
                Sprite = handle.Result,
                Handle = handle
            };

            return handle.Result;
        }

        public static void ReleaseAll()
        {
            // Iterates over a copy before clearing the dictionary. Every cached handle is
            // released, so sprites returned earlier must not be used afterwards.
            foreach (var cachedIcon in Icons.Values.ToArray())
            {
                if (cachedIcon != null && cachedIcon.Handle.IsValid())
                    Addressables.Release(cachedIcon.Handle);
            }

            Icons.Clear();

            // Pending entries only exist while a request is in flight.
            pendingIconLoads.Clear();
        }
    }
}
