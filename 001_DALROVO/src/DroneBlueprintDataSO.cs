/*
 * Defines an inspector-authored asset, created from the asset menu and serialized through Odin's
 * SerializedScriptableObject, for a drone part blueprint. It holds an id, display text and an
 * icon, a duration in seconds, and candidate part and affix lists that refer to other assets by id
 * string. It also holds min/max bounds for quality and for the affix roll count.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [ManageableData]
    [CreateAssetMenu(fileName = "DronePartBlueprintData", menuName = "POB/Drone/Drone Part Blueprint Data")]
    public class DroneBlueprintDataSO : SerializedScriptableObject
    {
        [field: SerializeField] public string Id { get; private set; } = "DroneBlueprint_New";
        [field: SerializeField] public string DisplayName { get; private set; }
        [field: SerializeField, TextArea(2, 6)] public string Description { get; private set; }
        [field: SerializeField] public Sprite Icon { get; private set; }
        /// <summary>
        /// Measured in seconds, so the default of 3600 is one hour.
        /// </summary>
        [field: SerializeField] public int RequiredSeconds { get; private set; } = 3600;
        [field: SerializeField] public List<string> CandidatePartIds { get; private set; } = new List<string>();
        [field: SerializeField] public List<string> CandidateAffixIds { get; private set; } = new List<string>();
        /// <summary>
        /// Quality defaults to the fixed range 1..1, and the affix roll count bounds below default
        /// to 0..0. Both pairs are stored as authored, with no ordering applied between min and
        /// max.
        /// </summary>
        [field: SerializeField] public int QualityMin { get; private set; } = 1;
        [field: SerializeField] public int QualityMax { get; private set; } = 1;
        [field: SerializeField] public int AffixRollCountMin { get; private set; }
        [field: SerializeField] public int AffixRollCountMax { get; private set; }
    }
}
