namespace DALROVO.Extraction
{
    /// <summary>
    /// One debit or credit: a positive quantity of a resource, under a transaction id that stays
    /// the same when the request is retried, and a hash of what it pays for.
    /// </summary>
    public sealed class SharedMetaWalletTransactionRequest
    {
        public SharedMetaWalletTransactionRequest(string transactionId, string resourceId, int quantity, string payloadHash)
        {
            TransactionId = transactionId;
            ResourceId = resourceId;
            Quantity = quantity;
            PayloadHash = payloadHash;
        }

        public string TransactionId { get; }
        public string ResourceId { get; }
        public int Quantity { get; }
        public string PayloadHash { get; }

        public bool IsValid =>
            !string.IsNullOrWhiteSpace(TransactionId) &&
            !string.IsNullOrWhiteSpace(ResourceId) &&
            !string.IsNullOrWhiteSpace(PayloadHash) &&
            Quantity > 0;
    }
}
