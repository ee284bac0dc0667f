/*
 * Opens a registered panel through PanelManager when its button is clicked. It also asks
 * PanelWarmupScheduler to warm that panel when enabled, hovered or selected, and cancels this
 * button's warmups when disabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO
{
    public class OpenPanelButton : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        [SerializeField] private POBPanelKey panelKey;
        [SerializeField] private Button button;
        private string warmupReason;

        private string WarmupReason
        {
            // Built once from the instance ID, so each button has its own reason and OnDisable
            // cancels only its own requests.
            get { return warmupReason ?? (warmupReason = $"{nameof(OpenPanelButton)}.{GetInstanceID()}"); }
        }

        private void Awake()
        {
            // Falls back to a Button on this object. Awake runs before OnEnable, so the listener
            // has a button to attach to.
            if (button == null)
            {
                button = GetComponent<Button>();
            }
        }

        private void OnEnable()
        {
            button.onClick.AddListener(HandleClick);
            EnqueueWarmup();
        }

        private void OnDisable()
        {
            button.onClick.RemoveListener(HandleClick);
            PanelWarmupScheduler.CancelReason(WarmupReason);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            EnqueueWarmup();
        }

        public void OnSelect(BaseEventData eventData)
        {
            EnqueueWarmup();
        }

        private void EnqueueWarmup()
        {
            PanelWarmupScheduler.Enqueue(panelKey, WarmupReason, false);
        }

        private void HandleClick()
        {
            MonoSingleton<PanelManager>.Instance?.OpenRegisteredPanel(panelKey);
        }
    }
}
