/*
 * Carries the outcome of building a legacy run prefix: on success the prefix and raw seed, on
 * failure an error code and message.
 */
using DALROVO.AssetsSystem;
using DALROVO.Utilities;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Result of building a legacy-compatible RunPrefix for a room type.
    /// </summary>
    public sealed class LegacyPrefixBuildResult
    {
        public bool Success;
        public LegacyRunPrefix Prefix;
        public uint RawSeed;
        public LegacyPrefixBuildError ErrorCode;
        public string Error;

        /// <summary>
        /// Fills only the failure fields, so Prefix stays null and RawSeed stays zero.
        /// </summary>
        internal static LegacyPrefixBuildResult Failure(LegacyPrefixBuildError code, string error)
        {
            return new LegacyPrefixBuildResult
            {
                Success = false,
                ErrorCode = code,
                Error = error,
            };
        }
    }
}
