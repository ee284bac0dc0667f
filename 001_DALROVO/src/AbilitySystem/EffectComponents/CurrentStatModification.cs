/*
 * Serializable stat-change settings: flat and percentage amounts plus two flags, set in the
 * Inspector through backing fields and read-only to code.
 */
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    public struct CurrentStatModification
    {
        [field:SerializeField] public float FlatValue {get;private set;}
        [field:SerializeField] public float PercentageValue {get;private set;}
        [field:SerializeField] public bool UseMaxPercentage {get;private set;}
        [field:SerializeField] public bool Force{get;private set;}
    }
}
