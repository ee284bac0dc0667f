/*
 * Per-attack parry settings covering window timing, hitbox, parry kind and reward, read by Parry
 * on each phase and contact.
 */
namespace DALROVO.Weapons
{
    using System;
    using DALROVO.CoreSystem;
    using UnityEngine;
    using UnityEngine.Scripting.APIUpdating;

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ParryDataStruct : AttackData
    {
        [field: SerializeField]
        public ParryType ParryType { get; private set; }

        [field: SerializeField]
        public bool debug { get; private set; }

        [field: SerializeField]
        public PhaseTime ParryWindowStart { get; private set; }

        [field: SerializeField]
        public PhaseTime ParryWindowEnd { get; private set; }

        /// <summary>
        /// Offset and size of the parry collider. A zero size keeps the window from ever opening.
        /// </summary>
        [field: SerializeField]
        public Rect ParryHitbox { get; private set; }

        /// <summary>
        /// Amount added to the Poise stat on each parry that passes the super armor and direction
        /// checks.
        /// </summary>
        [field: SerializeField]
        public float StaminaRecovery { get; private set; }

        [field: SerializeField]
        public bool NotEndOnAction { get; private set; }
    }
}
