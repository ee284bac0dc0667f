/*
 * Defines the asset for one drone part affix. It holds identity and display text, the StatModType
 * it carries (Flat by default), and a ValueMin/ValueMax range that stays 0..0 unless authored.
 */
using DALROVO.ModifierSystem;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [ManageableData]
    [CreateAssetMenu(fileName = "DronePartAffixData", menuName = "POB/Drone/Drone Part Affix Data")]
    public class DronePartAffixDataSO : SerializedScriptableObject
    {
        [field: SerializeField] public string Id { get; private set; } = "DronePartAffix_New";
        [field: SerializeField] public string DisplayName { get; private set; }
        [field: SerializeField, TextArea(2, 6)] public string Description { get; private set; }
        [field: SerializeField] public StatModType ModType { get; private set; } = StatModType.Flat;
        [field: SerializeField] public float ValueMin { get; private set; }
        [field: SerializeField] public float ValueMax { get; private set; }
    }
}
