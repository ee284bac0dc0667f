/*
 * Chooses the next state for an entity state machine from a queue of prioritised state requests,
 * and defines serializable transition and movement settings. Callers enqueue requests;
 * ResolveTransition is then given the current state, the state the machine wants next and a lookup
 * from StateType to State. It returns, in order: a repeat that is still owed for the current
 * state, then the best pending request, and otherwise the requested state unless that would
 * re-enter a state held by an active request source. The repeat count and the active source carry
 * over between calls.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DG.Tweening;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    /// <summary>
    /// Sequence orders requests of equal priority; EnterCount is raised to at least 1, so 0 or a
    /// negative count still means one entry.
    /// </summary>
    public readonly struct EntityStateRequest
    {
        public EntityStateRequest(StateType stateType, int priority, object source, long sequence, int enterCount = 1)
        {
            StateType = stateType;
            Priority = priority;
            Source = source;
            Sequence = sequence;
            EnterCount = Math.Max(1, enterCount);
        }

        public StateType StateType { get; }

        public int Priority { get; }

        public object Source { get; }

        public long Sequence { get; }

        public int EnterCount { get; }
    }

    internal sealed class EntityStateRequestRuntime
    {
        readonly List<EntityStateRequest> pendingStateRequests = new();
        /// <summary>
        /// Pending requests are copied here and cleared before the winner is looked up, so requests
        /// enqueued from inside lookupState stay pending for the next drain.
        /// </summary>
        readonly List<EntityStateRequest> stateRequestDrainBuffer = new();
        /// <summary>
        /// Pre-incremented, so the first request gets sequence 1 and later ones always compare
        /// larger.
        /// </summary>
        long nextStateRequestSequence;
        bool isDrainingStateRequests;
        StateType repeatedStateType;
        /// <summary>
        /// Entries still owed after the current one; ConfigureRepeatedState stores enterCount minus
        /// one, so EnterCount 3 leaves 2.
        /// </summary>
        int remainingRepeatedStateEntries;
        /// <summary>
        /// The source of the request that entered the current state; while it is set, a plain
        /// transition back into the same type is suppressed.
        /// </summary>
        bool hasActiveStateRequestSource;
        StateType activeStateRequestType;
        object activeStateRequestSource;

        public bool Enqueue(StateType stateType, int priority = 0, object source = null, int enterCount = 1)
        {
            // A request with a source replaces any pending request with the same type and the same
            // source (compared by reference); null-source requests are never deduplicated.
            if (source != null)
            {
                for (int i = pendingStateRequests.Count - 1; i >= 0; i--)
                {
                    if (pendingStateRequests[i].StateType == stateType && pendingStateRequests[i].Source == source)
                    {
                        pendingStateRequests.RemoveAt(i);
                    }
                }
            }

            pendingStateRequests.Add(new EntityStateRequest(
                stateType,
                priority,
                source,
                ++nextStateRequestSequence,
                enterCount));
            return true;
        }

        public void ClearPendingStateRequests()
        {
            pendingStateRequests.Clear();
            stateRequestDrainBuffer.Clear();
        }

        public void ConfigureRepeatedState(StateType stateType, int enterCount, object source)
        {
            repeatedStateType = stateType;
            // An enterCount of 1 or less leaves no repeats.
            remainingRepeatedStateEntries = Math.Max(1, enterCount) - 1;
            SetActiveStateRequestSource(stateType, source);
        }

        public void ClearRepeatedState()
        {
            // Only the count is reset; repeatedStateType is ignored while the count is 0.
            remainingRepeatedStateEntries = 0;
        }

        public void ClearActiveStateRequestSource()
        {
            hasActiveStateRequestSource = false;
            activeStateRequestSource = null;
        }

        public void ClearAll()
        {
            ClearPendingStateRequests();
            ClearRepeatedState();
            ClearActiveStateRequestSource();
        }

        public bool IsCurrentStateRequestFromSource(StateType stateType, object source, State currentState)
        {
            // A null source never matches, and the current state must still be of the requested
            // type.
            return source != null &&
                   hasActiveStateRequestSource &&
                   activeStateRequestType == stateType &&
                   currentState != null &&
                   currentState.StateType == stateType &&
                   activeStateRequestSource == source;
        }

        public bool TryConsumePendingStateRequest(Func<StateType, State> lookupState, out State queuedState, out StateType? missingStateType)
        {
            queuedState = null;
            missingStateType = null;
            // A reentrant call during a drain, an empty queue or a null lookup returns false and
            // leaves the queue as it is.
            if (isDrainingStateRequests || pendingStateRequests.Count == 0 || lookupState == null)
            {
                return false;
            }

            isDrainingStateRequests = true;
            try
            {
                stateRequestDrainBuffer.Clear();
                stateRequestDrainBuffer.AddRange(pendingStateRequests);
                pendingStateRequests.Clear();

                // Lowest Priority wins and ties go to the latest Sequence: (priority 1, seq 4),
                // (0, seq 5), (0, seq 7) picks seq 7.
                EntityStateRequest winner = stateRequestDrainBuffer[0];
                for (int i = 1; i < stateRequestDrainBuffer.Count; i++)
                {
                    EntityStateRequest candidate = stateRequestDrainBuffer[i];
                    if (candidate.Priority < winner.Priority ||
                        candidate.Priority == winner.Priority && candidate.Sequence > winner.Sequence)
                    {
                        winner = candidate;
                    }
                }

                queuedState = lookupState(winner.StateType);
                // Every drained request is gone after this call even when the winner has no state;
                // the missing type is reported instead.
                if (queuedState == null)
                {
                    missingStateType = winner.StateType;
                    return false;
                }

                ConfigureRepeatedState(winner.StateType, winner.EnterCount, winner.Source);
                return true;
            }
            finally
            {
                // Runs even if lookupState throws, so the drain flag cannot stay stuck.
                stateRequestDrainBuffer.Clear();
                isDrainingStateRequests = false;
            }
        }

        public State ResolveTransition(State currentState, State requestedState, Func<StateType, State> lookupState, out StateType? missingQueuedStateType)
        {
            missingQueuedStateType = null;
            // Repeats come before the queue. With EnterCount 3 the first entry leaves 2 owed; the
            // next resolve returns the same state and leaves 1, and the one after returns it,
            // reaches 0 and clears.
            if (remainingRepeatedStateEntries > 0 && currentState != null)
            {
                // Leaving the repeated type by another route cancels both the owed repeats and the
                // source.
                if (currentState.StateType != repeatedStateType)
                {
                    ClearRepeatedState();
                    ClearActiveStateRequestSource();
                }
                else
                {
                    State repeatedState = lookupState?.Invoke(repeatedStateType);
                    if (repeatedState != null)
                    {
                        remainingRepeatedStateEntries--;
                        if (remainingRepeatedStateEntries <= 0)
                        {
                            ClearRepeatedState();
                        }

                        return repeatedState;
                    }

                    // No state exists for the repeated type: the repeats are dropped but the
                    // source is kept.
                    ClearRepeatedState();
                }
            }

            if (TryConsumePendingStateRequest(lookupState, out State queuedState, out missingQueuedStateType))
            {
                return queuedState;
            }

            if (ShouldSuppressStateTransitionCandidate(requestedState, currentState))
            {
                return null;
            }

            // Moving from the request-held state to a different type ends that source's hold.
            if (requestedState != null &&
                hasActiveStateRequestSource &&
                currentState != null &&
                currentState.StateType == activeStateRequestType &&
                requestedState.StateType != activeStateRequestType)
            {
                ClearActiveStateRequestSource();
            }

            return requestedState;
        }

        public bool ShouldSuppressStateTransitionCandidate(State requestedState, State currentState)
        {
            // Only once the repeats are spent: a held request state is not re-entered by an
            // ordinary transition to the same type.
            return requestedState != null &&
                   remainingRepeatedStateEntries <= 0 &&
                   hasActiveStateRequestSource &&
                   currentState != null &&
                   currentState.StateType == activeStateRequestType &&
                   requestedState.StateType == activeStateRequestType;
        }

        void SetActiveStateRequestSource(StateType stateType, object source)
        {
            if (source == null)
            {
                ClearActiveStateRequestSource();
                return;
            }

            hasActiveStateRequestSource = true;
            activeStateRequestType = stateType;
            activeStateRequestSource = source;
        }
    }

    [Serializable]
    public class StateTransition
    {
        [field: SerializeField] public bool AnimationFinish { get; private set; } = false;
        [field: SerializeField] public float Duration { get; private set; } = 0;

        [field: SerializeField]
        [field: Tooltip("数值越小越优先，0 为最高优先级；同优先级按 Weight 随机。")]
        public int Priority { get; private set; } = 0;

        [field: SerializeField] public int Weight { get; private set; }
        [field: SerializeField] public int[] ActivePhases { get; private set; } = new int[0];
        [field: SerializeField] public Dictionary<StateConditionType, IndividualCondition> Condition { get; private set; } = new();

        /// <summary>
        /// Gives each transition its own ActivePhases array. The set compares arrays by reference
        /// and must be shared across all checked transitions: the first holder keeps its array,
        /// later holders of the same instance get a clone, and null becomes a new empty array.
        /// </summary>
        internal void EnsureIndependentActivePhases(HashSet<int[]> seenArrays)
        {
            if (ActivePhases == null)
            {
                ActivePhases = new int[0];
                seenArrays.Add(ActivePhases);
                return;
            }

            if (!seenArrays.Add(ActivePhases))
            {
                ActivePhases = (int[])ActivePhases.Clone();
                seenArrays.Add(ActivePhases);
            }
        }
    }

    [Serializable]
    public struct StateCondition
    {
        [field: SerializeField] public StateConditionType ConditionType { get; private set; }
        [field: SerializeField] public bool ExpectedValue { get; private set; }
    }

    [Serializable]
    public class MoveInfo
    {
        [field: SerializeField] public bool ApplyContinuously { get; private set; }
        [field: SerializeField] public Vector2 Angle { get; private set; } = Vector2.right;
        [field: SerializeField] public float Velocity { get; private set; } = 5;
        [field: SerializeField] public bool UseTargetDirection { get; private set; } = false;
        [field: SerializeField] public bool SetGravity { get; private set; } = false;
        [field: SerializeField] public float Gravity { get; private set; } = 5f;
        [field: SerializeField] public bool Friction { get; private set; } = false;
        [field: SerializeField] public float FrictionTime { get; private set; } = 1;
        /// <summary>
        /// The default curve eases from 1 at time 0 to 0 at time 1.
        /// </summary>
        [field: SerializeField] public AnimationCurve FrictionCurve { get; private set; } = AnimationCurve.EaseInOut(0, 1, 1, 0);
        [field: SerializeField] public bool FixDistance { get; private set; } = false;
        [field: SerializeField] public float MinDistance { get; private set; } = 1;
    }
}
