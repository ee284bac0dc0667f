/*
 * Behavior tree action that lunges the item transform to a target's position while its damage
 * trigger is armed. OnAwake caches the Core and DamageTrigger found under the item. OnStart
 * resolves the target, falling back to the player, enables the collider and starts an eased move
 * tween. OnUpdate reports Failure if setup failed and Success once the tween completes, and OnEnd
 * disables the trigger and kills the tween.
 */
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using DALROVO.CoreSystem;
using DALROVO.Utilities;

using DG.Tweening;
using UnityEngine;

using Core = DALROVO.CoreSystem.Core;

namespace AI.Tasks
{
    public class SetVelocity : EnemyAction
    {
        [SerializeField] private SharedTransform item;
        [SerializeField] private SharedTransform target;
        [SerializeField] private SharedDamageInfo damageInfo;

        /// <summary>
        /// The lunge lasts a fixed 0.7 seconds. The field is not serialized, so it can't be changed
        /// in the inspector.
        /// </summary>
        readonly SharedFloat moveTime = new() { Value = 0.7f };

        Vector2 workspace;
        Vector3 attackPos;
        Rigidbody2D rb;
        float finalSpeed;
        Tween moveTween;
        float startTime;
        Core core;
        bool failedToStart;
        DamageTrigger damageTrigger;

        public override void OnAwake()
        {
            base.OnAwake();

            var self = item != null ? item.Value : null;
            if (!self)
                return;

            core = self.GetComponentInChildren<Core>();
            damageTrigger = self.GetComponentInChildren<DamageTrigger>();
        }

        public override void OnStart()
        {
            failedToStart = false;

            var self = item != null ? item.Value : null;
            // Any missing piece sets failedToStart, so the next OnUpdate returns Failure instead
            // of Running.
            if (!self || !TryResolveTarget(out Transform targetTr) || !core || !damageTrigger)
            {
                failedToStart = true;
                return;
            }

            // The Core is passed as both of the first two arguments, and the default DamageInfo
            // value is used when damageInfo is unset.
            damageTrigger.EnableCollider(core, core, damageInfo?.Value ?? default);

            // Auto-kill is turned off so the tween object stays valid after it finishes and
            // OnUpdate can still query IsComplete. OnEnd kills it explicitly.
            moveTween = GameplayClockBinding
                .Move(self, targetTr.position, moveTime.Value, OwnerGameplayClock)
                .SetEase(Ease.InSine)
                .SetAutoKill(false);
        }

        public override TaskStatus OnUpdate()
        {
            if (failedToStart || moveTween == null)
                return TaskStatus.Failure;

            return moveTween.IsComplete() ? TaskStatus.Success : TaskStatus.Running;
        }

        public override void OnEnd()
        {
            damageTrigger?.Disable();
            moveTween?.Kill();
            moveTween = null;
            failedToStart = false;
        }

        bool TryResolveTarget(out Transform targetTransform)
        {
            targetTransform = target != null ? target.Value : null;
            if (targetTransform)
                return true;

            if (!TryResolvePlayer(out targetTransform))
                return false;

            // A player found here is assigned to target, so later runs take the first branch
            // without looking it up again.
            target = targetTransform;
            return true;
        }
    }
}
