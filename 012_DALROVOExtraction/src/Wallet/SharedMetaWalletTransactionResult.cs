namespace DALROVO.Extraction
{
    /// <summary>
    /// The outcome of a wallet transaction and the balance after it.
    /// </summary>
    public sealed class SharedMetaWalletTransactionResult
    {
        public SharedMetaWalletTransactionResult(SharedMetaWalletTransactionStatus status, int balance, string message = null)
        {
            Status = status;
            Balance = balance;
            Message = message;
        }

        public SharedMetaWalletTransactionStatus Status { get; }
        public int Balance { get; }
        public string Message { get; }

        /// <summary>
        /// Applied now or earlier under the same transaction id.
        /// </summary>
        public bool IsApplied =>
            Status == SharedMetaWalletTransactionStatus.Success ||
            Status == SharedMetaWalletTransactionStatus.AlreadyApplied;
    }
}
