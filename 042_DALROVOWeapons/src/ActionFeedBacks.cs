/*
 * Plays configured feedbacks in response to animation events of an attack. Animation events set
 * the current attack phase and signal attack actions, feedback windows and movement windows. Each
 * handler looks up the AttackPhaseFeedBacks array stored for the current phase in the current
 * attack data and plays one member of the selected entry. Two per-phase cursors choose the entry:
 * one advances after every attack action, the other after every finished feedback window, and both
 * wrap around the array length.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{

    public class ActionFeedBacks : WeaponComponent<ActionFeedBacksData, FeedBacksData>
    {
        /// <summary>
        /// Set by the last OnEnterAttackPhase event and read by every lookup, so events that arrive
        /// before any phase event use the enum's default value.
        /// </summary>
        private AttackPhases currentPhase;

        /// <summary>
        /// Cursor per phase for the start, finish and move feedbacks, advanced only by FinishFB.
        /// Only this class touches these private maps and it never clears them, so a phase entered
        /// again resumes from its stored cursor.
        /// </summary>
        private readonly Dictionary<AttackPhases, int> phaseIndex = new();
        /// <summary>
        /// Cursor per phase for per-action feedbacks, advanced after each attack action.
        /// </summary>
        private readonly Dictionary<AttackPhases, int> phaseActionIndex = new();

        /// <summary>
        /// Returns false with a default struct when there is no attack data, no entry for the
        /// current phase, or an empty array, so callers play nothing. The cursors are shared by
        /// every attack, so one stored while a longer array was in use is clamped: cursor 4 against
        /// 3 entries reads entry 2.
        /// </summary>
        private bool TryGetCurrentInfo(Dictionary<AttackPhases, int> indices, out AttackPhaseFeedBacks info)
        {
            info = default;

            if (currentAttackData?.FeedBackInfos is not { } dictionary
                || !dictionary.TryGetValue(currentPhase, out var infos)
                || infos == null
                || infos.Length == 0)
            {
                return false;
            }

            int index = indices.TryGetValue(currentPhase, out var currentIndex)
                ? Mathf.Clamp(currentIndex, 0, infos.Length - 1)
                : 0;

            info = infos[index];
            return true;
        }

        protected override void HandleEnable()
        {
            animationEventHandler.OnEnterAttackPhase += SetPhase;
            animationEventHandler.OnAttackAction += HandleAttackAction;
            animationEventHandler.OnFeedBacks += HandleFeedBacks;
            animationEventHandler.OnMovement += HandleMovement;
        }

        protected override void HandleDisable()
        {
            animationEventHandler.OnEnterAttackPhase -= SetPhase;
            animationEventHandler.OnAttackAction -= HandleAttackAction;
            animationEventHandler.OnFeedBacks -= HandleFeedBacks;
            animationEventHandler.OnMovement -= HandleMovement;
        }

        private void SetPhase(AttackPhases phase)
        {
            currentPhase = phase;
            // TryAdd keeps an existing cursor instead of resetting it to 0.
            phaseIndex.TryAdd(phase, 0);
            phaseActionIndex.TryAdd(phase, 0);
        }

        private void HandleFeedBacks(bool value)
        {
            if (value)
                StartFB();
            else
                FinishFB();
        }

        private void HandleMovement(bool value)
        {
            if (value)
                StartMovementFB();
            else
                StopMovementFB();
        }

        private void HandleAttackAction()
        {
            if (!TryGetCurrentInfo(phaseActionIndex, out var info))
                return;

            // Plays before advancing, so the first action in a phase uses entry 0 and the next
            // action uses entry 1.
            PlayFeedback(info.FeedBacks);
            AdvanceActionIndex();
        }

        private void StartFB()
        {
            if (TryGetCurrentInfo(phaseIndex, out var info))
                PlayFeedback(info.StartSpecialFeedBacks);
        }

        private void FinishFB()
        {
            if (!TryGetCurrentInfo(phaseIndex, out var info))
                return;

            // Only the finish event advances this cursor, so start, move and finish feedbacks read
            // the same entry until a window finishes.
            PlayFeedback(info.FinishSpecialFeedBacks);
            AdvanceIndex();
        }

        private void StartMovementFB()
        {
            if (TryGetCurrentInfo(phaseIndex, out var info))
                PlayFeedback(info.StartMoveFeedBacks);
        }

        private void StopMovementFB()
        {
            if (TryGetCurrentInfo(phaseIndex, out var info))
                PlayFeedback(info.StopMoveFeedBacks);
        }

        private void AdvanceIndex() => AdvanceIndex(phaseIndex);

        private void AdvanceActionIndex() => AdvanceIndex(phaseActionIndex);

        /// <summary>
        /// Repeats the lookup checks so that a missing or empty array leaves the cursor unchanged.
        /// Advances modulo the array length: with 3 entries, cursor 2 becomes 0, and an absent
        /// cursor reads as 0 and becomes 1.
        /// </summary>
        private void AdvanceIndex(Dictionary<AttackPhases, int> indices)
        {
            if (currentAttackData?.FeedBackInfos is not { } dictionary
                || !dictionary.TryGetValue(currentPhase, out var infos)
                || infos == null
                || infos.Length == 0)
            {
                return;
            }

            indices.TryGetValue(currentPhase, out int index);
            indices[currentPhase] = (index + 1) % infos.Length;
        }
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class ActionFeedBacksData : WeaponComponentData<FeedBacksData>
    {
        public override Type GetDependencyType() => typeof(ActionFeedBacks);
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class FeedBacksData : AttackData
    {
        /// <summary>
        /// Maps each attack phase to the ordered feedback entries that the cursors step through.
        /// </summary>
        [field: SerializeField] public Dictionary<AttackPhases, AttackPhaseFeedBacks[]> FeedBackInfos { get; private set; } = new();
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public struct AttackPhaseFeedBacks
    {
        [field: SerializeField] public FeedBacks FeedBacks { get; private set; }
        [field: SerializeField] public FeedBacks StartSpecialFeedBacks { get; private set; }
        [field: SerializeField] public FeedBacks FinishSpecialFeedBacks { get; private set; }
        [field: SerializeField] public FeedBacks StartMoveFeedBacks { get; private set; }
        [field: SerializeField] public FeedBacks StopMoveFeedBacks { get; private set; }
    }
}
