/*
 * Stores a starting value for each stat type in an Odin serialized asset, which lets the
 * dictionary be saved.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.CoreSystem.StatsSystem
{
    [ManageableData]
    [CreateAssetMenu(fileName = "NewStats", menuName = "POB/Stats Data")]
    public class StatsData : SerializedScriptableObject
    {
        [field: SerializeField] public Dictionary<StatType, float> BaseStats { get; private set; } = new Dictionary<StatType, float>();
    }
}
