/*
 * Two plain data holders for repairing a save slot. The preview says whether a repair can happen,
 * with source and target commit identity, target eligibility and a reason. The result bundles
 * success, that preview, the repaired save, manifest, transaction outcome and an error.
 */
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    public sealed class SlotRepairPreview
    {
        public bool CanRepair;
        public int SlotIndex;
        public string RunId;
        public long SourceCommitSequence;
        public string SourceCommitHash;
        public long TargetCommitSequence;
        public string SourceLiveSha256;
        public CompetitiveEligibility TargetEligibility;
        public string Reason;
    }

    public sealed class SlotRepairResult
    {
        public bool Success;
        public SlotRepairPreview Preview;
        public LevelSaveData RepairedLevelSave;
        public RunCommitManifest Manifest;
        public SlotTransactionResult Transaction;
        public string Error;
    }
}
