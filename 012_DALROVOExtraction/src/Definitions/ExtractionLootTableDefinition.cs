/*
 * Adds a table id and a rare flag to the weighted entry list inherited from
 * ExtractionLootRollTable.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionLootTableDefinition : ExtractionLootRollTable
    {
        public string TableId;
        public bool IsRare;

        public ExtractionLootTableDefinition(string tableId)
        {
            TableId = tableId;
        }
    }
}
