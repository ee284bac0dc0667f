using System;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// Definition asset for passive abilities.
    ///
    /// Extends <see cref="POBItemDataSO"/> with passive-specific settings.
    /// </summary>
    [ManageableData]
    [CreateAssetMenu(fileName = "newPassiveData", menuName = "POB/Player Data/Passive Data")]
    public class PassiveDataSO : POBItemDataSO
    {
        /// <summary>
        /// Plain flag on the item data; its effect depends on code that reads it.
        /// </summary>
        [field: SerializeField] public bool AlwaysSuperCancel { get; private set; }
    }


    /// <summary>
    /// Represents a modifier that can alter player attributes.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, null, "PlayerRuntimeModifierEntry")]
    public class PlayerParamModifier
    {
        /// <summary>
        /// The type of player parameter to modify (e.g., MoveSpeed, Gravity).
        /// BackDashVelocity is a signed velocity. Do not normalize it to a positive speed in designer fields or code.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("BackDashVelocity is signed: negative means backward, and runtime modifiers preserve the base direction sign.")]
        public PlayerParamType Type { get; private set; }

        /// <summary>
        /// The value of the modifier (e.g., flat increase or percentage multiplier).
        /// For BackDashVelocity, prefer PercentAdd or PercentMult for speed tuning; positive Flat values do not change the backward direction.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("For BackDashVelocity, prefer PercentAdd or PercentMult for speed tuning; positive Flat values do not change the backward direction.")]
        public float Value { get; private set; }


        /// <summary>
        /// Back dash velocity is signed, so its modifiers must keep the sign of the base value.
        /// </summary>
        private bool IsBackDashVelocity => Type == PlayerParamType.BackDashVelocity;

        /// <summary>
        /// The mode of modification (Flat, PercentAdd, PercentMult).
        /// </summary>
        [field: SerializeField] public PlayerParamModifierMode Mode { get; private set; } = PlayerParamModifierMode.Flat;

        /// <summary>
        /// Order in the modifier chain. When constructed with order 0, the mode's value is used.
        /// </summary>
        [field: SerializeField] public int Order { get; private set; } = 1;


        /// <summary>
        /// Needed for serialization, which fills the fields afterwards.
        /// </summary>
        public PlayerParamModifier()
        {
        }


        public PlayerParamModifier(PlayerParamType type, float value, PlayerParamModifierMode mode, int order = 0)
        {
            Type = type;
            Mode = mode;
            Value = value;
            // Order 0 means "use the mode", e.g. a mode whose enum value is 2 gets order 2; any
            // other value is kept.
            Order = order == 0 ? (int)mode : order;
        }
    }
}
