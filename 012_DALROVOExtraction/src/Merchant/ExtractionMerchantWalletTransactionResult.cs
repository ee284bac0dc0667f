namespace DALROVO.Extraction
{
    /// <summary>
    /// The outcome of a merchant purchase paid from the shared wallet: the delivered item and the
    /// balance left, or why it failed.
    /// </summary>
    public sealed class ExtractionMerchantWalletTransactionResult
    {
        private ExtractionMerchantWalletTransactionResult(bool isSuccess, string itemInstanceId, int balance, string message)
        {
            IsSuccess = isSuccess;
            ItemInstanceId = itemInstanceId;
            Balance = balance;
            Message = message;
        }

        public bool IsSuccess { get; }
        public string ItemInstanceId { get; }
        public int Balance { get; }
        public string Message { get; }
        internal bool Completed { get; set; }

        internal static ExtractionMerchantWalletTransactionResult Succeeded(string itemInstanceId, int balance)
        {
            return new ExtractionMerchantWalletTransactionResult(true, itemInstanceId, balance, null);
        }

        internal static ExtractionMerchantWalletTransactionResult Failed(string message)
        {
            return new ExtractionMerchantWalletTransactionResult(false, null, 0, message);
        }
    }
}
