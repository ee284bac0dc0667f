using DG.Tweening;
using UnityEngine;

namespace DALROVO.FSMSystem{
    [System.Serializable]
    public class TeleportMoveData : StateComponentData<TeleportMove>{
        /// <summary>
        /// Settings read on TeleportStart and TeleportFinish.
        /// </summary>
        [field: SerializeField] public TeleportData TeleportData { get; private set; }
    }

    [System.Serializable]
    public struct TeleportData{
        [field: SerializeField] public TeleportType TeleportType { get; private set; }
        [field: SerializeField] public float EffectsDuration { get; private set; }
        /// <summary>
        /// Passed as a 2D offset with the target's facing direction, so z is dropped.
        /// </summary>
        [field: SerializeField] public Vector3 Offset { get; private set; }
        /// <summary>
        /// The teleport armor and dodge apply only when UseSuperArmorDodge is true and NoDodge is
        /// false.
        /// </summary>
        [field: SerializeField] public bool NoDodge { get; private set; }
        [field: SerializeField] public bool UseSuperArmorDodge { get; private set; }
    }
}
