/*
 * Moves a single highlight frame onto whichever button POBButtonSelector reports as selected. It
 * parents itself to that RectTransform, copies its size, centres on it and replays a scale tween
 * from the config's Max scale to its Min scale. Deselection only hides it.
 */
using DG.Tweening;
using UnityEngine;

namespace DALROVO
{
    public class SelectObject : MonoBehaviour
    {
        private static ButtonUIConfig buttonUIConfig => ConfigInitSingleton<ButtonUIConfig>.Current;

        private Tween scaleTween;
        private RectTransform rectTransform;
        
        private void Start()
        {
            rectTransform = GetComponent<RectTransform>();
            POBButtonSelector.OnSelectedGlobal += SetPos;
            TryInitializeTween();
            
            // Hidden right after subscribing; SetPos reactivates it on the next selection.
            gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            POBButtonSelector.OnSelectedGlobal -= SetPos;
            scaleTween?.Kill();
        }

        public void SetPos(RectTransform select, bool active)
        {
            if (active)
            {
                // The config may not be available yet at Start, so the tween is built on first use
                // instead.
                if (scaleTween == null)
                {
                    TryInitializeTween();
                }

                scaleTween?.Restart(true);
                rectTransform.sizeDelta = select.sizeDelta; 
                transform.SetParent(select, false);
                rectTransform.localPosition = Vector3.zero;
                gameObject.SetActive(true);
                return;
            }
            
            gameObject.SetActive(false);
        }

        private bool TryInitializeTween()
        {
            ButtonUIConfig config = buttonUIConfig;
            if (!config)
            {
                return false;
            }

            transform.localScale = Vector3.one * config.SelectObjScaleInfo.Max;
            scaleTween?.Kill();
            scaleTween = transform.DOScale(Vector3.one * config.SelectObjScaleInfo.Min, config.ButtonScaleDuration)
                .SetEase(config.ButtonEase)
                .SetUpdate(true)
                .SetAutoKill(false)
                .Pause();
            return true;
        }
    }
}
