/*
 * Lets one enemy drop to a lower activity level while it sits idle and undisturbed, and returns it
 * to full activity as soon as any safety condition fails. Configure checks eligibility, sets up an
 * ActivityAgent with a policy and callbacks, and installs the adapter as the entity's activity
 * gate. The agent asks AllowedLevel for the ceiling and reports changes through ApplyLevel. At the
 * sleeping level the root animator is fully culled until Wake restores it.
 */
using System;
using DALROVO.CoreSystem;
using UnityEngine;
using TelnoLio.Activity;
using TelnoLio.Activity.Unity;
using EntitySpawnType = DALROVO.FSMSystem.EntitySpawnType;
using POBStateDataSO = DALROVO.FSMSystem.StateDataSO;
using POBStateType = DALROVO.FSMSystem.StateType;

namespace DALROVO.Activity
{
    public sealed class POBEntityActivityAdapter : MonoBehaviour, IActivityGate
    {
        /// <summary>
        /// lastDamage starts at negative infinity, so the one-second damage cooldown passes until a
        /// hit is recorded.
        /// </summary>
        private global::Entity entity; private POBActivityWorld world; private ActivityAgent agent; private double lastDamage = double.NegativeInfinity;
        private bool idleSupported; private Animator heldAnimator; private AnimatorCullingMode previousCulling; private bool holdsAnimator;
        public int DecisionTicks { get; private set; } public int SuppressedDecisionTicks { get; private set; }
        public ActivityLevel Level
        {
            get { EnsureSafe(); return agent ? agent.Level : ActivityLevel.Active; }
        }
        public bool Configure(global::Entity owner, POBActivityWorld ownerWorld)
        {
            // Earlier setup is undone first, so reconfiguring never leaves a culled animator or a
            // stale gate on the previous entity.
            Wake();
            if (entity) entity.ClearActivityGate(this);

            entity = owner; world = ownerWorld; lastDamage = double.NegativeInfinity; DecisionTicks = SuppressedDecisionTicks = 0;
            idleSupported = SupportsIdle(owner);
            if (!idleSupported)
            {
                // An agent left from an earlier configuration is turned off so it stops changing
                // levels.
                if (agent) agent.enabled = false;
                return false;
            }
            agent = GetComponent<ActivityAgent>();
            if (!agent) agent = gameObject.AddComponent<ActivityAgent>();
            // The full-activity distance is never shorter than the larger of the two aggro ranges.
            float fullDistance = Mathf.Max(owner.entityData.MaxAgroDistance, owner.entityData.BackAgroDistance);
            // An invalid policy raises ArgumentException; it is logged and Configure reports
            // failure.
            try { agent.Configure(world.Driver, world.Profile.CreatePolicy(fullDistance), GameplayTime, AllowedLevel, ApplyLevel); }
            catch (ArgumentException exception) { Debug.LogException(exception, this); return false; }
            // If the entity rejects the gate, the agent is disabled so levels never change without
            // it.
            if (!entity.TrySetActivityGate(this, this)) { agent.enabled = false; return false; }
            agent.enabled = true; return true;
        }
        public static bool SupportsIdle(global::Entity owner)
        {
            // Only non-anchor spawns with no cards, no abilities and no idle component data
            // qualify, and they need an idle state.
            if (!owner || !owner.entityData || owner.entityData.SpawnType == EntitySpawnType.ANCHOR || owner.entityData.CardData == null || owner.entityData.AbilityData == null || owner.entityData.CardData.Count > 0 || owner.entityData.AbilityData.Count > 0 || owner.Data == null || !owner.Data.TryGetValue(POBStateType.Idle, out POBStateDataSO idle) || !idle || idle.ComponentData == null || idle.ComponentData.Count > 0) return false;
            if (idle.UsePhaseAnimationClips && (idle.AnimationClips == null || idle.AnimationClips.Length == 0)) return false;
            // A clip with animation events is rejected, because a fully culled animator would not
            // fire them.
            var clip = idle.CurrentAnimationClip; return clip && clip.events.Length == 0;
        }
        private bool IsSafe()
        {
            // Every condition must hold: an idle enemy during gameplay with no target, no buffs,
            // not broken, alive, speed below 0.01, and at least one second since the last damage.
            return idleSupported && entity && entity.Core && entity.Core.gameObject.activeInHierarchy && entity.Stats && entity.BuffReceiver && entity.Movement && world && world.IsOptimizationActive && isActiveAndEnabled && GameManager.CurrentGameState == GameState.Gameplay && entity.Core.EntityType == EntityType.Enemy && entity.IsCurrentState(POBStateType.Idle) && !entity.Core.CurrentTarget && entity.BuffReceiver.Buffs.Count == 0 && !entity.Stats.IsBreak && entity.Stats.Health.CurrentValue > 0f && entity.Movement.RB && entity.Movement.RB.velocity.sqrMagnitude < .0001f && GameplayClock.Realtime.Now - lastDamage >= 1d;
        }
        private ActivityLevel AllowedLevel()
        {
            if (!IsSafe()) return ActivityLevel.Active;
            // Only a rigidbody the physics engine reports as sleeping allows the deepest level.
            return entity.Movement.RB.IsSleeping() ? ActivityLevel.Rigidbody2DSleeping : ActivityLevel.Rigidbody2DAwake;
        }
        /// <summary>
        /// Checks on each read, so a lowered entity is woken the moment a condition breaks, without
        /// waiting for the agent.
        /// </summary>
        private void EnsureSafe() { if (agent && agent.Level != ActivityLevel.Active && !IsSafe()) Wake(); }
        /// <summary>
        /// Without an agent every tick is granted; the counters split granted and suppressed
        /// decisions.
        /// </summary>
        public bool TakeDecisionTick(double gameplayTime) { EnsureSafe(); bool result = !agent || agent.TakeDecisionTick(gameplayTime); if (result) DecisionTicks++; else SuppressedDecisionTicks++; return result; }
        public void NotifyDamage() { lastDamage = GameplayClock.Realtime.Now; Wake(); }
        public void Wake() { if (agent) agent.Wake(); RestoreAnimator(); }
        private void ApplyLevel(ActivityLevel level)
        {
            if (level != ActivityLevel.Rigidbody2DSleeping) { RestoreAnimator(); return; }
            // holdsAnimator prevents repeat calls from overwriting the saved culling mode with
            // CullCompletely.
            if (!entity || !entity.Core.RootAnim || holdsAnimator) return;
            heldAnimator = entity.Core.RootAnim; previousCulling = heldAnimator.cullingMode; heldAnimator.cullingMode = AnimatorCullingMode.CullCompletely; holdsAnimator = true;
        }
        private void RestoreAnimator()
        {
            // The saved mode is written back only if nothing else changed the culling mode in the
            // meantime.
            if (holdsAnimator && heldAnimator && heldAnimator.cullingMode == AnimatorCullingMode.CullCompletely) heldAnimator.cullingMode = previousCulling;
            holdsAnimator = false; heldAnimator = null;
        }
        /// <summary>
        /// Wakes the entity and releases the gate, so a disabled adapter never keeps the entity
        /// reduced.
        /// </summary>
        private void OnDisable() { Wake(); if (entity) entity.ClearActivityGate(this); }
        /// <summary>
        /// Uses the core's domain time, or zero once the entity is gone.
        /// </summary>
        private double GameplayTime() => entity ? entity.Core.DomainTime : 0f;
    }
}
