using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The id of what one operation produced, e.g. "…/equipment"; the same operation always gives
    /// the same receipt.
    /// </summary>
    public static class ExtractionReceiptId
    {
        public static string Create(string operationId, string receiptKind)
        {
            if (string.IsNullOrEmpty(operationId) || string.IsNullOrEmpty(receiptKind))
            {
                throw new ArgumentException("Operation id and receipt kind are required.");
            }

            return operationId + "/" + receiptKind;
        }
    }
}
