/*
 * Builds and shows at most one localized notice per session listing Mod content IDs that are
 * unavailable at runtime. TryBuildOnce filters, sorts and truncates the IDs and consumes the
 * once-per-session flag. ShowOnce passes the built message to a toast under a fixed dedupe key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.POBUtilities;
using UnityEngine;
using TelnoLio.UI.Toast;

namespace DALROVO
{
    /// <summary>
    /// Shows one localized per-session notice for missing Mod content preserved for later restoration.
    /// </summary>
    public static class MissingRuntimeContentNotice
    {
        private const string LocalizationKey = "Workshop_MissingContent";
        private const string DedupeKey = "workshop-missing-runtime-content";
        private const int MaxDisplayedIds = 3;
        /// <summary>
        /// Static flag shared by every caller; it is set only when a message is actually built.
        /// </summary>
        private static bool shownThisSession;

        /// <summary>
        /// Reset when play starts so the flag does not carry over between play sessions when Unity
        /// skips domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            shownThisSession = false;
        }

        /// <summary>Builds the notice once when runtime Mod content IDs are unavailable.</summary>
        public static bool TryBuildOnce(IEnumerable<string> contentIds, out string message)
        {
            message = string.Empty;
            if (shownThisSession)
            {
                return false;
            }

            string[] ids = (contentIds ?? Array.Empty<string>())
                .Where(WorkshopSessionIntegrity.IsRuntimeContentId)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            // Input with no qualifying IDs returns false without setting the flag, so a later call
            // with real IDs can still show the notice.
            if (ids.Length == 0)
            {
                return false;
            }

            shownThisSession = true;
            // Example: IDs e, b, a, d, c are sorted to a, b, c, d, e and shown as "a, b, c (+2)".
            string displayedIds = string.Join(", ", ids.Take(MaxDisplayedIds));
            if (ids.Length > MaxDisplayedIds)
            {
                displayedIds += $" (+{ids.Length - MaxDisplayedIds})";
            }

            string template = LocalizationUtilities.GetUIText(LocalizationKey);
            // A blank result or the key echoed back is treated as a missing translation, and the
            // built-in English template is used instead.
            if (string.IsNullOrWhiteSpace(template)
                || string.Equals(template, LocalizationKey, StringComparison.Ordinal))
            {
                template = "Some Mod content is unavailable this session; its data was preserved: {0}";
            }
            message = string.Format(template, displayedIds);
            return true;
        }

        /// <summary>Shows the notice if runtime Mod content IDs are unavailable.</summary>
        public static void ShowOnce(IEnumerable<string> contentIds)
        {
            if (TryBuildOnce(contentIds, out string message))
            {
                POBAlert.ShowUnique(
                    message,
                    DedupeKey,
                    duration: 8f,
                    severity: ToastSeverity.Info,
                    anchor: ToastAnchor.TopRight);
            }
        }
    }
}
