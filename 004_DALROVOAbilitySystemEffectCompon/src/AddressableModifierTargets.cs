/*
 * Loads Addressable assets by GUID, caches one load handle per GUID, and records an undo action
 * for each change applied with a loaded asset. Callers read Version first, pass it to
 * ResolveAsync, and then call Apply with matching apply and remove actions. Clear increments
 * Version, so any resolve that started earlier ends with OperationCanceledException. Clear then
 * runs the recorded removals and releases every cached handle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Cysharp.Threading.Tasks;

namespace DALROVO.AbilitySystem.EffectComponents
{
    internal sealed class AddressableModifierTargets<T> where T : UnityEngine.Object
    {
        /// <summary>
        /// This can be injected, for example by tests; when it is null, a plain
        /// Addressables.LoadAssetAsync call is used.
        /// </summary>
        private readonly Func<string, AsyncOperationHandle<T>> startLoad;
        /// <summary>
        /// The keys are compared ordinally, and Preload and ResolveAsync share this cache, so a
        /// prefetched GUID is awaited rather than loaded a second time.
        /// </summary>
        private readonly Dictionary<string, AsyncOperationHandle<T>> handles =
            new Dictionary<string, AsyncOperationHandle<T>>(StringComparer.Ordinal);
        private readonly List<Action> removals = new List<Action>();
        internal int Version { get; private set; }

        internal AddressableModifierTargets(Func<string, AsyncOperationHandle<T>> startLoad = null)
        {
            this.startLoad = startLoad ?? (key => Addressables.LoadAssetAsync<T>(key));
        }

        internal bool IsCurrent(int version) => Version == version;

        /// <summary>
        /// A null reference, an empty GUID, an invalid key or a GUID that is already cached makes
        /// this return without doing anything. If starting the load throws, the error is logged
        /// instead of thrown.
        /// </summary>
        internal void Preload(AssetReferenceT<T> reference)
        {
            var guid = reference?.AssetGUID;
            if (string.IsNullOrEmpty(guid) || !reference.RuntimeKeyIsValid() || handles.ContainsKey(guid)) return;
            try { handles.Add(guid, startLoad(guid)); }
            catch (Exception e) { Debug.LogWarning($"{typeof(T).Name} AA prefetch failed: {guid}. {e.Message}"); }
        }

        internal async UniTask<T> ResolveAsync(AssetReferenceT<T> reference, T legacyTarget, int version)
        {
            if (!IsCurrent(version)) throw new OperationCanceledException();
            var guid = reference?.AssetGUID;
            // An empty GUID means no Addressable is configured, so the direct reference is
            // returned without loading anything.
            if (string.IsNullOrEmpty(guid)) return legacyTarget;
            if (!reference.RuntimeKeyIsValid()) throw new InvalidOperationException(
                $"Invalid {typeof(T).Name} Addressable: {guid}");
            if (!handles.TryGetValue(guid, out var handle))
            {
                handle = startLoad(guid);
                handles.Add(guid, handle);
            }
            try
            {
                await handle.Task;
                // Clear may have run while the load was being awaited, so the version is checked
                // again before the result is used.
                if (!IsCurrent(version)) throw new OperationCanceledException();
                // `!handle.Result` uses Unity's object null check, so a destroyed asset also
                // counts as missing.
                if (!handle.IsValid() || handle.Status != AsyncOperationStatus.Succeeded || !handle.Result)
                    throw new InvalidOperationException($"Missing {typeof(T).Name} Addressable: {guid}");
                return handle.Result;
            }
            catch (Exception e)
            {
                // The cancellation thrown above is also caught here, and it leaves as
                // OperationCanceledException rather than being wrapped.
                if (!IsCurrent(version)) throw new OperationCanceledException();
                // The handle is removed only if it is still the cached one, so a newer handle
                // under the same GUID is not released. Dropping the failed handle lets the next
                // resolve start a fresh load.
                if (handles.TryGetValue(guid, out var current) && current.Equals(handle))
                {
                    handles.Remove(guid);
                    if (handle.IsValid()) Addressables.Release(handle);
                }
                throw new InvalidOperationException($"Failed to load {typeof(T).Name} Addressable: {guid}", e);
            }
        }

        /// <summary>
        /// The removal is recorded only after apply returns, so an apply that throws leaves nothing
        /// to undo.
        /// </summary>
        internal void Apply(Action apply, Action remove)
        {
            apply();
            removals.Add(remove);
        }

        internal void Clear()
        {
            // Version is incremented first so that any awaiting resolve sees a stale version and
            // does not use its result.
            Version++;
            // If a removal throws, the ones after it are skipped. The finally block still clears
            // the list and releases the handles, and the exception still propagates.
            try { foreach (var remove in removals) remove(); }
            finally
            {
                removals.Clear();
                foreach (var handle in handles.Values)
                    if (handle.IsValid())
                    {
                        // A release must wait for the operation to finish, so handles that are
                        // still loading are released from their Completed callback.
                        if (handle.IsDone) ReleaseCompleted(handle);
                        else handle.Completed += ReleaseCompleted;
                    }
                handles.Clear();
            }
        }

        private static void ReleaseCompleted(AsyncOperationHandle<T> handle)
        {
            if (handle.IsValid()) Addressables.Release(handle);
        }
    }
}
