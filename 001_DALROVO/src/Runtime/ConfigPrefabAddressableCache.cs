/*
 * Loads prefabs synchronously through Addressables and keeps each successful load handle in a
 * static dictionary keyed by the key's string form, so repeat loads return the held prefab. A
 * failed load logs a warning with the owner label, releases its handle and returns null, and
 * nothing is cached for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO.Runtime
{
    internal static class ConfigPrefabAddressableCache
    {
        static readonly Dictionary<string, AsyncOperationHandle<GameObject>> Handles =
            new Dictionary<string, AsyncOperationHandle<GameObject>>(StringComparer.Ordinal);

        internal static GameObject Load(object runtimeKey, string owner)
        {
            string key = runtimeKey?.ToString();
            if (string.IsNullOrEmpty(key))
                return null;

            if (Handles.TryGetValue(key, out var cached))
            {
                // A handle whose prefab has been destroyed or unloaded is released and dropped,
                // and the prefab is loaded again below.
                if (cached.IsValid() && cached.Result)
                    return cached.Result;

                Release(cached);
                Handles.Remove(key);
            }

            AsyncOperationHandle<GameObject> handle = default;
            try
            {
                handle = Addressables.LoadAssetAsync<GameObject>(runtimeKey);
                GameObject prefab = handle.WaitForCompletion();
                if (prefab)
                {
                    Handles[key] = handle;
                    return prefab;
                }

                Debug.LogWarning($"{owner} prefab failed to load: {key}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"{owner} prefab failed to load: {key} ({e.GetType().Name})");
            }

            // If an exception left the handle at its default, this is a no-op, because Release
            // checks IsValid first.
            Release(handle);
            return null;
        }

        /// <summary>
        /// Runs when play starts, before scenes load, releasing and clearing any handles still held
        /// in the static dictionary.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void ResetForSubsystemRegistration()
        {
            foreach (var handle in Handles.Values)
                Release(handle);

            Handles.Clear();
        }

        static void Release(AsyncOperationHandle<GameObject> handle)
        {
            if (handle.IsValid())
                Addressables.Release(handle);
        }
    }
}
