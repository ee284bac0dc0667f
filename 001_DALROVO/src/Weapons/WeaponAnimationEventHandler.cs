using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Weapons
{
    /// <summary>
    /// Sits next to a weapon's Animator and turns the attack clip's animation events into C#
    /// events for the weapon and its components. It also lets a callback wait for the attack
    /// action of the attack that is playing.
    /// </summary>
    public class WeaponAnimationEventHandler : MonoBehaviour
    {
        public event Action OnFinish;
        public event Action OnAttackAction;
        public event Action OnFinishAttackAction;
        public event Action OnEnableInterrupt;
        public event Action OnEnableDashInterrupt;
        public event Action OnMinHold;
        public event Action OnFlip;
        public event Action OnDissolveWeapon;
        public event Action<bool> OnSetFlipActive;
        public event Action<bool> OnMovement;
        public event Action<bool> OnFeedBacks;
        public event Action<bool> OnTeleport;
        public event Action<bool> OnSetOptionalSpriteActive;
        public event Action<AttackPhases> OnEnterAttackPhase;

        private readonly List<Func<bool>> afterAttackAction = new();
        // Between the Anticipation phase and the action frame an attack action is still to come.
        private bool attackActionPending;

        /// <summary>
        /// Queues <paramref name="callback"/> to run right after the next attack action frame
        /// when the playing attack has not reached it yet, and returns true; returns false (and
        /// queues nothing) otherwise.
        /// </summary>
        public bool TryRunAfterCurrentAttackAction(Func<bool> callback)
        {
            if (callback == null || !attackActionPending || !isActiveAndEnabled)
            {
                return false;
            }

            afterAttackAction.Add(callback);
            return true;
        }

        #region Animation event callbacks

        public void AnimationFinishTrigger()
        {
            attackActionPending = false;
            afterAttackAction.Clear();
            OnFinish?.Invoke();
        }

        public void AttackActionTrigger()
        {
            attackActionPending = false;
            OnAttackAction?.Invoke();
            if (afterAttackAction.Count == 0)
            {
                return;
            }

            var callbacks = afterAttackAction.ToArray();
            afterAttackAction.Clear();
            foreach (var callback in callbacks)
            {
                callback();
            }
        }

        public void FinishAttackActionTrigger() => OnFinishAttackAction?.Invoke();
        public void EnableInterrupt() => OnEnableInterrupt?.Invoke();
        public void EnableDashInterrupt() => OnEnableDashInterrupt?.Invoke();
        public void MinHoldPassed() => OnMinHold?.Invoke();
        public void FlipTrigger() => OnFlip?.Invoke();
        public void DissolveWeapon() => OnDissolveWeapon?.Invoke();
        public void SetFlipActive(bool value) => OnSetFlipActive?.Invoke(value);
        public void SetMovement(bool value) => OnMovement?.Invoke(value);
        public void SetFeedBacks(bool value) => OnFeedBacks?.Invoke(value);
        public void SetTeleport(bool value) => OnTeleport?.Invoke(value);
        public void SetOptionalSpriteActive(bool value) => OnSetOptionalSpriteActive?.Invoke(value);

        public void EnterAttackPhase(AttackPhases phase)
        {
            if (phase == AttackPhases.Anticipation)
            {
                attackActionPending = true;
            }
            else if (phase != AttackPhases.Idle && phase != AttackPhases.Action)
            {
                // Cancel, Break and Parry end the attack before its action.
                attackActionPending = false;
                afterAttackAction.Clear();
            }

            OnEnterAttackPhase?.Invoke(phase);
        }

        #endregion

        private void OnDisable()
        {
            attackActionPending = false;
            afterAttackAction.Clear();
        }
    }
}
