using System;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// One manufactured drone part in the inventory: the DroneModDataSO id it is, its rolled
    /// quality and the ids of its rolled DronePartAffixDataSO affixes.
    /// </summary>
    [Serializable]
    public class DronePartInstanceSaveData
    {
        public string PartInstanceId = "";
        public string PartDataId = "";
        public int Quality = 1;
        public List<string> Affixes = new List<string>();
    }
}
