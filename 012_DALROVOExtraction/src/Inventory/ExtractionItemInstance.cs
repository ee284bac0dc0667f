/*
 * Mutable record of a single owned item. It is kept by id in ExtractionItemRegistry, and its
 * location is tracked separately by ExtractionOwnershipLedger.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One owned item: its definition, stack size, durability and weapon growth, and the receipt
    /// that created it.
    /// </summary>
    [Serializable]
    public sealed class ExtractionItemInstance
    {
        public string InstanceId;
        public string DefinitionId;
        /// <summary>
        /// Stored as given; nothing here keeps it positive.
        /// </summary>
        public int Quantity;
        public string SourceKind;
        public string SourceReceiptId;
        public int CurrentDurability;
        public int EnhancementLevel;
        public int ForgeTier;
        public List<string> AffixIds = new List<string>();
        public ExtractionItemInstanceFlags Flags;

        /// <summary>
        /// Leaves every field at its default; AffixIds is still an empty list.
        /// </summary>
        public ExtractionItemInstance()
        {
        }

        public ExtractionItemInstance(string instanceId, string definitionId, int quantity)
            : this(instanceId, definitionId, quantity, null, null)
        {
        }

        public ExtractionItemInstance(string instanceId, string definitionId, int quantity, string sourceKind, string sourceReceiptId)
        {
            InstanceId = instanceId;
            DefinitionId = definitionId;
            Quantity = quantity;
            SourceKind = sourceKind;
            SourceReceiptId = sourceReceiptId;
        }

        /// <summary>
        /// None always returns false, because (Flags &amp; None) == None would otherwise be true
        /// for every item. A combined flag needs all of its bits set: with Flags = Experimental |
        /// Corrupted, asking for both returns true, but with Flags = Corrupted it returns false.
        /// </summary>
        public bool HasFlag(ExtractionItemInstanceFlags flag)
        {
            return flag != ExtractionItemInstanceFlags.None && (Flags & flag) == flag;
        }
    }
}
