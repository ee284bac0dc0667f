/*
 * Serialized steering options for DirectTowardsAccessibleTarget. They set target choice,
 * retargeting, disabling when no target is left, initial snapping, and a fixed or curve-driven
 * turn rate.
 */
using UnityEngine.Scripting.APIUpdating;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DirectTowardsAccessibleTargetData : ProjectileComponentData<DirectTowardsAccessibleTarget>
    {
        [field: SerializeField]
        public bool UpdateTargetContinuously { get; private set; }

        [field: SerializeField]
        public bool DisableWhenNoTarget { get; private set; }

        [field: SerializeField]
        public bool ToOwner { get; private set; }

        [field: SerializeField]
        public bool SnapToTargetOnStart { get; private set; }

        [field: SerializeField]
        public float StartRotSpeed { get; private set; }

        [field: SerializeField]
        public bool UseRotationSpeedCurve { get; private set; }

        /// <summary>
        /// Used only when UseRotationSpeedCurve is set. It is evaluated against elapsed steering
        /// time instead of using StartRotSpeed.
        /// </summary>
        [field: SerializeField]
        public AnimationCurve rotationSpeedCurve { get; private set; } = new AnimationCurve();
    }
}
