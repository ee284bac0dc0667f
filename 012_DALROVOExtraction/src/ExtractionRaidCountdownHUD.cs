/*
 * Shows the raid countdown as minutes and seconds while the extraction service reports remaining
 * time, and hides its root otherwise. The text is rewritten only when the whole-second value
 * changes.
 */
using TMPro;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// 决赛圈倒计时可见性与文本收口。
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    public sealed class ExtractionRaidCountdownHUD : MonoBehaviour
    {
        private const string CountdownFormat = "{0:00}:{1:00}";

        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text remainingText;

        /// <summary>
        /// int.MinValue forces a rewrite the first time the HUD becomes visible.
        /// </summary>
        private int lastRemainingSeconds = int.MinValue;

        private void Update()
        {
            this.Tick();
        }

        internal void Tick()
        {
            if (!ExtractionFeatureSwitch.Enabled
                || !ExtractionRuntimeContext.TryGetService(out var svc)
                || !svc.TryGetActiveRaidRemainingSeconds(
                    svc.CurrentRaidUnixSeconds,
                    out var remainingSeconds))
            {
                SetVisible(false);
                return;
            }

            SetVisible(true);

            if (remainingText != null && remainingSeconds != lastRemainingSeconds)
            {
                remainingText.SetText(
                    CountdownFormat,
                    remainingSeconds / 60,
                    remainingSeconds % 60);
                lastRemainingSeconds = remainingSeconds;
            }
        }

        private void SetVisible(bool visible)
        {
            if (root != null && root.activeSelf != visible)
            {
                root.SetActive(visible);
            }

            // Resetting on hide makes the text rewrite as soon as the countdown reappears, even
            // with an unchanged value.
            if (!visible)
            {
                lastRemainingSeconds = int.MinValue;
            }
        }

        /// <summary>
        /// Negative input is clamped, giving 00:00. An input of 125 seconds gives 02:05, and 6000
        /// gives 100:00 because the format sets a minimum of two digits, not a maximum.
        /// </summary>
        internal static string FormatRemainingSeconds(int totalSeconds)
        {
            if (totalSeconds < 0)
            {
                totalSeconds = 0;
            }

            var minutes = totalSeconds / 60;
            var seconds = totalSeconds % 60;
            return string.Format(CountdownFormat, minutes, seconds);
        }
    }
}
