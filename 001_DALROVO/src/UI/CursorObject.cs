using UnityEngine;

namespace DALROVO.UI
{

    /// <summary>
    /// Swaps the cursor while the mouse is over this object's collider.
    /// </summary>
    public class CursorObject : MonoBehaviour
    {
        [field: SerializeField]
        public EnumList.CursorType CursorType { get; private set; } = EnumList.CursorType.Aim;

        // 마우스 호버 시, 설정된 종류의 마우스 커서로 변경
        void OnMouseEnter() => POBCursorPresentation.SetActiveCursorType(CursorType);

        // 마우스 벗어나면 커서 다시 화살표로 바꾸도록
        void OnMouseExit() => POBCursorPresentation.SetActiveCursorType(EnumList.CursorType.Arrow);

        // 마우스 호버 시, 출력되는 커서 타입 커스텀
        public void SetCursorType(EnumList.CursorType cursorType) => CursorType = cursorType;
    }
}
