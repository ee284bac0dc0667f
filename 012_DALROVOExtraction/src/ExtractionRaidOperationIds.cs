/*
 * Derives the identifiers for a raid failure: a snapshot id built from the failure operation type,
 * raid id and reason, and an integer corpse seed hashed from the same raid id and reason.
 */
namespace DALROVO.Extraction
{
    internal static class ExtractionRaidOperationIds
    {
        private const string FailureOperationType = "raid.failure";

        internal static string CreateFailureSnapshotId(string raidId, string reason)
        {
            // A missing raid id or reason yields no snapshot id at all.
            if (string.IsNullOrEmpty(raidId) || string.IsNullOrEmpty(reason))
            {
                return null;
            }

            string operationId = ExtractionOperationId.Create(FailureOperationType, raidId, reason);
            return ExtractionReceiptId.Create(operationId, "snapshot");
        }

        internal static int CreateFailureCorpseSeed(string raidId, string reason)
        {
            return ExtractionStableHash.ComputeInt32("raid.failure.corpse", raidId, reason);
        }
    }
}
