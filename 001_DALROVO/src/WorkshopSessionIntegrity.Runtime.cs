/*
 * Tracks, for the life of the process, whether any Workshop mod has been activated, and derives a
 * SHA-256 fingerprint of the active mod set. Startup is bracketed: BeginStartup clears the active
 * set, MarkActiveMod records each mod, and CompleteStartup settles the fingerprint and opens
 * official progress only if no mod was ever marked. The modded flag is cleared only by the
 * subsystem-registration reset, so once set it stays set for the process. ApplyToNewRun copies the
 * modded state and fingerprint onto new run descriptors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Process-local modded-session state that researchers cannot clear from editor/cache.
    /// </summary>
    public static class WorkshopSessionIntegrity
    {
        public const string RuntimeContentIdPrefix = "mod_";

        /// <summary>
        /// Identity of one active mod; all four parts go into the fingerprint, so a change of
        /// version or content hash changes it.
        /// </summary>
        private readonly struct ActiveModIdentity
        {
            public ActiveModIdentity(string sourceId, string modId, string version, string contentHash)
            {
                SourceId = sourceId;
                ModId = modId;
                Version = version;
                ContentHash = contentHash;
            }

            public string SourceId { get; }
            public string ModId { get; }
            public string Version { get; }
            public string ContentHash { get; }
        }

        /// <summary>
        /// Keyed by modId with ordinal comparison; marking the same id again replaces the earlier
        /// entry instead of adding a second one.
        /// </summary>
        private static readonly Dictionary<string, ActiveModIdentity> activeMods =
            new Dictionary<string, ActiveModIdentity>(StringComparer.Ordinal);
        private static bool isModded;
        private static bool startupComplete;
        /// <summary>
        /// Set by MarkActiveMod so that the hash is recomputed once, on the next read, rather than
        /// once per mod.
        /// </summary>
        private static bool fingerprintDirty;
        private static string activeFingerprint = string.Empty;
        /// <summary>
        /// BeginStartup does not clear this, unlike activeFingerprint.
        /// </summary>
        private static string lastNonEmptyFingerprint = string.Empty;

        public static bool IsModded => isModded;
        public static bool IsStartupComplete => startupComplete;
        /// <summary>
        /// False during startup, and false for the rest of the process after any mod has been
        /// marked.
        /// </summary>
        public static bool CanAwardOfficialProgress => startupComplete && !isModded;
        public static int ActiveModCount => activeMods.Count;
        public static string ActiveModSetFingerprint
        {
            get
            {
                EnsureFingerprintCurrent();
                if (!string.IsNullOrEmpty(activeFingerprint))
                    return activeFingerprint;

                // A fingerprint is only meaningful after startup has completed. Keep the last
                // accepted set across a mid-run Workshop revocation so old runs still verify.
                return lastNonEmptyFingerprint;
            }
        }

        public static bool IsRuntimeContentId(string contentId)
        {
            return !string.IsNullOrEmpty(contentId)
                   && contentId.StartsWith(RuntimeContentIdPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so static state from an earlier
        /// play session is cleared even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            activeMods.Clear();
            isModded = false;
            startupComplete = false;
            fingerprintDirty = false;
            activeFingerprint = string.Empty;
            lastNonEmptyFingerprint = string.Empty;
        }

        /// <summary>
        /// isModded and lastNonEmptyFingerprint are left as they are, so a new startup with no mods
        /// still reports modded and returns the previous fingerprint.
        /// </summary>
        public static void BeginStartup()
        {
            startupComplete = false;
            activeMods.Clear();
            fingerprintDirty = false;
            activeFingerprint = string.Empty;
        }

        public static void MarkActiveMod(string sourceId, string modId, string version, string contentHash)
        {
            // Blank ids are ignored and do not set the modded flag; null source, version and hash
            // are stored as empty strings.
            if (string.IsNullOrWhiteSpace(modId))
                return;

            isModded = true;
            activeMods[modId] = new ActiveModIdentity(
                sourceId ?? string.Empty,
                modId,
                version ?? string.Empty,
                contentHash ?? string.Empty);
            fingerprintDirty = true;
        }

        public static void CompleteStartup()
        {
            // Any pending fingerprint is computed before startupComplete is set, so reads after
            // startup get a settled value.
            EnsureFingerprintCurrent();
            startupComplete = true;
        }

        /// <summary>Stamps new runs only. Existing run descriptors retain their stored revision.</summary>
        public static void ApplyToNewRun(RunGenerationDescriptor descriptor)
        {
            // Null descriptors and unmodded sessions are left unchanged.
            if (descriptor == null || !isModded)
                return;

            descriptor.IsModded = true;
            descriptor.ActiveModSetFingerprint = ActiveModSetFingerprint;
            // Never promote a previously official run; marking it permanently modded is safer.
            if (descriptor.Eligibility == CompetitiveEligibility.Eligible)
            {
                // Only Eligible is moved to Modded, with a revision bump; checked makes an
                // overflow of the revision throw instead of wrap, and other eligibility values
                // keep their value and revision.
                descriptor.Eligibility = CompetitiveEligibility.Modded;
                descriptor.EligibilityRevision = checked(descriptor.EligibilityRevision + 1);
            }
        }

        private static void EnsureFingerprintCurrent()
        {
            if (!fingerprintDirty)
                return;

            RecomputeFingerprint();
            fingerprintDirty = false;
        }

        private static void RecomputeFingerprint()
        {
            // Sorting by all four fields makes the string independent of dictionary order; fields
            // are joined with the 0x1F separator and entries with newlines, and an empty set still
            // hashes to a value.
            string canonical = string.Join("\n", activeMods.Values
                .OrderBy(value => value.SourceId, StringComparer.Ordinal)
                .ThenBy(value => value.ModId, StringComparer.Ordinal)
                .ThenBy(value => value.Version, StringComparer.Ordinal)
                .ThenBy(value => value.ContentHash, StringComparer.Ordinal)
                .Select(value => value.SourceId + "\x1F" + value.ModId + "\x1F" + value.Version + "\x1F" + value.ContentHash));

            using (var sha = SHA256.Create())
            {
                // The hash covers the UTF-8 bytes of the canonical string and is written as 64
                // lowercase hex characters.
                activeFingerprint = ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
                lastNonEmptyFingerprint = activeFingerprint;
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
                builder.Append(value.ToString("x2"));
            return builder.ToString();
        }
    }
}
