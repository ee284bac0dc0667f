using System;

namespace DALROVO
{
    /// <summary>
    /// One owned part blueprint: a unique blueprint id, the DroneBlueprintDataSO id it was granted
    /// from, and the manufacturing progress (0..1) it kept when it last left a slot.
    /// </summary>
    [Serializable]
    public class DroneBlueprintSaveData
    {
        public string BlueprintId = "";
        public string BlueprintDataId = "";
        public float Progress;
    }
}
