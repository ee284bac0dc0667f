/*
 * Loads dialogue sprites through Addressables and keeps them in static caches, so each asset is
 * fetched once until ReleaseAll. Concurrent requests for the same key share one AsyncLazy held in
 * a pending table. The call that created that entry removes it when the load ends, so a failed
 * load returns null and is retried on the next call. A reference that names a sub-object loads
 * every sprite of its asset GUID as a sheet, picks the sprite by name and shares the sheet's
 * handle. ReleaseAll releases each distinct handle once and empties all four tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    public static class DialogueVisualLoader
    {
        /// <summary>
        /// Finished sprite loads. Each entry keeps the handle that must be released to free the
        /// asset; for sub-object sprites this is the sheet's handle.
        /// </summary>
        private static readonly Dictionary<string, CachedSprite> spriteCache =
            new Dictionary<string, CachedSprite>(StringComparer.Ordinal);
        /// <summary>
        /// In-flight sprite loads, present only while the call that created them is awaiting.
        /// </summary>
        private static readonly Dictionary<string, AsyncLazy<Sprite>> spriteTasks =
            new Dictionary<string, AsyncLazy<Sprite>>(StringComparer.Ordinal);
        /// <summary>
        /// Loaded sheets keyed by asset GUID; several sprite entries can point at the handle of one
        /// sheet.
        /// </summary>
        private static readonly Dictionary<string, CachedSpriteSheet> spriteSheetCache =
            new Dictionary<string, CachedSpriteSheet>(StringComparer.Ordinal);
        private static readonly Dictionary<string, AsyncLazy<CachedSpriteSheet>> spriteSheetTasks =
            new Dictionary<string, AsyncLazy<CachedSpriteSheet>>(StringComparer.Ordinal);

        /// <summary>
        /// Runs when play mode starts, before any scene loads. When domain reload is off, statics
        /// keep their values between sessions, so this drops handles and entries left over from an
        /// earlier session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            ReleaseAll();
        }

        /// <summary>
        /// Synchronous lookup only. It fails when there is no entry, and also when an entry exists
        /// but its sprite was destroyed, because Unity's overloaded null check treats a destroyed
        /// object as null.
        /// </summary>
        public static bool TryGetCachedSprite(AssetReferenceSprite reference, out Sprite sprite)
        {
            sprite = null;
            string key = GetCacheKey(reference);
            if (string.IsNullOrEmpty(key)) return false;
            if (!spriteCache.TryGetValue(key, out CachedSprite cached) || cached?.Sprite == null) return false;
            sprite = cached.Sprite;
            return true;
        }

        public static UniTask<Sprite> LoadSpriteAsync(AssetReferenceSprite reference)
        {
            return LoadSpriteAsyncInternal(reference);
        }

        private static async UniTask<Sprite> LoadSpriteAsyncInternal(AssetReferenceSprite reference)
        {
            string key = GetCacheKey(reference);
            // A null or invalid reference gives null rather than an exception.
            if (string.IsNullOrEmpty(key)) return null;
            if (TryGetCachedSprite(reference, out Sprite cached)) return cached;

            // Another caller is already loading this key, so await the same lazy: the asset is
            // requested once and every waiter gets the same sprite or null.
            if (spriteTasks.TryGetValue(key, out AsyncLazy<Sprite> pending))
            {
                return await pending;
            }

            // AsyncLazy runs its factory once, on the first await below. Registering it before
            // that await lets callers that arrive in the meantime find it.
            pending = new AsyncLazy<Sprite>(() => LoadSpriteInternalAsync(reference, key));
            spriteTasks[key] = pending;
            try
            {
                return await pending;
            }
            finally
            {
                // Removed on both success and failure. A success now lives in spriteCache, and a
                // null result leaves no entry, so the next call starts a fresh load.
                spriteTasks.Remove(key);
            }
        }

        private static async UniTask<Sprite> LoadSpriteInternalAsync(
            AssetReferenceSprite reference,
            string key)
        {
            // The cache is checked again here in case the key was filled before this lazy started.
            if (TryGetCachedSprite(reference, out Sprite cached)) return cached;
            // A reference with a sub-object name is resolved through the whole sheet of its asset
            // instead of a direct sprite load.
            if (!string.IsNullOrEmpty(reference.SubObjectName))
            {
                return await LoadSubObjectSpriteAsync(reference, key);
            }

            AsyncOperationHandle<Sprite> handle = Addressables.LoadAssetAsync<Sprite>(GetLoadKey(reference));
            try
            {
                await handle.Task;
            }
            catch (Exception exception)
            {
                // The handle is released before returning so a failed load holds no reference
                // count. The exception is logged, not rethrown, so callers only ever see null.
                if (handle.IsValid()) Addressables.Release(handle);
                Debug.LogWarning($"[DialogueVisualLoader] Failed to load sprite {key}: {exception.Message}");
                return null;
            }

            // The Unity object's implicit bool also treats a missing or destroyed sprite as a
            // failure.
            if (handle.Status != AsyncOperationStatus.Succeeded || !handle.Result)
            {
                // Status and message are read before Release, because the handle can no longer be
                // used after it is released.
                AsyncOperationStatus status = handle.Status;
                string message = handle.OperationException?.Message;
                if (handle.IsValid()) Addressables.Release(handle);
                Debug.LogWarning($"[DialogueVisualLoader] Failed to load sprite {key}: status={status}, error={message}");
                return null;
            }

            // The handle is kept so that ReleaseAll can free this asset later.
            spriteCache[key] = new CachedSprite { Sprite = handle.Result, Handle = handle };
            return handle.Result;
        }

        private static async UniTask<Sprite> LoadSubObjectSpriteAsync(
            AssetReferenceSprite reference,
            string key)
        {
            // The sheet is loaded by asset GUID alone, so all sub-object references into one asset
            // share a single sheet load.
            string sheetKey = reference.AssetGUID;
            if (string.IsNullOrEmpty(sheetKey)) return null;

            CachedSpriteSheet sheet = await LoadSpriteSheetAsync(sheetKey);
            if (sheet?.Sprites == null) return null;

            // Takes the first sprite whose name equals the sub-object name, skipping destroyed
            // entries in the list.
            Sprite sprite = sheet.Sprites.FirstOrDefault(candidate =>
                candidate && candidate.name == reference.SubObjectName);
            // A missing name is not cached. The sheet stays cached, so a later request only
            // repeats the name search.
            if (!sprite)
            {
                Debug.LogWarning(
                    $"[DialogueVisualLoader] Failed to find sprite sub-object " +
                    $"{reference.SubObjectName} in {sheetKey}.");
                return null;
            }

            // Reuses the sheet's handle instead of taking a new one. ReleaseAll removes duplicate
            // handles, so this shared handle is released once.
            spriteCache[key] = new CachedSprite { Sprite = sprite, Handle = sheet.Handle };
            return sprite;
        }

        private static async UniTask<CachedSpriteSheet> LoadSpriteSheetAsync(string sheetKey)
        {
            // Counts as a hit only when the entry holds a sprite list; otherwise the sheet is
            // loaded again.
            if (spriteSheetCache.TryGetValue(sheetKey, out CachedSpriteSheet cached) &&
                cached?.Sprites != null)
            {
                return cached;
            }

            // Same pattern as sprite loads: waiters share one lazy, the creator removes it when
            // done, and null results are never cached.
            if (spriteSheetTasks.TryGetValue(sheetKey, out AsyncLazy<CachedSpriteSheet> pending))
            {
                return await pending;
            }

            pending = new AsyncLazy<CachedSpriteSheet>(() => LoadSpriteSheetInternalAsync(sheetKey));
            spriteSheetTasks[sheetKey] = pending;
            try
            {
                return await pending;
            }
            finally
            {
                spriteSheetTasks.Remove(sheetKey);
            }
        }

        private static async UniTask<CachedSpriteSheet> LoadSpriteSheetInternalAsync(string sheetKey)
        {
            // Loading as IList<Sprite> returns every sprite in the asset, for example all slices
            // of a sliced texture.
            AsyncOperationHandle<IList<Sprite>> handle = Addressables.LoadAssetAsync<IList<Sprite>>(sheetKey);
            try
            {
                await handle.Task;
            }
            catch (Exception exception)
            {
                if (handle.IsValid()) Addressables.Release(handle);
                Debug.LogWarning(
                    $"[DialogueVisualLoader] Failed to load sprite sheet {sheetKey}: {exception.Message}");
                return null;
            }

            if (handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
            {
                AsyncOperationStatus status = handle.Status;
                string message = handle.OperationException?.Message;
                if (handle.IsValid()) Addressables.Release(handle);
                Debug.LogWarning(
                    $"[DialogueVisualLoader] Failed to load sprite sheet {sheetKey}: " +
                    $"status={status}, error={message}");
                return null;
            }

            CachedSpriteSheet sheet = new CachedSpriteSheet
            {
                Sprites = handle.Result,
                Handle = handle
            };
            spriteSheetCache[sheetKey] = sheet;
            return sheet;
        }

        public static void ReleaseAll()
        {
            // Handles are compared by value. A sheet's typed handle converts to the untyped form,
            // so a handle held both by a sheet and by its sub-object sprites is added, and
            // released, only once.
            HashSet<AsyncOperationHandle> releasedHandles = new HashSet<AsyncOperationHandle>();
            foreach (CachedSprite entry in spriteCache.Values.ToArray())
            {
                if (entry != null && entry.Handle.IsValid() && releasedHandles.Add(entry.Handle))
                {
                    Addressables.Release(entry.Handle);
                }
            }
            foreach (CachedSpriteSheet entry in spriteSheetCache.Values.ToArray())
            {
                if (entry != null && entry.Handle.IsValid() &&
                    releasedHandles.Add(entry.Handle))
                {
                    Addressables.Release(entry.Handle);
                }
            }
            spriteCache.Clear();
            // Pending lazies are dropped here, not awaited; calls already awaiting them still
            // receive their results.
            spriteTasks.Clear();
            spriteSheetCache.Clear();
            spriteSheetTasks.Clear();
        }

        public static void ClearCacheForTests()
        {
            ReleaseAll();
        }

        /// <summary>
        /// Sub-object keys take the form GUID#name. For example, GUID abc with sub-object idle_0
        /// gives "abc#idle_0", so sprites from one sheet don't collide with each other or with a
        /// plain load of the asset.
        /// </summary>
        private static string GetCacheKey(AssetReferenceSprite reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid()) return null;
            string key = reference.RuntimeKey?.ToString();
            if (string.IsNullOrEmpty(key)) return null;
            return string.IsNullOrEmpty(reference.SubObjectName)
                ? key
                : reference.AssetGUID + "#" + reference.SubObjectName;
        }

        /// <summary>
        /// Passes the runtime key object unchanged to LoadAssetAsync, or null for an invalid
        /// reference.
        /// </summary>
        private static object GetLoadKey(AssetReferenceSprite reference)
        {
            return reference != null && reference.RuntimeKeyIsValid()
                ? reference.RuntimeKey
                : null;
        }

        /// <summary>
        /// Handle is untyped so that it can hold either a sprite's own handle or a shared sheet
        /// handle.
        /// </summary>
        private sealed class CachedSprite
        {
            public Sprite Sprite;
            public AsyncOperationHandle Handle;
        }

        private sealed class CachedSpriteSheet
        {
            public IList<Sprite> Sprites;
            public AsyncOperationHandle<IList<Sprite>> Handle;
        }
    }
}
