/*
 * The possible outcomes of a debit or credit on the shared meta wallet.
 */
namespace DALROVO.Extraction
{
    public enum SharedMetaWalletTransactionStatus
    {
        Success,
        AlreadyApplied,
        InsufficientBalance,
        ConflictingTransaction,
        UnsupportedResource,
        Failed,
    }
}
