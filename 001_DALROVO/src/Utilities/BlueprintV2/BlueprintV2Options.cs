/*
 * Enumerations that set up and classify a blueprint run, covering variant handling, competitive
 * eligibility and migration origin, and the errors a shared run code check can report.
 */
namespace DALROVO.Utilities.BlueprintV2
{
    public enum BlueprintVariantPolicy
    {
        Disabled,
        Automatic,
        Explicit
    }

    public enum CompetitiveEligibility
    {
        /// <summary>
        /// Eligible is the implicit 0 value and so is the default.
        /// </summary>
        Eligible,
        LegacyMigrated,
        ContentConverted,
        RulesetMismatch,
        IntegrityFailure,
        NonCompetitiveMode,
        Modded,
    }

    public enum MigrationKind
    {
        None,
        LegacyV1,
        Bp2ContentConversion,
    }

    public enum PrefixCompleteness
    {
        Complete,
        Partial,
    }

    public enum SharedRunCodeError
    {
        /// <summary>
        /// None is the implicit 0 value, so a default-initialized result reads as no error.
        /// </summary>
        None,
        InvalidFormat,
        InvalidPrefix,
        InvalidBase64,
        ChecksumMismatch,
        UnsupportedCodecVersion,
        InvalidPayload,
        ProfileRuleMismatch,
        RuleSetHashMismatch,
    }
}
