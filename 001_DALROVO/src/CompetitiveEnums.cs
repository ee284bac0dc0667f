/*
 * Two enums: three competitive modes, and an upload rejection list of eleven values with None as
 * the zero default.
 */
namespace DALROVO
{
    public enum CompetitiveMode
    {
        Weekly,
        SpeedRun,
        NewEndless
    }

    public enum CompetitiveUploadRejection
    {
        None,
        NoActiveContext,
        NotEligible,
        CommitInvalid,
        ManifestInvalid,
        RuleSetInvalid,
        BoardKeyInvalid,
        ModeMismatch,
        LedgerUnavailable,
        Revoked,
        ModdedSession
    }
}
