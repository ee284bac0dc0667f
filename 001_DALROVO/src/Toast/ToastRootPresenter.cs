/*
 * Each frame it advances the static Toast queue by unscaled time, then matches the views to the
 * queue. Views of dismissed handles are destroyed, newly visible handles get a view from their
 * container, every view's fade is refreshed, and each container lays out its views in queue order,
 * oldest first. The views and shownAt dictionaries share the same handle keys and change together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.UI.Toast
{
    /// <summary>
    /// Drives the toast queue with unscaled time and keeps one view per visible toast in the
    /// container of its anchor (the first container when its anchor has none).
    /// </summary>
    public sealed class ToastRootPresenter : MonoBehaviour
    {
        [SerializeField] private ToastSettings settings;
        [SerializeField] private ToastContainer[] containers = new ToastContainer[0];

        private readonly Dictionary<ToastHandle, ToastItemView> views = new Dictionary<ToastHandle, ToastItemView>();
        /// <summary>
        /// Holds the unscaled time when each view was created, which times the fade-in.
        /// </summary>
        private readonly Dictionary<ToastHandle, float> shownAt = new Dictionary<ToastHandle, float>();
        private readonly List<ToastHandle> removed = new List<ToastHandle>();

        public void Configure(ToastSettings toastSettings, ToastContainer[] toastContainers)
        {
            settings = toastSettings;
            containers = toastContainers ?? new ToastContainer[0];
            // The static queue reads its settings from Toast.Settings, so they are pushed there
            // here and again in OnEnable.
            Toast.Settings = settings;
        }

        private void OnEnable()
        {
            if (settings)
                Toast.Settings = settings;
        }

        private void Update()
        {
            Toast.Tick(Time.unscaledDeltaTime);
            Sync();
        }

        private void Sync()
        {
            // Dismissed handles are collected before removal because the views dictionary cannot
            // change while it is being enumerated.
            removed.Clear();
            foreach (var pair in views)
            {
                if (pair.Key.IsDismissed)
                    removed.Add(pair.Key);
            }
            foreach (var handle in removed)
            {
                // Unity's null check skips a view already destroyed elsewhere, while its entries
                // are still removed.
                if (views[handle])
                    Destroy(views[handle].gameObject);
                views.Remove(handle);
                shownAt.Remove(handle);
            }

            var now = Time.unscaledTime;
            var fade = settings ? settings.FadeDuration : 0f;
            var byContainer = new Dictionary<ToastContainer, List<ToastItemView>>();
            foreach (var handle in Toast.Active)
            {
                if (!handle.IsVisible)
                    continue;
                var container = FindContainer(handle.Request.Anchor);
                if (!container)
                    continue;
                if (!views.TryGetValue(handle, out var view))
                {
                    view = container.CreateView();
                    if (!view)
                        continue;
                    // Without settings the colour falls back to the request's override or white.
                    // Fade and spacing then become 0, so views stay opaque and touch each other.
                    view.Bind(handle, settings ? settings.GetColor(handle.Request) : handle.Request.OverrideColor ?? Color.white);
                    views[handle] = view;
                    shownAt[handle] = now;
                }
                view.Refresh(fade, now - shownAt[handle]);
                if (!byContainer.TryGetValue(container, out var list))
                    byContainer[container] = list = new List<ToastItemView>();
                list.Add(view);
            }
            foreach (var pair in byContainer)
                pair.Key.Layout(pair.Value, settings ? settings.Spacing : 0f);
        }

        private ToastContainer FindContainer(ToastAnchor anchor)
        {
            ToastContainer first = null;
            foreach (var container in containers)
            {
                if (!container)
                    continue;
                if (container.Anchor == anchor)
                    return container;
                // A container matching the anchor wins; otherwise the first live container is
                // used. With no container, the toast stays in the queue without a view.
                first ??= container;
            }
            return first;
        }
    }
}
