using UnityEngine;

namespace DALROVO.Mobile
{
    /// <summary>
    /// Visual press feedback of a touch button; keeps the scale the layout gave the button so the
    /// feedback returns to it rather than to the authored scale.
    /// </summary>
    public class TouchButtonJuice : MonoBehaviour
    {
        private Vector3 baseScale = Vector3.one;

        public void SetBaseScale(Vector3 scale)
        {
            baseScale = scale;
            transform.localScale = baseScale;
        }
    }
}
