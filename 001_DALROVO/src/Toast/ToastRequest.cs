using System;
using UnityEngine;

namespace TelnoLio.UI.Toast
{
    /// <summary>
    /// What to show. Duration is in unscaled seconds; zero or less uses the settings' default.
    /// </summary>
    public sealed class ToastRequest
    {
        public string Message;
        public float Duration;
        public ToastSeverity Severity = ToastSeverity.Info;
        public ToastAnchor Anchor = ToastAnchor.TopCenter;
        /// <summary>Toasts sharing a group are cleared together by Toast.ClearGroup.</summary>
        public string GroupKey;
        /// <summary>While a toast with this key is queued or visible, Show returns its handle.</summary>
        public string DedupeKey;
        /// <summary>Replaces the severity colour of the indicator when set.</summary>
        public Color? OverrideColor;
        /// <summary>Called once when the toast leaves the screen or the queue, for any reason.</summary>
        public Action<ToastHandle> OnDismissed;
    }
}
