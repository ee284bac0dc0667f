/*
 * Holds the toast queue limit, timings, spacing and severity colours as an asset that the
 * presenter hands to Toast.Settings.
 */
using UnityEngine;

namespace TelnoLio.UI.Toast
{
    [CreateAssetMenu(menuName = "TelnoLio/UI/Toast Settings")]
    public sealed class ToastSettings : ScriptableObject
    {
        /// <summary>
        /// Toast treats values below 1 as 1.
        /// </summary>
        public int MaxVisiblePerAnchor = 3;
        public float DefaultDuration = 2f;
        public float Spacing = 8f;
        public float FadeDuration = 0.2f;
        public Color InfoColor = Color.white;
        public Color SuccessColor = new Color(0.3f, 0.85f, 0.4f, 1f);
        public Color WarningColor = new Color(1f, 0.75f, 0.2f, 1f);
        public Color ErrorColor = new Color(0.95f, 0.25f, 0.25f, 1f);

        /// <summary>
        /// Restores the same values that the field initializers give, so keep both in step when
        /// changing a default.
        /// </summary>
        public void ResetToDefaults()
        {
            MaxVisiblePerAnchor = 3;
            DefaultDuration = 2f;
            Spacing = 8f;
            FadeDuration = 0.2f;
            InfoColor = Color.white;
            SuccessColor = new Color(0.3f, 0.85f, 0.4f, 1f);
            WarningColor = new Color(1f, 0.75f, 0.2f, 1f);
            ErrorColor = new Color(0.95f, 0.25f, 0.25f, 1f);
        }

        public Color GetColor(ToastRequest request)
        {
            // An override colour takes precedence over severity. Any severity other than Success,
            // Warning or Error, Info included, uses InfoColor.
            if (request.OverrideColor.HasValue)
                return request.OverrideColor.Value;
            switch (request.Severity)
            {
                case ToastSeverity.Success: return SuccessColor;
                case ToastSeverity.Warning: return WarningColor;
                case ToastSeverity.Error: return ErrorColor;
                default: return InfoColor;
            }
        }
    }
}
