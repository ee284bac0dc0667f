/*
 * A ledger read status with Readable as 0, and revocation reasons numbered explicitly 1 to 5,
 * which leaves zero unnamed.
 */
using System.Security.Cryptography;

namespace DALROVO
{
    public enum RunIntegrityLedgerReadStatus
    {
        Readable,
        Unreadable,
        Corrupt
    }

    // 这些值会落入永久证据事件，不能随意复用或重排。
    public enum RunIntegrityRevocationReason
    {
        IntegrityFailure = 1,
        AmbiguousRecovery = 2,
        LegacyMigration = 3,
        ManualRepair = 4,
        ConvertedMigration = 5
    }
}
