/*
 * Captures a BuffHandler's buff type, its stack count for each source and its remaining time as a
 * serializable value that holds no reference to the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.BuffSystem;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Save record of a BuffHandler.
    /// </summary>
    [Serializable]
    public struct BuffHandlerSaveData
    {
        public BuffType BuffType;
        public Dictionary<string, int> CurrentSourceStacks;
        public float RemainingTime;

        public BuffHandlerSaveData(BuffHandler handler)
        {
            BuffType = handler.BuffData.BuffType;
            // ToDictionary builds a separate dictionary, so later stack changes on the handler do
            // not alter this record. A null source map is saved as an empty one.
            CurrentSourceStacks = handler.CurrentSourceStacks != null
                ? handler.CurrentSourceStacks.ToDictionary(kv => kv.Key, kv => kv.Value)
                : new Dictionary<string, int>();
            RemainingTime = handler.RemainingTime;
        }
    }
}
