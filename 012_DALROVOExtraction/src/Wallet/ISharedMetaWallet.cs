namespace DALROVO.Extraction
{
    /// <summary>
    /// A meta resource wallet shared with the main game. Each transaction carries a stable id, so
    /// a repeated request is reported as already applied instead of being applied twice.
    /// </summary>
    public interface ISharedMetaWallet
    {
        bool TryQuery(string resourceId, out SharedMetaWalletBalance balance);

        SharedMetaWalletTransactionResult TryDebit(SharedMetaWalletTransactionRequest request);

        SharedMetaWalletTransactionResult TryCredit(SharedMetaWalletTransactionRequest request);
    }
}
