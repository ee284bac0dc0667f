using System.Collections.Generic;
using DALROVO.AbilitySystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// One talent a drone tier offers; its abilities are granted to the owner while it is the
    /// tier's selected talent and unlocked.
    /// </summary>
    [ManageableData]
    [CreateAssetMenu(fileName = "DroneTalentData", menuName = "POB/Drone/Drone Talent Data")]
    public class DroneTalentDataSO : SerializedScriptableObject
    {
        [field: SerializeField] public string Id { get; private set; } = "DroneTalent_New";
        [field: SerializeField] public string DisplayName { get; private set; }
        [field: SerializeField, TextArea(2, 6)] public string Description { get; private set; }
        [field: SerializeField] public Sprite Icon { get; private set; }
        [field: SerializeField] public List<AbilityDataSO> Abilities { get; private set; } = new List<AbilityDataSO>();
        [field: SerializeField] public DroneUnlockRequirement UnlockRequirement { get; private set; }

        /// <summary>
        /// Throws if no unlock requirement is assigned.
        /// </summary>
        public bool IsUnlocked => UnlockRequirement.IsSatisfied();
    }
}
