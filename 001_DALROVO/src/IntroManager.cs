/*
 * Loads the intro logo prefab through Addressables at startup and instantiates it. A 30-second
 * realtime timeout bounds the load, unaffected by time scale. A timeout, a load error or a null
 * prefab is logged, and the component then runs BootSavePreloader.EnsureCompleted and loads
 * build-index scene 1 directly.
 */
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace DALROVO
{
    public class IntroManager : MonoBehaviour
    {
        [SerializeField] private AssetReferenceT<GameObject> introLogo;

        private AsyncOperationHandle<GameObject>? introLogoHandle;

        private async UniTaskVoid Start()
        {
            try
            {
                await POBAssets.ProfileTask("IntroLogoLoad", async () =>
                {
                    introLogoHandle = introLogo.LoadAssetAsync();
                    GameObject introLogoPrefab = await introLogoHandle.Value.Task.AsUniTask()
                        .Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);

                    // Stops here if this component was destroyed during the await.
                    if (!this)
                    {
                        return;
                    }

                    // Instantiate the logo
                    if (introLogoPrefab != null)
                    {
                        Instantiate(introLogoPrefab);
                    }
                    else
                    {
                        throw new InvalidOperationException("Intro logo prefab is null.");
                    }
                });
            }
            catch (Exception ex)
            {
                Debug.LogError($"[IntroManager] Loading intro or loading manager failed: {ex}");
                // Same destroyed-component check before starting the fallback scene load.
                if (!this)
                {
                    return;
                }

                // Fallback: load scene 1 without logo
                BootSavePreloader.EnsureCompleted();
                SceneManager.LoadSceneAsync(1);
            }
        }
    }
}
