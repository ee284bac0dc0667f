/*
 * Runs the startup splash: it begins loading scene 1 in the background with activation held back,
 * fades the logo in, then tints and fades it out, and finally lets the loaded scene activate.
 * Activation waits until the scene load has reached 0.9 and BootSavePreloader reports finished. A
 * 10-second real-time fallback in Update requests activation even if the tweens never complete.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DALROVO
{
    public class IntroLogo : MonoBehaviour
    {
        [SerializeField] private Image Cats;
        [SerializeField] private Image Logo;
        [SerializeField, ColorUsage(true, true)] private Color startColor;
        [SerializeField] private Color finalColor;
        [SerializeField] private float tweenTime;
        [SerializeField] private CanvasGroup logoCanvasGroup;

        private AsyncOperation asyncLoadOperation;
        private float startedAt;
        private bool activationRequested;

        void Start()
        {
            startedAt = Time.realtimeSinceStartup;
            asyncLoadOperation = SceneManager.LoadSceneAsync(1);
            if (asyncLoadOperation != null)
            {
                // With activation disabled, Unity holds progress at 0.9 until allowSceneActivation
                // is set, which is why the checks below compare against 0.9.
                asyncLoadOperation.allowSceneActivation = false;
            }
            StartCoroutine(PreloadAfterFirstLogoFrame());

            Cursor.visible = false;
            LoadAssets.Current.SetAllFeatureActive(false);
            RuntimeUserSettings.ApplyEarlyDisplay();
            Logo.color = startColor;
            Cats.color = startColor;
            logoCanvasGroup.alpha = 0;
            logoCanvasGroup.DOFade(1, tweenTime).SetUpdate(true)
                .OnComplete(() =>
                {
                    DOTween.Sequence().Join(Logo.DOColor(finalColor, tweenTime)).
                        Join(Cats.DOColor(finalColor, tweenTime)).
                        Join(logoCanvasGroup.DOFade(0, tweenTime))
                        .OnComplete(ActivateLoadedScene);
                });
        }

        private IEnumerator PreloadAfterFirstLogoFrame()
        {
            // Yielding null delays the start of the preload by one frame.
            yield return null;
            BootSavePreloader.BeginIntroPreload();
        }

        void ActivateLoadedScene()
        {
            // Both the tween completion and the timeout in Update call this, so the flag lets only
            // the first caller proceed.
            if (activationRequested)
            {
                return;
            }

            activationRequested = true;
            if (asyncLoadOperation != null
                && asyncLoadOperation.progress >= 0.9f
                && BootSavePreloader.IsFinished)
            {
                asyncLoadOperation.allowSceneActivation = true;
                return;
            }

            StartCoroutine(WaitAndActivate());
        }

        void Update()
        {
            if (!activationRequested && Time.realtimeSinceStartup - startedAt >= 10f)
            {
                ActivateLoadedScene();
            }
        }

        private IEnumerator WaitAndActivate()
        {
            BootSavePreloader.EnsureCompleted();
            // && binds tighter than ||, so the loop waits while the scene is still loading or the
            // preloader is unfinished. With no load operation, only the preloader is waited on.
            while (asyncLoadOperation != null
                   && asyncLoadOperation.progress < 0.9f
                   || !BootSavePreloader.IsFinished)
            {
                yield return null;
            }

            if (asyncLoadOperation != null)
            {
                asyncLoadOperation.allowSceneActivation = true;
            }
        }
    }
}
