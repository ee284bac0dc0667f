/*
 * Seven recovery actions numbered 0 to 6; AcceptLive is the zero default.
 */
using System.Security.Cryptography;

namespace DALROVO
{
    public enum SlotRecoveryAction
    {
        AcceptLive,
        AbortCandidateKeepLive,
        FinalizePublishedLive,
        RetryCandidatePublish,
        RestoreRollback,
        ProtectReadOnly,
        RetireCompletedEvidence
    }
}
