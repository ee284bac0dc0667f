using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Where a special room may appear in a run: Range is the window of room steps (both ends
    /// included), Weight its share among the special rooms that fit a step.
    /// </summary>
    [Serializable]
    public class SpecialRoomInfo
    {
        [field: SerializeField] public MinMaxInt Range { get; private set; } = new MinMaxInt(1, int.MaxValue);
        [field: SerializeField] public float Weight { get; private set; } = 1f;
    }
}
