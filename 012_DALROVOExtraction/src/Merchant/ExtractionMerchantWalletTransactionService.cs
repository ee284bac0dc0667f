/*
 * Trades the BloodSample resource between the shared wallet and the saved profile in three ways:
 * buying a merchant offer into the stash, selling a stash item, and paying to redraw the
 * merchant's stock. Each trade opens a profile mutation through a commit shell and checks the
 * profile. It then moves the wallet under the caller's operation id with a payload string built
 * from the trade's inputs, and only after that changes and commits the profile. When the profile
 * step fails, the opposite wallet request is sent under the operation id with a suffix. The caller
 * passes a successful result to Complete to raise the profile-changed event.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The merchant's BloodSample trades with the shared wallet. Each one moves the wallet under
    /// the operation id first and then commits the profile; when the commit fails the wallet
    /// move is reversed under its own id, so neither side keeps half a trade. A purchase whose
    /// item already exists (the receipt id is the item instance id) is reported as done without
    /// paying again.
    /// </summary>
    public sealed class ExtractionMerchantWalletTransactionService
    {
        /// <summary>
        /// Every wallet request here names this one resource, so trades never touch other wallet
        /// balances.
        /// </summary>
        private const string ResourceId = ExtractionBloodSampleWallet.SupportedResourceId;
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
            // The offer is looked up in the config by id; an unknown id, or a config that is null,
            // leaves it null and fails the guard below.
            ExtractionMerchantOfferDefinition offer = config?.MerchantOfferDefinitions.Find(o => o != null && o.OfferId == offerId);
            // The guard refuses offers that are not paid in the shared BloodSample, free or
            // negative prices, missing operation or receipt ids, and offers whose item definition
            // the config lacks. The definition found here supplies the size and rotation used to
            // place the item.
            if (store == null || wallet == null || offer == null || !offer.UsesSharedBloodSample || offer.PriceQuantity <= 0 ||
                string.IsNullOrEmpty(operationId) || string.IsNullOrEmpty(receiptId) ||
                !config.TryGetItemDefinition(offer.ItemDefinitionId, out ExtractionItemDefinition definition))
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Offer is not a BloodSample offer of this config.");
            }

            var commits = new ExtractionProfileCommitShell(store);
            // If no mutation can be opened, nothing has been charged yet, so the failure needs no
            // wallet compensation.
            if (!commits.TryBegin(out ExtractionProfileMutation mutation))
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Profile cannot be changed.");
            }

            ExtractionProfileSaveData profile = mutation.Profile;
            profile.EnsureInitialized();
            // The receipt id doubles as the new item's instance id. An item already under that id
            // means the purchase went through before, so success is returned with a fresh balance
            // query and nothing is charged or saved.
            if (profile.Items.TryGet(receiptId, out _))
            {
                return ExtractionMerchantWalletTransactionResult.Succeeded(receiptId, QueryBalance());
            }

            // The free stash slot is found before any payment, so a full stash fails without a
            // debit to undo; x, y and rotated are reused when the item is added.
            if (!profile.Stash.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out int x, out int y, out bool rotated))
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Stash is full.");
            }

            // Stock is only tracked when the profile's rotation lists this offer. With no matching
            // stock entry, the purchase is not limited by stock.
            ExtractionMerchantOfferState stock = profile.Merchant?.Offers?.Find(o => o != null && o.OfferId == offerId);
            if (stock != null && stock.RemainingStock <= 0)
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Offer is sold out.");
            }

            if (stock != null)
            {
                // The decrement is made on the mutation's profile, so it reaches storage only
                // through the commit further down.
                stock.RemainingStock--;
            }

            // The payload ties the operation id to this exact trade, for example "offer-a|r-1|50"
            // for offer "offer-a", receipt "r-1" and price 50. The refund below reuses it.
            string payloadHash = offerId + "|" + receiptId + "|" + offer.PriceQuantity;
            // The wallet is debited before the profile is changed, so the item is never saved
            // without payment; the debit's reported balance becomes the success balance.
            SharedMetaWalletTransactionResult debit = wallet.TryDebit(new SharedMetaWalletTransactionRequest(operationId, ResourceId, offer.PriceQuantity, payloadHash));
            if (debit == null || !debit.IsApplied)
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Wallet debit failed: " + (debit?.Status.ToString() ?? "no result"));
            }

            // The receipt id is passed both as the instance id and as the source reference, which
            // lets the receipt check above find the item on a retry.
            var item = new ExtractionItemInstance(receiptId, offer.ItemDefinitionId, offer.Quantity, "MerchantPurchase", receiptId);
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
            // Adding the item to the stash grid and committing the profile must both succeed; the
            // && stops before the commit if the add fails.
            bool delivered = ExtractionProfileGrids.TryAdd(profile, item, definition, ExtractionInventoryContainerType.Stash, x, y, rotated) &&
                             commits.TryCommit(mutation, out _);
            if (!delivered)
            {
                // The refund goes out as a credit under the id with ":refund" added (for example
                // "buy-7:refund") and the same payload, so it is a separate wallet operation from
                // the debit.
                wallet.TryCredit(new SharedMetaWalletTransactionRequest(operationId + ":refund", ResourceId, offer.PriceQuantity, payloadHash));
                return ExtractionMerchantWalletTransactionResult.Failed("Purchased item could not be saved; the payment was refunded.");
            }

            return ExtractionMerchantWalletTransactionResult.Succeeded(receiptId, debit.Balance);
        }

        /// <summary>
        /// Half the value of the whole stack, for a sellable item in the stash.
        /// </summary>
        public bool TryGetSellQuote(string itemInstanceId, out int proceedsQuantity)
        {
            proceedsQuantity = 0;
            ExtractionProfileSaveData profile = store?.LoadProfile();
            if (profile == null || !TryGetSellable(profile, itemInstanceId, out ExtractionItemInstance item, out ExtractionItemDefinition definition))
            {
                return false;
            }

            // The value times the quantity is computed in long, halved with the remainder dropped,
            // and capped at int.MaxValue. For example, value 7 and quantity 3 give 21 / 2 = 10.
            // Value 1 and quantity 1 give 0, which reports no quote.
            proceedsQuantity = (int)Math.Min(int.MaxValue, (long)definition.Value * item.Quantity / 2);
            return proceedsQuantity > 0;
        }

        /// <summary>
        /// Sells the item for exactly the quoted amount; a changed quote refuses the sale.
        /// </summary>
        public ExtractionMerchantWalletTransactionResult TrySell(string operationId, string itemInstanceId, int quotedQuantity)
        {
            // The quote is worked out again from a fresh load and must equal the caller's amount,
            // so a stack whose quantity or value changed since the quote was shown is refused.
            if (wallet == null || string.IsNullOrEmpty(operationId) || !TryGetSellQuote(itemInstanceId, out int quote) || quote != quotedQuantity)
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Item cannot be sold for the quoted amount.");
            }

            var commits = new ExtractionProfileCommitShell(store);
            if (!commits.TryBegin(out ExtractionProfileMutation mutation))
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Profile cannot be changed.");
            }

            ExtractionProfileSaveData profile = mutation.Profile;
            profile.EnsureInitialized();
            // The payload binds the item id and the quoted amount, for example "item-9|10".
            string payloadHash = itemInstanceId + "|" + quotedQuantity;
            // The credit is made before the item is removed. If the credit fails, the profile
            // stays untouched.
            SharedMetaWalletTransactionResult credit = wallet.TryCredit(new SharedMetaWalletTransactionRequest(operationId, ResourceId, quotedQuantity, payloadHash));
            if (credit == null || !credit.IsApplied)
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Wallet credit failed: " + (credit?.Status.ToString() ?? "no result"));
            }

            // The item is removed from the stash grid, the ownership map and the item table in
            // that order, then committed. The first step that fails stops the chain.
            bool sold = profile.Stash.TryRemove(itemInstanceId) &&
                        profile.Ownership.TryRemove(itemInstanceId) &&
                        profile.Items.TryRemove(itemInstanceId) &&
                        commits.TryCommit(mutation, out _);
            if (!sold)
            {
                // The credit is undone with a debit under the id plus ":revert" and the same
                // payload.
                wallet.TryDebit(new SharedMetaWalletTransactionRequest(operationId + ":revert", ResourceId, quotedQuantity, payloadHash));
                return ExtractionMerchantWalletTransactionResult.Failed("Sale could not be saved; the credit was reverted.");
            }

            return ExtractionMerchantWalletTransactionResult.Succeeded(null, credit.Balance);
        }

        /// <summary>
        /// Pays the current refresh cost and redraws the merchant's stock.
        /// </summary>
        public ExtractionMerchantWalletTransactionResult TryPaidRefresh(string operationId, int seed)
        {
            var commits = new ExtractionProfileCommitShell(store);
            // The commit shell is created first, but TryBegin runs only when the wallet, config
            // and operation id checks pass, because || stops at the first true condition.
            if (wallet == null || config == null || string.IsNullOrEmpty(operationId) || !commits.TryBegin(out ExtractionProfileMutation mutation))
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Merchant cannot be refreshed.");
            }

            ExtractionProfileSaveData profile = mutation.Profile;
            profile.EnsureInitialized();
            // The cost comes from the merchant's current rotation state and the config's rotation
            // settings, read before the debit so the amount charged is the amount refunded.
            int cost = ExtractionMerchantRotationService.GetPaidRefreshCost(profile.Merchant, config.MerchantRotation);
            // The rotation id, seed and cost go into the payload, so the same operation id used
            // for another rotation, seed or price carries a different payload.
            string payloadHash = profile.Merchant.RotationId + "|" + seed + "|" + cost;
            SharedMetaWalletTransactionResult debit = wallet.TryDebit(new SharedMetaWalletTransactionRequest(operationId, ResourceId, cost, payloadHash));
            if (debit == null || !debit.IsApplied)
            {
                return ExtractionMerchantWalletTransactionResult.Failed("Wallet debit failed: " + (debit?.Status.ToString() ?? "no result"));
            }

            // The redraw changes the mutation's merchant state; it reaches storage only if both
            // the redraw and the commit succeed, otherwise the cost is credited back.
            if (!ExtractionMerchantRotationService.TryRefresh(profile.Merchant, config, seed) || !commits.TryCommit(mutation, out _))
            {
                wallet.TryCredit(new SharedMetaWalletTransactionRequest(operationId + ":refund", ResourceId, cost, payloadHash));
                return ExtractionMerchantWalletTransactionResult.Failed("Refresh could not be saved; the payment was refunded.");
            }

            return ExtractionMerchantWalletTransactionResult.Succeeded(null, debit.Balance);
        }

        /// <summary>
        /// Announces a successful trade once.
        /// </summary>
        public void Complete(ExtractionMerchantWalletTransactionResult result)
        {
            // The flag lives on the result object, so each successful result raises the event at
            // most once. Failed and null results never raise it.
            if (result == null || !result.IsSuccess || result.Completed)
            {
                return;
            }

            result.Completed = true;
            ExtractionEvents.TriggerProfileChanged();
        }

        private bool TryGetSellable(ExtractionProfileSaveData profile, string itemInstanceId, out ExtractionItemInstance item, out ExtractionItemDefinition definition)
        {
            definition = null;
            // An item can be sold only if it exists, is recorded as held in the stash rather than
            // another container, has a definition in the config, and passes the sell policy.
            return profile.Items.TryGet(itemInstanceId, out item) &&
                   profile.Ownership.TryGetContainer(itemInstanceId, out ExtractionInventoryContainerType container) &&
                   container == ExtractionInventoryContainerType.Stash &&
                   config.TryGetItemDefinition(item.DefinitionId, out definition) &&
                   ExtractionItemActionPolicyService.CanSell(definition, item);
        }

        private int QueryBalance()
        {
            // A failed balance query reports 0 instead of failing the call.
            return wallet.TryQuery(ResourceId, out SharedMetaWalletBalance balance) ? balance.Balance : 0;
        }
    }
}
