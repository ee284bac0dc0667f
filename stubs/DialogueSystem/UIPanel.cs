// Stand-in for the Pixel Crushers common library (PixelCrushers): UIPanel, a panel that opens and closes.
// Only its state is kept; there is no animation.
using UnityEngine;

namespace PixelCrushers
{
    public class UIPanel : MonoBehaviour
    {
        public enum PanelState { Uninitialized, Opening, Open, Closing, Closed }

        public PanelState panelState = PanelState.Uninitialized;

        public virtual void Open()
        {
            gameObject.SetActive(true);
            panelState = PanelState.Open;
        }

        public virtual void Close()
        {
            panelState = PanelState.Closed;
            gameObject.SetActive(false);
        }
    }
}
