/*
 * Serializable value type that pairs a BuffSeries with a Count and BuffAbleInfo stack settings.
 * Because it is a struct, it is copied on assignment.
 */
using System;
using DALROVO.CoreSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    [Serializable]
    public struct RandomSeriesEntry
    {
        [UnityEngine.SerializeField]
        public BuffSeries Series;

        [UnityEngine.SerializeField]
        [UnityEngine.Min(1)]
        public int Count;

        [UnityEngine.SerializeField]
        public BuffAbleInfo StackInfo;
    }
}
