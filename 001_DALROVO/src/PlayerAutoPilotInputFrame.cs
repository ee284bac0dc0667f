/*
 * Holds one frame of autopilot-generated player input as plain flags, a move vector and an
 * optional attack facing.
 */
using DG.Tweening;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    public struct PlayerAutoPilotInputFrame
    {
        public bool HasMove;
        public Vector2 Move;
        public bool Jump;
        public bool JumpHold;
        public bool ForceDropDown;
        public bool Dash;
        public bool Skill;
        public bool Ultimate;
        public bool Interact;
        public bool PrimaryAttack;
        public bool SecondaryAttack;

        public bool HasAttackFacingOverride;
        public int AttackFacingDirection;

        /// <summary>
        /// Jump, Dash and Interact do not count as offensive.
        /// </summary>
        public bool HasOffensiveAction => PrimaryAttack || SecondaryAttack || Skill || Ultimate;

        /// <summary>
        /// All flags are false and Move is zero.
        /// </summary>
        public static PlayerAutoPilotInputFrame Empty => default;
    }
}
