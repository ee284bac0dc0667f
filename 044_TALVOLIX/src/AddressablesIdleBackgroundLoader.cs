using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace TALVOLIX
{
    /// <summary>
    /// Loads the theme's BackgroundPrefab through Addressables; each load takes its own handle,
    /// released by the prefab it returned.
    /// </summary>
    public sealed class AddressablesIdleBackgroundLoader : IIdleBackgroundLoader
    {
        public async UniTask<GameObject> LoadBackgroundPrefabAsync(IdleTheme theme, CancellationToken ct)
        {
            if (theme?.BackgroundPrefab == null || !theme.BackgroundPrefab.RuntimeKeyIsValid())
                return null;

            GameObject prefab = await Addressables.LoadAssetAsync<GameObject>(theme.BackgroundPrefab.RuntimeKey).Task;
            if (ct.IsCancellationRequested)
            {
                // A load finishing after cancellation is released here, since the caller never
                // receives it.
                ReleasePrefab(prefab);
                ct.ThrowIfCancellationRequested();
            }
            return prefab;
        }

        public void ReleasePrefab(GameObject prefab)
        {
            if (prefab != null)
                Addressables.Release(prefab);
        }
    }
}
