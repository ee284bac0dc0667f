using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// When a static room shows up: at the given total room count (the run's global step), as a
    /// single-door room when IsUnic is set, with a weight among the rooms of that step.
    /// </summary>
    [Serializable]
    public struct StaticInfo
    {
        [field: SerializeField] public int ShowUpTotalRoom { get; private set; }
        [field: SerializeField] public bool IsUnic { get; private set; }
        [field: SerializeField] public float Weight { get; private set; }
    }
}
