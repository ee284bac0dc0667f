/*
 * Swaps font sizes, rect sizes, layout heights, horizontal padding and grid cell sizes on
 * referenced UI elements to per-platform values set in the inspector. It applies the current UI
 * class when enabled, and again whenever PlatformUiClassResolver.Refresh broadcasts, unsubscribing
 * while disabled. Each variant type pairs one target with a SteamDeck value and a Mobile value.
 * Missing targets are skipped and reported with one warning per component.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    [DisallowMultipleComponent]
    public sealed class PlatformUiVariantController : MonoBehaviour
    {
        [SerializeField] private TextVariant[] textVariants = Array.Empty<TextVariant>();
        [SerializeField] private RectTransformVariant[] rectTransformVariants = Array.Empty<RectTransformVariant>();
        [SerializeField] private LayoutElementVariant[] layoutElementVariants = Array.Empty<LayoutElementVariant>();
        [SerializeField] private HorizontalLayoutVariant[] horizontalLayoutVariants = Array.Empty<HorizontalLayoutVariant>();
        [SerializeField] private GridLayoutVariant[] gridLayoutVariants = Array.Empty<GridLayoutVariant>();

        /// <summary>
        /// Set after the first warning and never cleared, so later applies with missing targets
        /// stay silent.
        /// </summary>
        private bool missingReferenceWarningLogged;

        /// <summary>
        /// Font overrides are opt-in per property through the Override flags. Properties left
        /// unchecked keep their authored size.
        /// </summary>
        [Serializable]
        public sealed class TextVariant
        {
            public TMP_Text Target;
            public bool OverrideFontSize;
            public float SteamDeckFontSize;
            public float MobileFontSize;
            public bool OverrideFontSizeMin;
            public float SteamDeckFontSizeMin;
            public float MobileFontSizeMin;
        }

        /// <summary>
        /// Applied for every class other than Desktop with no opt-out flag, so an unset vector of
        /// (0,0) is written as is.
        /// </summary>
        [Serializable]
        public sealed class RectTransformVariant
        {
            public RectTransform Target;
            public Vector2 SteamDeckSizeDelta;
            public Vector2 MobileSizeDelta;
        }

        [Serializable]
        public sealed class LayoutElementVariant
        {
            public LayoutElement Target;
            public bool OverrideMinHeight;
            public float SteamDeckMinHeight;
            public float MobileMinHeight;
            public bool OverridePreferredHeight;
            public float SteamDeckPreferredHeight;
            public float MobilePreferredHeight;
        }

        /// <summary>
        /// Only top and bottom padding change; left and right keep their current values.
        /// </summary>
        [Serializable]
        public sealed class HorizontalLayoutVariant
        {
            public HorizontalLayoutGroup Target;
            public int SteamDeckTop;
            public int SteamDeckBottom;
            public int MobileTop;
            public int MobileBottom;
        }

        [Serializable]
        public sealed class GridLayoutVariant
        {
            public GridLayoutGroup Target;
            public Vector2 SteamDeckCellSize;
            public Vector2 MobileCellSize;
        }

        /// <summary>
        /// Applies at once so the element is right on first show, and subscribes so later Refresh
        /// calls reapply. OnDisable removes the handler, which keeps repeated enable cycles from
        /// stacking subscriptions.
        /// </summary>
        private void OnEnable()
        {
            PlatformUiClassResolver.Refreshed += Apply;
            ApplyCurrent();
        }

        private void OnDisable()
        {
            PlatformUiClassResolver.Refreshed -= Apply;
        }

        public void ApplyCurrent()
        {
            Apply(PlatformUiClassResolver.Current);
        }

        /// <summary>
        /// Desktop returns without touching anything, so switching from SteamDeck or Mobile back to
        /// Desktop leaves the earlier overrides in place. Every class other than SteamDeck uses the
        /// Mobile values. For example, a TextVariant with OverrideFontSize set, SteamDeckFontSize
        /// 28 and MobileFontSize 32 gets 28 on SteamDeck and 32 on Mobile.
        /// </summary>
        public void Apply(PlatformUiClass uiClass)
        {
            if (uiClass == PlatformUiClass.Desktop)
                return;

            bool steamDeck = uiClass == PlatformUiClass.SteamDeck;
            bool missingReference = false;

            // A null entry or null target raises the warning flag but does not stop the remaining
            // variants from being applied.
            foreach (TextVariant variant in textVariants)
            {
                if (variant?.Target == null)
                {
                    missingReference = true;
                    continue;
                }

                if (variant.OverrideFontSize)
                    variant.Target.fontSize = steamDeck ? variant.SteamDeckFontSize : variant.MobileFontSize;
                if (variant.OverrideFontSizeMin)
                    variant.Target.fontSizeMin = steamDeck ? variant.SteamDeckFontSizeMin : variant.MobileFontSizeMin;
            }

            foreach (RectTransformVariant variant in rectTransformVariants)
            {
                if (variant?.Target == null)
                {
                    missingReference = true;
                    continue;
                }

                variant.Target.sizeDelta = steamDeck ? variant.SteamDeckSizeDelta : variant.MobileSizeDelta;
            }

            foreach (LayoutElementVariant variant in layoutElementVariants)
            {
                if (variant?.Target == null)
                {
                    missingReference = true;
                    continue;
                }

                if (variant.OverrideMinHeight)
                    variant.Target.minHeight = steamDeck ? variant.SteamDeckMinHeight : variant.MobileMinHeight;
                if (variant.OverridePreferredHeight)
                    variant.Target.preferredHeight = steamDeck ? variant.SteamDeckPreferredHeight : variant.MobilePreferredHeight;
            }

            foreach (HorizontalLayoutVariant variant in horizontalLayoutVariants)
            {
                if (variant?.Target == null)
                {
                    missingReference = true;
                    continue;
                }

                // Edits the group's existing RectOffset, then assigns it back through the padding
                // property.
                RectOffset padding = variant.Target.padding;
                padding.top = steamDeck ? variant.SteamDeckTop : variant.MobileTop;
                padding.bottom = steamDeck ? variant.SteamDeckBottom : variant.MobileBottom;
                variant.Target.padding = padding;
            }

            foreach (GridLayoutVariant variant in gridLayoutVariants)
            {
                if (variant?.Target == null)
                {
                    missingReference = true;
                    continue;
                }

                variant.Target.cellSize = steamDeck ? variant.SteamDeckCellSize : variant.MobileCellSize;
            }

            // Logs with this component as context, so selecting the message in the console
            // highlights the object.
            if (missingReference && !missingReferenceWarningLogged)
            {
                missingReferenceWarningLogged = true;
                Debug.LogWarning($"[{nameof(PlatformUiVariantController)}] Missing target reference on {name}.", this);
            }
        }
    }
}
