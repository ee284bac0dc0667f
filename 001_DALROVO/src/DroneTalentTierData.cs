using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// One talent tier of a drone: the player picks one of Choices per tier.
    /// </summary>
    [System.Serializable]
    public class DroneTalentTierData
    {
        [field: SerializeField] public string TierId { get; private set; } = "tier";
        [field: SerializeField] public string DisplayName { get; private set; }
        [field: SerializeField] public List<DroneTalentDataSO> Choices { get; private set; } = new List<DroneTalentDataSO>();
        /// <summary>
        /// Empty means no default talent; other values are expected to match the Id of a talent in
        /// Choices.
        /// </summary>
        [field: SerializeField] public string DefaultTalentId { get; private set; } = "";
    }
}
