/*
 * Defines an inspector-authored asset for one drone type. It holds identity and display text, the
 * name of the entity to spawn, the count to keep, a replenish delay and a spawn offset. It also
 * lists mod slots and talent tiers, and has an unlock requirement that IsUnlocked evaluates
 * whenever it is read.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [ManageableData]
    [CreateAssetMenu(fileName = "DroneData", menuName = "POB/Drone/Drone Data")]
    public class DroneDataSO : SerializedScriptableObject
    {
        [field: SerializeField] public string Id { get; private set; } = "Drone_New";
        [field: SerializeField] public string DisplayName { get; private set; }
        [field: SerializeField, TextArea(2, 6)] public string Description { get; private set; }
        [field: SerializeField] public Sprite Icon { get; private set; }
        [field: SerializeField, SearchableString("GetAllEntityNames")] public string EntityName { get; private set; }
        [field: SerializeField] public int TargetCount { get; private set; } = 1;

        [field: SerializeField, Tooltip("低于维持数量时，缺口出现后等待该秒数再补召。首次生成和切换无人机仍立即补齐。")]
        public float ReplenishDelay { get; private set; } = 2f;

        /// <summary>
        /// Defaults to one unit along the positive X axis.
        /// </summary>
        [field: SerializeField] public Vector3 SpawnOffset { get; private set; } = new Vector3(1f, 0f, 0f);
        [field: SerializeField] public List<DroneModSlotData> ModSlots { get; private set; } = new List<DroneModSlotData>();
        [field: SerializeField] public List<DroneTalentTierData> TalentTiers { get; private set; } = new List<DroneTalentTierData>();
        [field: SerializeField] public DroneUnlockRequirement UnlockRequirement { get; private set; }

        /// <summary>
        /// Not cached: every read calls IsSatisfied again, so the result reflects the requirement's
        /// state at that moment.
        /// </summary>
        public bool IsUnlocked => UnlockRequirement.IsSatisfied();
    }
}
