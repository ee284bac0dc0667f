/*
 * Wraps a Unity Slider with a value label. Init sets the range and can turn on snapping. Each
 * snapped change then goes through UpdateValue, which rounds to the step and sets the slider
 * without re-raising onValueChanged. It refreshes the label through ValueFormatter or plain
 * formatting.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class POBSlider : MonoBehaviour
    {
        [SerializeField] private TMP_Text valueText;
        [SerializeField] private TMP_Text title;
        [field: SerializeField] public Slider Slider { get; private set; }

        public System.Func<float, string> ValueFormatter { get; set; }

        private float stepSize = 0.1f;

        public void Init(float min = 0, float max = 100, float step = -1)
        {
            Slider.minValue = min;
            Slider.maxValue = max;
            // Ranges wider than 10 switch the slider to whole numbers, so 0..100 moves in integers
            // while 0..1 stays fractional.
            Slider.wholeNumbers = (max - min) > 10f;
            
            if (step > 0)
            {
                stepSize = step;
                EnableStepping();
            }
        }

        public void EnableStepping()
        {
            Slider.onValueChanged.AddListener(SnapToStep);
        }

        private void SnapToStep(float value)
        {
            float snappedValue = Mathf.Round(value / stepSize) * stepSize;
            UpdateValue((snappedValue - Slider.minValue) / (Slider.maxValue - Slider.minValue));
        }

        public float GetNormalizedValue()
        {
            return (Slider.value - Slider.minValue) / (Slider.maxValue - Slider.minValue);
        }

        public void UpdateValue(float normalized)
        {
            float snappedValue = Mathf.Round(Mathf.Lerp(Slider.minValue, Slider.maxValue, Mathf.Clamp01(normalized)) / stepSize) * stepSize;
            Slider.SetValueWithoutNotify(snappedValue);
            // Reading the value back picks up the slider's own clamping and whole-number rounding
            // before it is displayed.
            snappedValue = Slider.value;
            valueText.text = ValueFormatter != null
                ? ValueFormatter(snappedValue)
                : string.Format("{0}", snappedValue);
        }
        
        public void UpdateTitle(string text)
        {
            title.text = text;
        }
    }
}
