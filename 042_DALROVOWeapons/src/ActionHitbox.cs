/*
 * Detects colliders inside a per-action box during attack actions and publishes them through two
 * subject events. An attack action event runs one overlap check. If the attack data has Continues
 * set, FixedUpdate repeats the check every physics step until the finish-action event or attack
 * exit, and a set of colliders already reported keeps any one from being reported twice. The same
 * box, with scale modifiers applied, is handed to the shadow attack replay builder.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{


    public class ActionHitbox : WeaponComponent<ActionHitboxData, HitboxData>, IShadowAttackReplayContributor
    {

        /// <summary>
        /// Colliders already reported in continuous mode. The set is cleared on attack entry and
        /// after every non-continuous check.
        /// </summary>
        readonly HashSet<Collider2D> detectedTargets = new();
        /// <summary>
        /// Reused buffer holding the colliders reported by a single check.
        /// </summary>
        readonly List<Collider2D> finalDetected = new();

        /// <summary>
        /// True while FixedUpdate should keep re-running the check.
        /// </summary>
        bool continues;

        /// <summary>
        /// Clamps the action index to the last box, so with 2 boxes a third action reuses box 1.
        /// </summary>
        int index => actionIndex < currentAttackData.HitBox.Length
            ? actionIndex
            : currentAttackData.HitBox.Length - 1;

        protected override void HandleEnable()
        {
            continues = false;
            animationEventHandler.OnAttackAction += HandleHitbox;
            animationEventHandler.OnFinishAttackAction += HandleFinish;

        }
        protected override void HandleDisable()
        {
            animationEventHandler.OnAttackAction -= HandleHitbox;
            animationEventHandler.OnFinishAttackAction -= HandleFinish;

        }

        protected override void HandleEnter()
        {
            detectedTargets.Clear();
            continues = false;
        }
        protected override void HandleExit()
        {
            continues = false;
        }

        void FixedUpdate()
        {
            if (continues)
                HandleHitbox();
        }

        private void HandleFinish()
        {
            continues = false;
        }

        private void HandleHitbox()
        {
            if (currentAttackData.HitBox.Length == 0) return;

            var hitBox = currentAttackData.HitBox[index];

            // Set before the zero-size return, so a continuous attack keeps polling even while the
            // current box is empty.
            continues = currentAttackData.Continues;

            // A zero-size rect means no detection for this action.
            if (hitBox.size == Vector2.zero)
                return;

            // Only the first `targets` entries of hits are valid for this call.
            var hits = PhysicUtilities.OverlapBox(
                VectorUtilities.PosFromOffSet(transform.position, hitBox.position, movement.FacingDirection),
                hitBox.size,
                transform.eulerAngles.z,
                collisionSenses.WhatCanDamage,
                out int targets
            );

            finalDetected.Clear();

            for (int i = 0; i < targets; i++)
            {
                var hit = hits[i];

                // Non-continuous checks report every overlapping collider each time.
                if (!continues)
                {
                    finalDetected.Add(hit);
                    continue;
                }


                if (!detectedTargets.Contains(hit))
                {
                    detectedTargets.Add(hit);
                    finalDetected.Add(hit);
                }
            }

            if (finalDetected.Count > 0)
            {
                SubjectEvent<WeaponHitBoxDetectedEvent, Weapon, List<Collider2D>>.Trigger(weapon, finalDetected);
                SubjectEvent<WeaponRuntimeHitBoxDetectedEvent, IWeaponRuntime, WeaponHitBoxContext>.Trigger(
                    weapon,
                    new WeaponHitBoxContext(weapon, finalDetected));
            }

            // Clearing here lets the next discrete action hit the same colliders again.
            if (!continues)
                detectedTargets.Clear();
        }

        public void ContributeShadowAttackReplay(ShadowAttackReplayBuilder builder)
        {
            if (currentAttackData?.HitBox == null || currentAttackData.HitBox.Length == 0)
                return;

            // The replay gets the box with the weapon's scale modifiers applied, along with the
            // Continues flag.
            var hitBox = WeaponRuntimeEventBridge.ApplyScaleModifiers(weapon, currentAttackData.HitBox[index]);
            builder.AddDirectHitboxes(new[] { hitBox });
            builder.SetDirectHitboxContinues(currentAttackData.Continues);
        }

    }

    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class ActionHitboxData : WeaponComponentData<HitboxData>
    {
        public override Type GetDependencyType() => typeof(ActionHitbox);
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class HitboxData : AttackData
    {

        [field: SerializeField] public bool Debug { get; private set; }
        [field: SerializeField] public bool Continues { get; private set; }
        public Rect[] HitBox = new Rect[0];


    }
}
