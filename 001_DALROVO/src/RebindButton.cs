/*
 * Holds inspector references to one rebind entry's button, title text, binding image and combo
 * container.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class RebindButton : MonoBehaviour
    {
        public Button Button;
        public TMP_Text TitleText;
        public Image BindingImage;
        public RectTransform ComboContainer;
    }
}
