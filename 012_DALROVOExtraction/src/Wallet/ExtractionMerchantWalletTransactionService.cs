namespace DALROVO.Extraction
{
    /// <summary>
    /// Buys a merchant offer priced in BloodSample: the shared wallet is debited under the
    /// operation id, then the item is put into the stash and the profile committed. When the
    /// commit fails the debit is refunded under its own id. A purchase whose item already exists
    /// (the receipt id is the item instance id) is reported as done without paying again.
    /// </summary>
    public sealed class ExtractionMerchantWalletTransactionService
    {
        private const string ResourceId = "BloodSample";
        private readonly IExtractionProfileStore store;
        private readonly ISharedMetaWallet wallet;
        private readonly ExtractionPlayableConfig config;

        public ExtractionMerchantWalletTransactionService(IExtractionProfileStore store, ISharedMetaWallet wallet, ExtractionPlayableConfig config)
        {
            this.store = store;
            this.wallet = wallet;
            this.config = config;
        }

        public ExtractionMerchantWalletTransactionResult TryPurchase(string operationId, string offerId, string receiptId)
        {
            ExtractionMerchantOfferDefinition offer = config?.MerchantOfferDefinitions.Find(o => o != null && o.OfferId == offerId);
            if (store == null || wallet == null || offer == null || !offer.UsesSharedBloodSample || offer.PriceQuantity <= 0 ||
                string.IsNullOrEmpty(operationId) || string.IsNullOrEmpty(receiptId) ||
                !config.TryGetItemDefinition(offer.ItemDefinitionId, out ExtractionItemDefinition definition))
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Offer is not a BloodSample offer of this config.");
            }

            var commits = new ExtractionProfileCommitShell(store);
            if (!commits.TryBegin(out ExtractionProfileMutation mutation))
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Profile cannot be changed.");
            }

            ExtractionProfileSaveData profile = mutation.Profile;
            profile.EnsureInitialized();
            if (profile.Items.TryGet(receiptId, out _))
            {
                return ExtractionMerchantWalletTransactionResult.Succeeded(receiptId, QueryBalance());
            }

            if (!profile.Stash.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out int x, out int y, out bool rotated))
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Stash is full.");
            }

            string payloadHash = offerId + "|" + receiptId + "|" + offer.PriceQuantity;
            SharedMetaWalletTransactionResult debit = wallet.TryDebit(new SharedMetaWalletTransactionRequest(operationId, ResourceId, offer.PriceQuantity, payloadHash));
            if (debit == null || !debit.IsApplied)
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Wallet debit failed: " + (debit?.Status.ToString() ?? "no result"));
            }

            var item = new ExtractionItemInstance(receiptId, offer.ItemDefinitionId, offer.Quantity, "MerchantPurchase", receiptId);
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
            bool delivered = profile.Items.Register(item) &&
                             profile.Ownership.Register(receiptId, ExtractionInventoryContainerType.Stash) &&
                             profile.Stash.TryPlace(item, definition, x, y, rotated) &&
                             commits.TryCommit(mutation, out _);
            if (!delivered)
            {
                wallet.TryCredit(new SharedMetaWalletTransactionRequest(operationId + ":refund", ResourceId, offer.PriceQuantity, payloadHash));
                return ExtractionMerchantWalletTransactionResult.Failed("Purchased item could not be saved; the payment was refunded.");
            }

            return ExtractionMerchantWalletTransactionResult.Succeeded(receiptId, debit.Balance);
        }

        /// <summary>
        /// Announces a successful purchase once.
        /// </summary>
        public void Complete(ExtractionMerchantWalletTransactionResult result)
        {
            if (result == null || !result.IsSuccess || result.Completed)
            {
                return;
            }

            result.Completed = true;
            ExtractionEvents.TriggerProfileChanged();
        }

        private int QueryBalance()
        {
            return wallet.TryQuery(ResourceId, out SharedMetaWalletBalance balance) ? balance.Balance : 0;
        }
    }
}
