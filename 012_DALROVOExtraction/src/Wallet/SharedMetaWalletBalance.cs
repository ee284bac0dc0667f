/*
 * An immutable value that pairs a resource id with its balance, as a wallet query returns it.
 */
namespace DALROVO.Extraction
{
    public readonly struct SharedMetaWalletBalance
    {
        public SharedMetaWalletBalance(string resourceId, int balance)
        {
            ResourceId = resourceId;
            Balance = balance;
        }

        public string ResourceId { get; }
        public int Balance { get; }
    }
}
