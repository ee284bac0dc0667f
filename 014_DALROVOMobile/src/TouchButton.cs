using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DALROVO.Mobile
{
    /// <summary>
    /// An on-screen button: OnPressed fires once when a finger lands on it, and IsPressed stays
    /// true until that finger lifts or the button is disabled. A second finger on a held button is
    /// ignored.
    /// </summary>
    public class TouchButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        private const int NoPointer = int.MinValue;

        [SerializeField] private MobileButtonID buttonID = MobileButtonID.None;

        private int pointerId = NoPointer;

        public event Action OnPressed;

        public MobileButtonID ButtonID => buttonID;
        public bool IsPressed => pointerId != NoPointer;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (IsPressed)
                return;

            pointerId = eventData.pointerId;
            OnPressed?.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.pointerId == pointerId)
                pointerId = NoPointer;
        }

        private void OnDisable()
        {
            // A button hidden mid-press would otherwise stay held forever.
            pointerId = NoPointer;
        }
    }
}
