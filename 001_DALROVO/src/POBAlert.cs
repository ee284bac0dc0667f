/*
 * Wraps the TelnoLio toast API with deduplication, a default accent colour and an on-demand
 * canvas. Every public show path funnels into ShowRequest. ShowRequest first ensures a toast root
 * exists, then gives Info toasts the red accent unless a colour is already set. If a toast with
 * the same dedupe key is still active, it returns that toast's handle instead of showing another.
 * Live handles are tracked in a static dictionary keyed by dedupe key, and a wrapped OnDismissed
 * callback removes an entry when its toast closes. ShowInteractionPrompt keeps at most one prompt
 * in the interaction group, replacing it when the message changes. ClearAll and ClearGroup reset
 * this tracking before clearing the toasts themselves.
 */
using UnityEngine;
using TelnoLio.UI.Toast;

namespace DALROVO
{
    /// <summary>
    /// POB-facing toast helpers built on TelnoLio.UI.Toast. This facade owns dedupe keys,
    /// the default accent, and the on-demand toast canvas for POB toast UI.
    /// </summary>
    public static class POBAlert
    {
        /// <summary>
        /// Group used by interaction prompts. Clearing this group through ClearGroup also forgets
        /// the current prompt message.
        /// </summary>
        public const string InteractionGroup = "interaction";
        private const string InteractionPromptDedupeKey = "interaction_prompt";
        private const string DedupePrefix = "pob-alert";
        /// <summary>
        /// Applied to Info toasts that have no colour of their own, and to the indicator strip of
        /// every item view.
        /// </summary>
        private static readonly Color POBRedAccent = new Color(1f, 0f, 0.01f, 1f);
        /// <summary>
        /// Maps a dedupe key to the handle of the toast last shown under it. Entries are removed
        /// when that toast is dismissed, when a lookup finds it dismissed, or when its group is
        /// cleared.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, TelnoLio.UI.Toast.ToastHandle>
            activeDedupeHandles = new System.Collections.Generic.Dictionary<string, TelnoLio.UI.Toast.ToastHandle>();
        /// <summary>
        /// Text of the prompt currently shown, or null when none is active. ShowInteractionPrompt
        /// compares new messages against it.
        /// </summary>
        private static string activeInteractionPromptMessage;

        public static ToastHandle Show(
            string message,
            float duration = 2f,
            ToastSeverity severity = ToastSeverity.Info,
            ToastAnchor anchor = ToastAnchor.TopCenter)
        {
            // The key combines message, anchor and severity. "Saved" as Info at TopCenter gives
            // "pob-alert|TopCenter|Info|Saved", so repeating that call while the toast is visible
            // returns the existing handle.
            return ShowRequest(new ToastRequest
            {
                Message = message,
                Duration = duration,
                Severity = severity,
                Anchor = anchor,
                DedupeKey = CreateDedupeKey(message, anchor, severity)
            });
        }

        /// <summary>
        /// Shows one toast for a stable key. If the same key is already visible/queued,
        /// the existing handle is returned instead of adding another copy.
        /// </summary>
        public static ToastHandle ShowUnique(
            string message,
            string dedupeKey,
            float duration = 2f,
            ToastSeverity severity = ToastSeverity.Info,
            ToastAnchor anchor = ToastAnchor.TopCenter)
        {
            // The caller's key is used unchanged. A null or whitespace key turns deduplication
            // off, because ShowRequest skips blank keys.
            return ShowRequest(new ToastRequest
            {
                Message = message,
                Duration = duration,
                Severity = severity,
                Anchor = anchor,
                DedupeKey = dedupeKey
            });
        }

        /// <summary>
        /// Shows a toast tagged with a group key. Without an explicit dedupe key,
        /// the key is built from the group, anchor, severity and message.
        /// </summary>
        public static ToastHandle ShowGroup(
            string message,
            string groupKey,
            float duration = 2f,
            ToastSeverity severity = ToastSeverity.Info,
            ToastAnchor anchor = ToastAnchor.TopCenter,
            string dedupeKey = null)
        {
            // Group "loot" with message "Gold", Info, TopCenter gives
            // "pob-alert|loot|TopCenter|Info|Gold". The group is part of the key, so the same text
            // in different groups is not merged.
            string resolvedDedupeKey = string.IsNullOrWhiteSpace(dedupeKey)
                ? CreateDedupeKey(groupKey, message, anchor, severity)
                : dedupeKey;

            return ShowRequest(new ToastRequest
            {
                Message = message,
                Duration = duration,
                Severity = severity,
                Anchor = anchor,
                GroupKey = groupKey,
                DedupeKey = resolvedDedupeKey
            });
        }

        public static ToastHandle ShowUITable(
            string key,
            float duration = 2f,
            ToastSeverity severity = ToastSeverity.Info)
        {
            // The key is looked up in the UI content table and falls back to the key itself. The
            // toast always uses Show's default TopCenter anchor.
            string resolved = ResolveUITable(key);
            return Show(resolved, duration, severity);
        }

        public static ToastHandle SuccessUITable(string key, float duration = 2f)
        {
            return ShowUITable(key, duration, ToastSeverity.Success);
        }

        public static ToastHandle WarningUITable(string key, float duration = 2f)
        {
            return ShowUITable(key, duration, ToastSeverity.Warning);
        }

        public static ToastHandle ErrorUITable(string key, float duration = 2f)
        {
            return ShowUITable(key, duration, ToastSeverity.Error);
        }

        public static ToastHandle ShowInteractionPrompt(string message, float duration = 5f)
        {
            // The same message still on screen is returned as is, without re-showing it or
            // restarting its duration.
            if (activeInteractionPromptMessage == message
                && TryGetActiveDuplicate(InteractionPromptDedupeKey, out var duplicate))
            {
                return duplicate;
            }

            // A different message clears the whole interaction group first, so the old prompt
            // never stays beside the new one.
            if (!string.IsNullOrEmpty(activeInteractionPromptMessage)
                && activeInteractionPromptMessage != message)
            {
                ClearGroup(InteractionGroup);
            }

            activeInteractionPromptMessage = message;
            // The fixed dedupe key means at most one prompt handle is tracked, whatever its text.
            var handle = ShowGroup(
                message,
                InteractionGroup,
                duration,
                ToastSeverity.Info,
                ToastAnchor.TopCenter,
                InteractionPromptDedupeKey);
            // If no toast was shown, or it closed at once, the message is forgotten so the next
            // call does not treat it as active.
            if (handle == null || handle.IsDismissed)
            {
                activeInteractionPromptMessage = null;
            }

            return handle;
        }

        public static void ClearAll()
        {
            // Tracking is reset before the library clears the toasts. Any dismissal callbacks that
            // run afterwards find no entry and only forward to the caller's own callback.
            activeDedupeHandles.Clear();
            activeInteractionPromptMessage = null;
            TelnoLio.UI.Toast.Toast.ClearAll();
        }

        public static void ClearGroup(string groupKey)
        {
            // This also prunes dismissed or null handles belonging to other groups.
            RemoveActiveGroup(groupKey);
            if (groupKey == InteractionGroup)
            {
                activeInteractionPromptMessage = null;
            }
            TelnoLio.UI.Toast.Toast.ClearGroup(groupKey);
        }

        private static string ResolveUITable(string key)
        {
            var config = POBAssets.TextConfig;
            if (config == null || config.UIContent == null)
            {
                return key;
            }

            string resolved = DALROVO.POBUtilities.LocalizationUtilities.GetText(config.UIContent, key);
            // An empty lookup result shows the raw key instead of a blank toast.
            return string.IsNullOrEmpty(resolved) ? key : resolved;
        }

        private static string CreateDedupeKey(
            string message,
            ToastAnchor anchor,
            ToastSeverity severity)
        {
            return $"{DedupePrefix}|{anchor}|{severity}|{message ?? string.Empty}";
        }

        private static string CreateDedupeKey(
            string groupKey,
            string message,
            ToastAnchor anchor,
            ToastSeverity severity)
        {
            return $"{DedupePrefix}|{groupKey ?? string.Empty}|{anchor}|{severity}|{message ?? string.Empty}";
        }

        private static ToastHandle ShowRequest(ToastRequest request)
        {
            // Runs before the duplicate check, so a toast root exists whichever branch is taken.
            POBToastBootstrap.EnsureConfigured();
            ApplyDefaultAccent(request);
            if (TryGetActiveDuplicate(request.DedupeKey, out var duplicate))
            {
                return duplicate;
            }

            string dedupeKey = request.DedupeKey;
            // The caller's callback is kept and invoked from inside the wrapper below, so it still
            // runs.
            var originalDismissed = request.OnDismissed;
            if (!string.IsNullOrWhiteSpace(dedupeKey))
            {
                // The closure captures this request's key. The entry is removed only if it still
                // points to this exact handle, so dismissing an older toast cannot evict a newer
                // toast stored under the same key.
                request.OnDismissed = handle =>
                {
                    if (activeDedupeHandles.TryGetValue(dedupeKey, out var activeHandle) && activeHandle == handle)
                    {
                        activeDedupeHandles.Remove(dedupeKey);
                        // Clearing the prompt message when the prompt closes lets the same message
                        // show again on the next call.
                        if (dedupeKey == InteractionPromptDedupeKey)
                        {
                            activeInteractionPromptMessage = null;
                        }
                    }

                    originalDismissed?.Invoke(handle);
                };
            }

            var showHandle = TelnoLio.UI.Toast.Toast.Show(request);
            // A handle is recorded only if the toast was shown and is still open. Recording it
            // overwrites any stale entry for that key.
            if (showHandle != null && !showHandle.IsDismissed && !string.IsNullOrWhiteSpace(dedupeKey))
            {
                activeDedupeHandles[dedupeKey] = showHandle;
            }

            return showHandle;
        }

        private static void ApplyDefaultAccent(ToastRequest request)
        {
            // Only Info requests without an explicit colour get the accent. Success, Warning and
            // Error requests are left unchanged.
            if (request.Severity != ToastSeverity.Info || request.OverrideColor.HasValue)
            {
                return;
            }

            request.OverrideColor = POBRedAccent;
        }

        /// <summary>
        /// Besides answering, this removes a stale entry whose handle is null or already dismissed.
        /// </summary>
        private static bool TryGetActiveDuplicate(string dedupeKey, out ToastHandle handle)
        {
            handle = null;
            if (string.IsNullOrWhiteSpace(dedupeKey))
            {
                return false;
            }

            if (!activeDedupeHandles.TryGetValue(dedupeKey, out handle))
            {
                return false;
            }

            if (handle != null && !handle.IsDismissed)
            {
                return true;
            }

            activeDedupeHandles.Remove(dedupeKey);
            handle = null;
            return false;
        }

        private static void RemoveActiveGroup(string groupKey)
        {
            if (string.IsNullOrWhiteSpace(groupKey) || activeDedupeHandles.Count == 0)
            {
                return;
            }

            // Keys are collected first and removed afterwards, because changing a Dictionary while
            // enumerating it throws InvalidOperationException.
            var removeKeys = new System.Collections.Generic.List<string>();
            foreach (var pair in activeDedupeHandles)
            {
                var handle = pair.Value;
                // The group is matched against the GroupKey stored in the request each handle
                // carries.
                if (handle == null || handle.IsDismissed || handle.Request.GroupKey == groupKey)
                {
                    removeKeys.Add(pair.Key);
                }
            }

            for (int i = 0; i < removeKeys.Count; i++)
            {
                activeDedupeHandles.Remove(removeKeys[i]);
            }
        }

        /// <summary>
        /// Creates the toast canvas on demand, unless a ToastRootPresenter already exists in the scene.
        /// </summary>
        private static class POBToastBootstrap
        {
            /// <summary>
            /// Sizes are in canvas reference pixels, since the scaler below works from a 1920x1080
            /// reference.
            /// </summary>
            private const string RootName = "POB Toast Canvas";
            private const float InteractionToastWidth = 520f;
            private const float InteractionToastHeight = 100f;
            private const float InteractionToastFontSize = 28f;
            private const float InteractionToastFontSizeMin = 20f;

            /// <summary>
            /// Does nothing outside play mode, or when any ToastRootPresenter already exists in the
            /// scene. Otherwise it builds the whole canvas, containers and item template in one
            /// pass.
            /// </summary>
            public static void EnsureConfigured()
            {
                if (!Application.isPlaying)
                {
                    return;
                }

                var existingRoot = Object.FindObjectOfType<TelnoLio.UI.Toast.ToastRootPresenter>();
                if (existingRoot != null)
                {
                    return;
                }

                // HideAndDontSave keeps the runtime settings asset out of the hierarchy and out of
                // saved data. ResetToDefaults then fills in its values.
                var settings = ScriptableObject.CreateInstance<TelnoLio.UI.Toast.ToastSettings>();
                settings.hideFlags = HideFlags.HideAndDontSave;
                settings.ResetToDefaults();

                var rootObject = new GameObject(RootName, typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler), typeof(UnityEngine.UI.GraphicRaycaster));
                // The root survives scene loads, so the presenter found by the check above stays
                // available afterwards.
                Object.DontDestroyOnLoad(rootObject);

                var canvas = rootObject.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // short.MaxValue (32767) places this overlay above other overlay canvases with
                // lower sorting orders.
                canvas.sortingOrder = short.MaxValue;

                var scaler = rootObject.GetComponent<UnityEngine.UI.CanvasScaler>();
                scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                // A match of 0.5 scales evenly between width and height changes relative to the
                // reference resolution.
                scaler.matchWidthOrHeight = 0.5f;

                var rootRect = (RectTransform)rootObject.transform;
                // Anchors at 0 and 1 with zero offsets stretch the root over the whole screen.
                rootRect.anchorMin = Vector2.zero;
                rootRect.anchorMax = Vector2.one;
                rootRect.offsetMin = Vector2.zero;
                rootRect.offsetMax = Vector2.zero;

                var itemPrefab = CreateItemPrefab(rootObject.transform);
                // The template stays an inactive child of the canvas, so it never shows by itself.
                // Each container receives it as the item prefab.
                itemPrefab.gameObject.SetActive(false);

                // Offsets are measured from each anchor point. TopCenter sits 96 units below the
                // top edge, TopRight 290 left and 74 down from the corner, and BottomCenter 96
                // above the bottom edge.
                var topCenter = CreateContainer(
                    rootObject.transform,
                    nameof(ToastAnchor.TopCenter),
                    ToastAnchor.TopCenter,
                    new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f),
                    new Vector2(0f, -96f),
                    itemPrefab);

                var topRight = CreateContainer(
                    rootObject.transform,
                    nameof(ToastAnchor.TopRight),
                    ToastAnchor.TopRight,
                    Vector2.one,
                    Vector2.one,
                    Vector2.one,
                    new Vector2(-290f, -74f),
                    itemPrefab);

                var bottomCenter = CreateContainer(
                    rootObject.transform,
                    nameof(ToastAnchor.BottomCenter),
                    ToastAnchor.BottomCenter,
                    new Vector2(0.5f, 0f),
                    new Vector2(0.5f, 0f),
                    new Vector2(0.5f, 0f),
                    new Vector2(0f, 96f),
                    itemPrefab);

                // The presenter is added last, once the containers exist. Its presence makes later
                // EnsureConfigured calls return early instead of building a second canvas.
                var root = rootObject.AddComponent<TelnoLio.UI.Toast.ToastRootPresenter>();
                root.Configure(settings, new[] { topCenter, topRight, bottomCenter });
            }

            private static ToastContainer CreateContainer(
                Transform parent,
                string name,
                ToastAnchor anchor,
                Vector2 anchorMin,
                Vector2 anchorMax,
                Vector2 pivot,
                Vector2 position,
                ToastItemView itemPrefab)
            {
                var containerObject = new GameObject(name, typeof(RectTransform), typeof(ToastContainer));
                // Passing false keeps the local layout values instead of preserving a world
                // position.
                containerObject.transform.SetParent(parent, false);
                var rect = (RectTransform)containerObject.transform;
                rect.anchorMin = anchorMin;
                rect.anchorMax = anchorMax;
                rect.pivot = pivot;
                rect.anchoredPosition = position;
                // A zero size leaves each container as a point at its anchor, with the pivot set
                // to match that anchor.
                rect.sizeDelta = Vector2.zero;

                var container = containerObject.GetComponent<ToastContainer>();
                container.Configure(anchor, rect, itemPrefab);
                return container;
            }

            private static ToastItemView CreateItemPrefab(Transform parent)
            {
                var itemObject = new GameObject(
                    "POBToastItemView",
                    typeof(RectTransform),
                    typeof(CanvasGroup),
                    typeof(UnityEngine.UI.Image),
                    typeof(UnityEngine.UI.Button),
                    typeof(ToastItemView));
                itemObject.transform.SetParent(parent, false);
                ((RectTransform)itemObject.transform).sizeDelta = new Vector2(InteractionToastWidth, InteractionToastHeight);
                var background = itemObject.GetComponent<UnityEngine.UI.Image>();
                // The background is black at about 88 percent opacity and also serves as the
                // button's target graphic.
                background.color = new Color(0f, 0f, 0f, 0.88235295f);
                var button = itemObject.GetComponent<UnityEngine.UI.Button>();
                button.targetGraphic = background;

                var indicatorObject = new GameObject("Indicator", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                indicatorObject.transform.SetParent(itemObject.transform, false);
                var indicatorRect = (RectTransform)indicatorObject.transform;
                // The indicator is anchored to the left edge and stretched to full height, giving
                // a 10-unit-wide strip.
                indicatorRect.anchorMin = new Vector2(0f, 0f);
                indicatorRect.anchorMax = new Vector2(0f, 1f);
                indicatorRect.pivot = new Vector2(0f, 0.5f);
                indicatorRect.anchoredPosition = Vector2.zero;
                indicatorRect.sizeDelta = new Vector2(10f, 0f);
                var indicator = indicatorObject.GetComponent<UnityEngine.UI.Image>();
                indicator.color = POBRedAccent;
                // The strip and the text ignore raycasts, so clicks reach the button background.
                indicator.raycastTarget = false;

                var textObject = new GameObject("Alert Text", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
                textObject.transform.SetParent(itemObject.transform, false);
                var textRect = (RectTransform)textObject.transform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                // The text is inset 18 units on the left, 12 on the right and 6 at top and bottom,
                // which clears the 10-unit strip.
                textRect.offsetMin = new Vector2(18f, 6f);
                textRect.offsetMax = new Vector2(-12f, -6f);
                var text = textObject.GetComponent<TMPro.TextMeshProUGUI>();
                // The language font is applied before the size settings below, so those sizes
                // apply to the chosen font.
                LocalizedUIFontManager.ApplyCurrentLanguageFontToText(text);
                text.fontSize = InteractionToastFontSize;
                text.fontSizeMax = InteractionToastFontSize;
                text.fontSizeMin = InteractionToastFontSizeMin;
                text.color = Color.white;
                text.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                // Auto-sizing shrinks text from 28 down to 20 units. Text that still overflows
                // wraps and ends in an ellipsis.
                text.enableAutoSizing = true;
                text.enableWordWrapping = true;
                text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                text.raycastTarget = false;

                var item = itemObject.GetComponent<ToastItemView>();
                // The canvas group, background, indicator, text and button are all taken from the
                // objects built above.
                item.Configure(itemObject.GetComponent<CanvasGroup>(), background, indicator, (UnityEngine.UI.Image)null, text, button);
                return item;
            }
        }
    }
}
