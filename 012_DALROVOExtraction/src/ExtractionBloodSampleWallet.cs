/*
 * Keeps the BloodSample balance as an idempotent wallet: each debit or credit carries a
 * transaction id and payload hash, and a receipt keyed by that id is saved next to the resource
 * totals. A transaction loads both dictionaries from the store, checks the receipt table for a
 * replay, applies the change and commits both together. Only a successful commit raises the
 * resource change event. The default store reads and writes the current save slot, and the summary
 * reads the same data to count receipts by operation.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    public sealed class ExtractionBloodSampleWallet : ISharedMetaWallet
    {
        internal const string SupportedResourceId = nameof(ResourceType.BloodSample);
        /// <summary>
        /// Save key for the receipt dictionary; TryCommit stages it beside the resources key so
        /// both are saved by one flush.
        /// </summary>
        internal const string ReceiptSaveKey = "__ExtractionBloodSampleWalletReceiptsV1";

        private readonly IExtractionBloodSampleWalletStore _store;

        public ExtractionBloodSampleWallet()
            : this(new CurrentSlotBloodSampleWalletStore())
        {
        }

        internal ExtractionBloodSampleWallet(IExtractionBloodSampleWalletStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public bool TryQuery(string resourceId, out SharedMetaWalletBalance balance)
        {
            // Preset to zero under the requested id, so a caller that gets false still sees a zero
            // balance.
            balance = new SharedMetaWalletBalance(resourceId, 0);
            if (!IsSupportedResource(resourceId))
                return false;

            if (!_store.TryLoad(out Dictionary<ResourceType, int> resources, out _))
                return false;

            balance = new SharedMetaWalletBalance(SupportedResourceId, GetBloodSampleBalance(resources));
            return true;
        }

        public SharedMetaWalletTransactionResult TryDebit(SharedMetaWalletTransactionRequest request)
        {
            return TryApply(request, ExtractionBloodSampleWalletOperation.Debit);
        }

        public SharedMetaWalletTransactionResult TryCredit(SharedMetaWalletTransactionRequest request)
        {
            return TryApply(request, ExtractionBloodSampleWalletOperation.Credit);
        }

        public static bool TryGetCurrentSlotSummary(out ExtractionBloodSampleWalletSummary summary)
        {
            // Zeroed first so a failed load still hands back a usable summary.
            summary = new ExtractionBloodSampleWalletSummary(0, 0, 0, 0);
            var store = new CurrentSlotBloodSampleWalletStore();
            if (!store.TryLoad(out Dictionary<ResourceType, int> resources, out Dictionary<string, ExtractionBloodSampleWalletReceipt> receipts))
                return false;

            int debits = 0;
            int credits = 0;
            if (receipts != null)
            {
                foreach (ExtractionBloodSampleWalletReceipt receipt in receipts.Values)
                {
                    // Null receipts, and receipts whose operation name is neither Debit nor
                    // Credit, count toward ReceiptCount but toward neither per-operation total.
                    // For example, three receipts with one null give ReceiptCount 3 and at most
                    // two split between debits and credits.
                    if (receipt == null)
                        continue;
                    if (string.Equals(receipt.Operation, ExtractionBloodSampleWalletOperation.Debit.ToString(), StringComparison.Ordinal))
                        debits++;
                    else if (string.Equals(receipt.Operation, ExtractionBloodSampleWalletOperation.Credit.ToString(), StringComparison.Ordinal))
                        credits++;
                }
            }

            summary = new ExtractionBloodSampleWalletSummary(
                GetBloodSampleBalance(resources),
                receipts?.Count ?? 0,
                debits,
                credits);
            return true;
        }

        private SharedMetaWalletTransactionResult TryApply(
            SharedMetaWalletTransactionRequest request,
            ExtractionBloodSampleWalletOperation operation)
        {
            // Rejects null or invalid requests and any resource other than BloodSample before the
            // store is touched.
            if (!IsValidRequest(request))
            {
                return new SharedMetaWalletTransactionResult(
                    SharedMetaWalletTransactionStatus.UnsupportedResource,
                    0,
                    "Only positive BloodSample transactions with a stable transaction id and payload hash are supported.");
            }

            if (!_store.TryLoad(
                    out Dictionary<ResourceType, int> resources,
                    out Dictionary<string, ExtractionBloodSampleWalletReceipt> receipts))
            {
                return new SharedMetaWalletTransactionResult(SharedMetaWalletTransactionStatus.Failed, 0);
            }

            int balance = GetBloodSampleBalance(resources);
            // A store may hand back no receipt table, so an empty one is started for the replay
            // check and the new receipt.
            receipts ??= new Dictionary<string, ExtractionBloodSampleWalletReceipt>();
            // A known transaction id never moves the balance again. An identical replay reports
            // AlreadyApplied, while the same id with another operation, quantity or hash reports
            // ConflictingTransaction; both carry the current balance.
            if (receipts.TryGetValue(request.TransactionId, out ExtractionBloodSampleWalletReceipt existing))
            {
                return existing != null && existing.Matches(request, operation)
                    ? new SharedMetaWalletTransactionResult(SharedMetaWalletTransactionStatus.AlreadyApplied, balance)
                    : new SharedMetaWalletTransactionResult(SharedMetaWalletTransactionStatus.ConflictingTransaction, balance);
            }

            // Debits may not take the balance below zero: with 5 stored, a debit of 7 returns
            // InsufficientBalance with 5.
            if (operation == ExtractionBloodSampleWalletOperation.Debit && balance < request.Quantity)
                return new SharedMetaWalletTransactionResult(SharedMetaWalletTransactionStatus.InsufficientBalance, balance);

            // With 5 stored, a credit of 3 gives 8 and a debit of 3 gives 2.
            int newBalance = operation == ExtractionBloodSampleWalletOperation.Credit
                ? balance + request.Quantity
                : balance - request.Quantity;
            resources[ResourceType.BloodSample] = newBalance;
            receipts[request.TransactionId] = new ExtractionBloodSampleWalletReceipt(
                request.TransactionId,
                operation,
                request.Quantity,
                request.PayloadHash);

            // Balance and receipt are committed together. On failure the result carries the old
            // balance and no event fires.
            if (!_store.TryCommit(resources, receipts))
                return new SharedMetaWalletTransactionResult(SharedMetaWalletTransactionStatus.Failed, balance);

            // Listeners hear about the new total only after the save succeeded.
            OnPlayerResourceChangeEvent.Trigger((ResourceType.BloodSample, newBalance));
            return new SharedMetaWalletTransactionResult(SharedMetaWalletTransactionStatus.Success, newBalance);
        }

        private static bool IsValidRequest(SharedMetaWalletTransactionRequest request)
        {
            return request != null && request.IsValid && IsSupportedResource(request.ResourceId);
        }

        private static bool IsSupportedResource(string resourceId)
        {
            return string.Equals(resourceId, SupportedResourceId, StringComparison.Ordinal);
        }

        /// <summary>
        /// A null dictionary or missing key reads as zero, and a stored negative is clamped, so -4
        /// reads as 0.
        /// </summary>
        private static int GetBloodSampleBalance(IReadOnlyDictionary<ResourceType, int> resources)
        {
            if (resources == null || !resources.TryGetValue(ResourceType.BloodSample, out int balance))
                return 0;
            return Math.Max(0, balance);
        }
    }

    /// <summary>
    /// Read-only snapshot returned by TryGetCurrentSlotSummary: the clamped balance, the total
    /// receipt count and how many receipts are debits and credits.
    /// </summary>
    public sealed class ExtractionBloodSampleWalletSummary
    {
        public ExtractionBloodSampleWalletSummary(
            int balance,
            int receiptCount,
            int debitReceiptCount,
            int creditReceiptCount)
        {
            Balance = balance;
            ReceiptCount = receiptCount;
            DebitReceiptCount = debitReceiptCount;
            CreditReceiptCount = creditReceiptCount;
        }

        public int Balance { get; }

        public int ReceiptCount { get; }

        public int DebitReceiptCount { get; }

        public int CreditReceiptCount { get; }
    }

    /// <summary>
    /// Persisted record of one applied transaction; the operation is kept as the enum name so
    /// Matches and the summary compare it as an ordinal string.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    internal sealed class ExtractionBloodSampleWalletReceipt
    {
        public string TransactionId;
        public string Operation;
        public int Quantity;
        public string PayloadHash;

        public ExtractionBloodSampleWalletReceipt()
        {
        }

        public ExtractionBloodSampleWalletReceipt(
            string transactionId,
            ExtractionBloodSampleWalletOperation operation,
            int quantity,
            string payloadHash)
        {
            TransactionId = transactionId;
            Operation = operation.ToString();
            Quantity = quantity;
            PayloadHash = payloadHash;
        }

        /// <summary>
        /// True only when all four stored fields equal the request and operation under ordinal
        /// comparison; a null request never matches.
        /// </summary>
        public bool Matches(SharedMetaWalletTransactionRequest request, ExtractionBloodSampleWalletOperation operation)
        {
            return request != null &&
                   string.Equals(TransactionId, request.TransactionId, StringComparison.Ordinal) &&
                   string.Equals(Operation, operation.ToString(), StringComparison.Ordinal) &&
                   Quantity == request.Quantity &&
                   string.Equals(PayloadHash, request.PayloadHash, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Store backed by the permanent keys of the current save slot.
    /// </summary>
    internal sealed class CurrentSlotBloodSampleWalletStore : IExtractionBloodSampleWalletStore
    {
        public bool TryLoad(
            out Dictionary<ResourceType, int> resources,
            out Dictionary<string, ExtractionBloodSampleWalletReceipt> receipts)
        {
            // Outputs start as empty dictionaries so they are never null, even when loading fails.
            resources = new Dictionary<ResourceType, int>();
            receipts = new Dictionary<string, ExtractionBloodSampleWalletReceipt>();
            try
            {
                Dictionary<ResourceType, int> loadedResources = SaveUtilities.LoadPermKey(
                    SaveUtilities.ResourcesKey,
                    new Dictionary<ResourceType, int>());
                Dictionary<string, ExtractionBloodSampleWalletReceipt> loadedReceipts = SaveUtilities.LoadPermKey(
                    ExtractionBloodSampleWallet.ReceiptSaveKey,
                    new Dictionary<string, ExtractionBloodSampleWalletReceipt>());
                // The loaded dictionaries are copied, so a transaction's edits stay in the copies
                // until TryCommit writes them back; a null load becomes an empty dictionary.
                resources = loadedResources != null
                    ? new Dictionary<ResourceType, int>(loadedResources)
                    : new Dictionary<ResourceType, int>();
                receipts = loadedReceipts != null
                    ? new Dictionary<string, ExtractionBloodSampleWalletReceipt>(loadedReceipts)
                    : new Dictionary<string, ExtractionBloodSampleWalletReceipt>();
                return true;
            }
            catch (Exception)
            {
                // Any load exception yields false with empty outputs, which callers treat as a
                // failed load.
                resources = new Dictionary<ResourceType, int>();
                receipts = new Dictionary<string, ExtractionBloodSampleWalletReceipt>();
                return false;
            }
        }

        public bool TryCommit(
            Dictionary<ResourceType, int> resources,
            Dictionary<string, ExtractionBloodSampleWalletReceipt> receipts)
        {
            try
            {
                // Both keys are staged before the save, so one flush writes resource totals and
                // receipts together; null inputs are stored as empty dictionaries.
                SaveUtilities.AddPermKey(SaveUtilities.ResourcesKey, resources ?? new Dictionary<ResourceType, int>());
                SaveUtilities.AddPermKey(
                    ExtractionBloodSampleWallet.ReceiptSaveKey,
                    receipts ?? new Dictionary<string, ExtractionBloodSampleWalletReceipt>());
                // The save-and-flush result decides success, and any exception while staging or
                // saving returns false.
                return SaveUtilities.TrySaveGameAndFlush(true);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
