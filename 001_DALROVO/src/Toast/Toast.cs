using System.Collections.Generic;

namespace TelnoLio.UI.Toast
{
    /// <summary>
    /// The toast queue. Requests wait per anchor until fewer than MaxVisiblePerAnchor toasts of
    /// that anchor are visible; visible toasts count down in Tick, which the root presenter calls
    /// with unscaled time, and are dismissed when their time is up.
    /// </summary>
    public static class Toast
    {
        private static readonly List<ToastHandle> handles = new List<ToastHandle>();

        /// <summary>Settings in use; the presenter sets them, and defaults apply until then.</summary>
        public static ToastSettings Settings { get; set; }

        /// <summary>Queued and visible toasts, oldest first.</summary>
        public static IReadOnlyList<ToastHandle> Active => handles;

        public static ToastHandle Show(ToastRequest request)
        {
            if (request == null)
                return null;
            if (!string.IsNullOrWhiteSpace(request.DedupeKey))
            {
                foreach (var live in handles)
                {
                    if (live.Request.DedupeKey == request.DedupeKey)
                        return live;
                }
            }

            var duration = request.Duration > 0f ? request.Duration : DefaultDuration;
            var handle = new ToastHandle(request, duration);
            handles.Add(handle);
            Promote();
            return handle;
        }

        public static void Tick(float unscaledDeltaTime)
        {
            if (unscaledDeltaTime <= 0f)
                return;
            // Only the toasts visible before this tick count down; the list is copied because
            // dismissal callbacks may show or dismiss other toasts.
            var visible = handles.FindAll(handle => handle.IsVisible);
            foreach (var handle in visible)
            {
                if (handle.IsDismissed)
                    continue;
                handle.Remaining -= unscaledDeltaTime;
                if (handle.Remaining <= 0f)
                    Dismiss(handle);
            }
        }

        public static void Dismiss(ToastHandle handle)
        {
            if (handle == null || handle.IsDismissed)
                return;
            handle.IsDismissed = true;
            handle.IsVisible = false;
            handle.Remaining = 0f;
            handles.Remove(handle);
            handle.Request.OnDismissed?.Invoke(handle);
            Promote();
        }

        public static void ClearAll()
        {
            foreach (var handle in handles.ToArray())
                Dismiss(handle);
        }

        public static void ClearGroup(string groupKey)
        {
            if (string.IsNullOrWhiteSpace(groupKey))
                return;
            foreach (var handle in handles.ToArray())
            {
                if (handle.Request.GroupKey == groupKey)
                    Dismiss(handle);
            }
        }

        private static float DefaultDuration => Settings ? Settings.DefaultDuration : 2f;

        private static int MaxVisible => Settings ? UnityEngine.Mathf.Max(1, Settings.MaxVisiblePerAnchor) : 3;

        private static void Promote()
        {
            var visible = new Dictionary<ToastAnchor, int>();
            foreach (var handle in handles)
            {
                visible.TryGetValue(handle.Request.Anchor, out var count);
                if (!handle.IsVisible && count < MaxVisible)
                    handle.IsVisible = true;
                if (handle.IsVisible)
                    visible[handle.Request.Anchor] = count + 1;
            }
        }
    }
}
