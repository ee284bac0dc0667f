using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>
    /// Loads and releases the background prefab of an idle theme; null when the theme has none.
    /// </summary>
    public interface IIdleBackgroundLoader
    {
        UniTask<GameObject> LoadBackgroundPrefabAsync(IdleTheme theme, CancellationToken ct);
        void ReleasePrefab(GameObject prefab);
    }
}
