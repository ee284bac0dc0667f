/*
 * Internal store contract that loads and commits a wallet made of resource counts keyed by
 * ResourceType and receipts keyed by string.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    internal interface IExtractionBloodSampleWalletStore
    {
        bool TryLoad(
            out Dictionary<global::ResourceType, int> resources,
            out Dictionary<string, ExtractionBloodSampleWalletReceipt> receipts);

        /// <summary>
        /// Both dictionaries go into one commit call, which reports success as a bool.
        /// </summary>
        bool TryCommit(
            Dictionary<global::ResourceType, int> resources,
            Dictionary<string, ExtractionBloodSampleWalletReceipt> receipts);
    }
}
