using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    /// <summary>
    /// One state of an entity, built from a <see cref="StateDataSO"/>: it plays the state's clip,
    /// runs the state components its data lists, and each logic update looks for a transition of
    /// its <see cref="StateTransitionDataSO"/> whose phase, animation, duration and conditions
    /// hold. Of the transitions that pass, the lowest Priority wins and ties are drawn by weight;
    /// the entity then switches to the target state.
    /// </summary>
    public class State
    {
        protected readonly Entity entity;
        protected readonly Core core;
        protected readonly StateDataSO stateData;
        protected readonly List<StateComponent> components = new();

        protected float startTime;
        protected bool isAnimationFinished;
        protected bool isExitingState;

        public StateType StateType { get; }
        public StateTransitionDataSO TransitionData => stateData ? stateData.TransitionData : null;

        public State(Entity entity, StateType stateType, StateDataSO stateData)
        {
            this.entity = entity;
            core = entity.Core;
            this.stateData = stateData;
            StateType = stateType;

            if (!stateData || stateData.ComponentData == null)
            {
                return;
            }

            foreach (var componentData in stateData.ComponentData.Values)
            {
                if (componentData == null) continue;
                if (System.Activator.CreateInstance(componentData.GetComponentType()) is not StateComponent component)
                {
                    continue;
                }

                components.Add(component);
                component.Init(this, stateData, entity);
            }
        }

        protected float Now => GameplayClock.For(core).Now;

        public virtual void Enter()
        {
            startTime = Now;
            isAnimationFinished = false;
            isExitingState = false;
            core.SetStateType(StateType);
            PlayAnimation();
            StateEvent.Trigger(core, StateType);

            if (entity.DebugMode)
            {
                Debug.Log($"[State] {entity.name} enters {StateType}", entity);
            }

            foreach (var component in components) component.OnEnter();
        }

        public virtual void Exit()
        {
            isExitingState = true;
            foreach (var component in components) component.OnExit();
            entity.StateCooldowns.MarkUsed(StateType, Now);
        }

        public virtual void LogicUpdate()
        {
            foreach (var component in components) component.OnLogicUpdate();
            if (isExitingState) return;
            CheckForTransitions();
        }

        public virtual void PhysicsUpdate()
        {
            foreach (var component in components) component.OnPhysicsUpdate();
        }

        public virtual void OnAnimationEvent(AnimationEventType eventType)
        {
            if (eventType == AnimationEventType.AnimationFinished)
            {
                isAnimationFinished = true;
            }

            foreach (var component in components) component.OnAnimationEvent(eventType);
        }

        public virtual void OnSuperArmorEvent(SuperArmorLevel level)
        {
            foreach (var component in components) component.OnSuperArmorEvent(level);
        }

        /// <summary>True when the entity's check for the condition gives the expected value; a
        /// condition the entity has no check for never holds.</summary>
        public bool CheckCondition(StateConditionType conditionType, bool expectedValue)
        {
            var checks = entity.ConditionChecks;
            return checks != null && checks.TryGetValue(conditionType, out var check) && check != null &&
                   check() == expectedValue;
        }

        /// <summary>
        /// Picks a transition that holds and asks the entity to switch to its target.
        /// Subclasses that hold the entity in place override this and call the base when ready.
        /// </summary>
        protected virtual void CheckForTransitions()
        {
            var transitions = TransitionData;
            if (!transitions || transitions.Disable || transitions.StateTransitions == null)
            {
                return;
            }

            int bestPriority = int.MaxValue;
            var candidates = new List<(State target, int weight)>();
            foreach (var pair in transitions.StateTransitions)
            {
                var transition = pair.Key;
                if (transition == null || !IsTransitionReady(transition)) continue;

                var target = entity.GetState(pair.Value);
                if (target == null || !entity.CanEnter(target, Now)) continue;

                if (transition.Priority < bestPriority)
                {
                    bestPriority = transition.Priority;
                    candidates.Clear();
                }
                else if (transition.Priority > bestPriority)
                {
                    continue;
                }

                candidates.Add((target, WeightOf(transition, target)));
            }

            if (candidates.Count == 0)
            {
                return;
            }

            entity.RequestTransition(PickWeighted(candidates));
        }

        private bool IsTransitionReady(StateTransition transition)
        {
            var phases = transition.ActivePhases;
            if (phases != null && phases.Length > 0 && System.Array.IndexOf(phases, entity.CurrentPhase) < 0)
            {
                return false;
            }

            if (transition.AnimationFinish && !isAnimationFinished)
            {
                return false;
            }

            if (transition.Duration > 0f && Now - startTime < transition.Duration)
            {
                return false;
            }

            return CheckConditions(transition);
        }

        /// <summary>
        /// Conditions are read in order; each one's LogicalOperator joins it to the next, so
        /// A(Or), B(And), C means (A or B) and C. No conditions hold trivially.
        /// </summary>
        private bool CheckConditions(StateTransition transition)
        {
            if (transition.Condition == null || transition.Condition.Count == 0)
            {
                return true;
            }

            bool? result = null;
            var join = LogicalOperator.And;
            foreach (var pair in transition.Condition)
            {
                bool value = CheckCondition(pair.Key, pair.Value.ExpectedValue);
                result = result == null ? value : join == LogicalOperator.And ? result.Value && value : result.Value || value;
                join = pair.Value.LogicalOperator;
            }

            return result ?? true;
        }

        /// <summary>
        /// The transition's weight, adjusted by this state's table for the target and by the
        /// target's table for this state; never below 0.
        /// </summary>
        private int WeightOf(StateTransition transition, State target)
        {
            int weight = transition.Weight;
            var own = TransitionData;
            if (own && own.TargetStateWeightAdjustments != null &&
                own.TargetStateWeightAdjustments.TryGetValue(target.StateType, out int toTarget))
            {
                weight += toTarget;
            }

            var theirs = target.TransitionData;
            if (theirs && theirs.CurrentStateWeightAdjustments != null &&
                theirs.CurrentStateWeightAdjustments.TryGetValue(StateType, out int fromCurrent))
            {
                weight += fromCurrent;
            }

            return Mathf.Max(0, weight);
        }

        private static State PickWeighted(List<(State target, int weight)> candidates)
        {
            int total = 0;
            foreach (var candidate in candidates) total += candidate.weight;
            if (total <= 0)
            {
                return candidates[Random.Range(0, candidates.Count)].target;
            }

            int roll = Random.Range(0, total);
            foreach (var candidate in candidates)
            {
                if (roll < candidate.weight) return candidate.target;
                roll -= candidate.weight;
            }

            return candidates[candidates.Count - 1].target;
        }

        private void PlayAnimation()
        {
            if (!stateData) return;

            var clip = stateData.UsePhaseAnimationClips && stateData.AnimationClips is { Length: > 0 }
                ? stateData.GetCurrentAnimationClip(entity.CurrentPhase)
                : stateData.AnimationClip;
            var animator = core.RootAnim;
            if (clip && animator)
            {
                animator.Play(clip.name, 0, 0f);
            }
        }
    }
}
