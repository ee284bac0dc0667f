/*
 * Loads the weapon catalog's icons once per session, with one AsyncLazy shared by every concurrent
 * caller. A success sets a flag that makes later calls return at once. A failure logs a warning
 * and drops the lazy so the next call starts a fresh attempt. All static state is reset at
 * subsystem registration and by ResetForTests, so each play session or test begins unloaded.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO
{
    public static class WeaponCatalogIconPreloader
    {
        /// <summary>
        /// The concurrency limit passed to the icon provider.
        /// </summary>
        private const int MaxConcurrentIconLoads = 4;

        private static AsyncLazy<bool> preloadTask;
        private static bool preloadCompleted;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            preloadTask = null;
            preloadCompleted = false;
        }

        public static void StartPreload()
        {
            if (preloadCompleted)
            {
                return;
            }

            // Fire-and-forget start. Exceptions are caught inside PreloadAsync, so none escape
            // here.
            EnsurePreloadedAsync().Forget();
        }

        public static UniTask EnsurePreloadedAsync()
        {
            if (preloadCompleted)
            {
                return UniTask.CompletedTask;
            }

            return EnsurePreloadedCoreAsync();
        }

        private static async UniTask EnsurePreloadedCoreAsync()
        {
            // Concurrent callers all await the same lazy, so one attempt serves them all. A failed
            // attempt still completes normally, with a false result that this method discards.
            await GetOrCreatePreloadTask().Task;
        }

        private static AsyncLazy<bool> GetOrCreatePreloadTask()
        {
            preloadTask ??= new AsyncLazy<bool>(PreloadAsync);
            return preloadTask;
        }

        private static async UniTask<bool> PreloadAsync()
        {
            try
            {
                await POBAssets.EnsureWeaponCatalogReadyAsync();

                // The catalog must be ready before its entries are read. Null entries and entries
                // without an icon address are skipped.
                await CollectionIconProvider.PreloadIconsAsync(
                    WeaponDataProvider
                        .GetCatalogEntries()
                        .Where(entry => entry != null && entry.HasIconAddress)
                        .Select(entry => entry.IconAddress),
                    MaxConcurrentIconLoads);
                preloadCompleted = true;
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[WeaponCatalogIconPreloader] Failed to preload weapon collection icons: {exception.Message}");
                return false;
            }
            finally
            {
                // Runs after both failure and success, but clears the lazy only when the load did
                // not finish. The next call then builds a new attempt, while callers already
                // waiting on the old one simply get false.
                if (!preloadCompleted)
                {
                    preloadTask = null;
                }
            }
        }

        public static void ResetForTests()
        {
            preloadTask = null;
            preloadCompleted = false;
        }
    }
}
