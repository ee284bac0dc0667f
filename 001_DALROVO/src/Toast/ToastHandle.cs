namespace TelnoLio.UI.Toast
{
    /// <summary>
    /// One toast from Show to dismissal. A handle starts queued, becomes visible when its anchor
    /// has room, counts down its remaining time while visible and ends dismissed.
    /// </summary>
    public sealed class ToastHandle
    {
        internal ToastHandle(ToastRequest request, float duration)
        {
            Request = request;
            Remaining = duration;
        }

        public ToastRequest Request { get; }
        public bool IsVisible { get; internal set; }
        public bool IsDismissed { get; internal set; }
        /// <summary>Unscaled seconds left on screen; it only runs down while visible.</summary>
        public float Remaining { get; internal set; }

        public void Dismiss() => Toast.Dismiss(this);
    }
}
