/*
 * Defines the asset for a drone mod and the serializable slot type listed by DroneDataSO.ModSlots.
 * A mod bundles a list of ability assets with display data and an unlock requirement. A slot has
 * an id, a display name, the mod assets it accepts and a default mod given by id string.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [ManageableData]
    [CreateAssetMenu(fileName = "DroneModData", menuName = "POB/Drone/Drone Mod Data")]
    public class DroneModDataSO : SerializedScriptableObject
    {
        [field: SerializeField] public string Id { get; private set; } = "DroneMod_New";
        [field: SerializeField] public string DisplayName { get; private set; }
        [field: SerializeField, TextArea(2, 6)] public string Description { get; private set; }
        [field: SerializeField] public Sprite Icon { get; private set; }
        [field: SerializeField] public List<AbilityDataSO> Abilities { get; private set; } = new List<AbilityDataSO>();
        [field: SerializeField] public DroneUnlockRequirement UnlockRequirement { get; private set; }

        /// <summary>
        /// Evaluated on every read, the same way as the drone asset's IsUnlocked.
        /// </summary>
        public bool IsUnlocked => UnlockRequirement.IsSatisfied();
    }

    [System.Serializable]
    public class DroneModSlotData
    {
        [field: SerializeField] public string SlotId { get; private set; } = "slot";
        [field: SerializeField] public string DisplayName { get; private set; }
        [field: SerializeField] public List<DroneModDataSO> AllowedMods { get; private set; } = new List<DroneModDataSO>();
        /// <summary>
        /// Holds a mod Id string rather than an asset reference; nothing in this class ties it to
        /// an entry in AllowedMods.
        /// </summary>
        [field: SerializeField] public string DefaultModId { get; private set; } = "";
    }
}
