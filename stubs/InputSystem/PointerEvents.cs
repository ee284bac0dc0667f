// Stand-in for Unity's Input System package (UnityEngine.InputSystem.UI): the pointer event data that the UI
// module sends, with the kind of pointer that made it.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public enum UIPointerType
    {
        None,
        MouseOrPen,
        Touch,
        Tracked
    }

    public class ExtendedPointerEventData : PointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public UIPointerType pointerType { get; set; }
    }
}
