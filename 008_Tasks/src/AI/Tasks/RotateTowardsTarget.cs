/*
 * Behavior tree action that, on every tick, turns each listed transform in the 2D plane relative
 * to a target, using the player when no target is set. It succeeds after a rotate time measured on
 * the owner's gameplay clock.
 */
using System.Collections.Generic;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using DALROVO.CoreSystem;

using UnityEngine;

namespace AI.Tasks
{
    public class RotateTowardsTarget : EnemyAction
    {
        [SerializeField] SharedFloat rotatateTime;
        [SerializeField] bool randomTime;
        [SerializeField] List<SharedTransform> rotateTransforms;
        [SerializeField] SharedTransform targetTransform;
    
        Vector2 rawAttackDirection;
        float angle;
        float timer;

        public override void OnStart()
        {
            timer = OwnerGameplayClock.Now;
        }
    
        public override TaskStatus OnUpdate()
        {
            if (rotateTransforms == null)
                return TaskStatus.Failure;

            if (!targetTransform.Value)
            {
                targetTransform = player;
            }
        
            foreach (SharedTransform rotateTransform in rotateTransforms)
            {
                rawAttackDirection = rotateTransform.Value.position - targetTransform.Value.position;
                // The direction runs from the target to the rotator, and SignedAngle measures it
                // from +X. Subtracting 90 points the local up axis along it, away from the target.
                // For example, a rotator at (1,0) with the target at the origin gives angle 0 and
                // a Z rotation of -90, so up faces (1,0).
                angle = Vector2.SignedAngle(Vector2.right, rawAttackDirection);
                rotateTransform.Value.rotation = Quaternion.Euler(0, 0, angle-90);
            }

            // With randomTime, a new time is drawn on every tick, so the point at which the task
            // finishes can shift from tick to tick.
            float time = randomTime ? RandomTime(rotatateTime.Value) : rotatateTime.Value;
            
            return OwnerGameplayClock.Now - timer >= time ? TaskStatus.Success : TaskStatus.Running;
        }
    
    
    }
}
