/*
 * Defines an asset that describes one ability action: its ground animation pair, optional air
 * clips, weapon and input-lock policy, super armor level, braking flag and gravity scale. It also
 * defines a small result type that reports whether an action was committed and why not.
 * ResolveAnimation builds the clip pair actually used, falling back to the ground clip for each
 * air slot on its own.
 */
using System;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    [ManageableData]
    [CreateAssetMenu(fileName = "NewAbilityActionData", menuName = "POB/AbilityData/AbilityAction")]
    public sealed class AbilityActionDataSO : ScriptableObject
    {
        [field: SerializeField] public AbilityActionAnimationSet Animation { get; private set; }

        [field: SerializeField]
        [field: Tooltip("动作在空中开始时使用；未配置时回退到原前摇动画。")]
        public AnimationClip AirAnticipationAnimation { get; private set; }

        [field: SerializeField]
        [field: Tooltip("动作在空中开始时使用；未配置时回退到原动作动画。")]
        public AnimationClip AirActionAnimation { get; private set; }

        [field: SerializeField] public AbilityActionPolicy Policy { get; private set; }
        [field: SerializeField] public SuperArmorLevel SuperArmorLevel { get; private set; }
        [field: SerializeField] public bool BrakeUntilCommit { get; private set; }
        /// <summary>
        /// New assets start with a gravity scale of 1 rather than the float default of 0.
        /// </summary>
        [field: SerializeField] public float GravityScale { get; private set; } = 1f;
        /// <summary>
        /// True when either ground clip is assigned; Unity's object truth test treats an unassigned
        /// or destroyed clip as false.
        /// </summary>
        public bool IsAnimated => Animation.AnticipationClip || Animation.ActionClip;

        public AbilityActionAnimationSet ResolveAnimation(bool useAirAnimation)
        {
            // With air clips not requested, or with neither air clip set, the ground set is
            // returned as it is.
            if (!useAirAnimation || (!AirAnticipationAnimation && !AirActionAnimation))
            {
                return Animation;
            }

            // Each slot falls back separately: if only AirActionAnimation is set, the result is
            // (ground anticipation, air action).
            return new AbilityActionAnimationSet(
                AirAnticipationAnimation ? AirAnticipationAnimation : Animation.AnticipationClip,
                AirActionAnimation ? AirActionAnimation : Animation.ActionClip);
        }

        private bool IsImmediate => !IsAnimated;
    }

    [Serializable]
    public struct AbilityActionAnimationSet
    {
        /// <summary>
        /// Used by ResolveAnimation to build mixed pairs; the private setters otherwise leave the
        /// values to the Inspector.
        /// </summary>
        public AbilityActionAnimationSet(AnimationClip anticipationClip, AnimationClip actionClip)
        {
            AnticipationClip = anticipationClip;
            ActionClip = actionClip;
        }

        [field: SerializeField] public AnimationClip AnticipationClip { get; private set; }
        [field: SerializeField] public AnimationClip ActionClip { get; private set; }
    }

    [Serializable]
    public struct AbilityActionPolicy
    {
        [field: SerializeField] public AbilityActionWeaponPolicy WeaponPolicy { get; private set; }
        [field: SerializeField] public AbilityActionInputLockPolicy InputLockPolicy { get; private set; }
    }

    public readonly struct AbilityActionCommitResult
    {
        public AbilityActionCommitResult(bool isCommitted, string reason)
        {
            IsCommitted = isCommitted;
            // A null reason becomes an empty string, so Reason is never null.
            Reason = reason ?? string.Empty;
        }

        public bool IsCommitted { get; }
        public string Reason { get; }

        /// <summary>
        /// Builds a new committed result with an empty reason on each access.
        /// </summary>
        public static AbilityActionCommitResult Committed => new(true, string.Empty);

        public static AbilityActionCommitResult Rejected(string reason)
        {
            return new AbilityActionCommitResult(false, reason);
        }
    }
}
