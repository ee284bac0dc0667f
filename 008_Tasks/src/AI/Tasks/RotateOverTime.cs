/*
 * Behavior tree action that activates each listed transform and spins it about its local Z axis by
 * an angle over waitTime. The rotation uses tweens driven by the owner's gameplay clock. OnStart
 * builds one additive rotation tween per object, OnUpdate succeeds once waitTime has elapsed on
 * that clock, and OnEnd kills any tweens still running.
 */
using System.Collections.Generic;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using DALROVO.CoreSystem;
using DG.Tweening;

using UnityEngine;
using UnityEngine.Serialization;

namespace AI.Tasks
{
    public class RotateOverTime : EnemyAction
    {
        readonly List<Tween> rotateTweens = new();
        [SerializeField] List<SharedTransform> objs;  //Edit this in the inspector, Do not assign any values in script
        [SerializeField] SharedFloat waitTime;
        [SerializeField] SharedFloat angle;
        [SerializeField] SharedBool randomAll;
        [SerializeField] SharedInt rotationDir;
        float timer;
        Vector3 workSpace;
    
        public override void OnStart()
        {
            timer = OwnerGameplayClock.Now;
            rotateTweens.Clear();
            foreach (SharedTransform obj in objs)
            {
                obj.Value.gameObject.SetActive(true);
                if (randomAll.Value)
                {
                    // In random mode each object gets a new direction, written back into the
                    // shared rotationDir variable. It also gets an angle between angle/1.5 and
                    // angle*1.5, so an angle of 90 gives a range of 60 to 135.
                    rotationDir.SetValue(Random.Range(0, 2) == 0 ? 1 : -1);
                    workSpace.Set(0, 0, Random.Range((angle.Value) / 1.5f,
                        (angle.Value) * 1.5f));
                }
                else
                {
                    workSpace.Set(0, 0, angle.Value);
                }

                // LocalAxisAdd adds to the current local rotation, so repeated runs keep turning
                // instead of returning to a fixed angle. Multiplying by rotationDir flips the sign
                // and reverses the direction of the turn.
                rotateTweens.Add(GameplayClockBinding.LocalRotate(obj.Value, rotationDir.Value * workSpace, waitTime.Value,
                    OwnerGameplayClock,RotateMode.LocalAxisAdd));
            }
        }

        public override TaskStatus OnUpdate()
        {
            if (objs == null) return TaskStatus.Failure;
            return OwnerGameplayClock.Now - timer >= waitTime.Value ? TaskStatus.Success : TaskStatus.Running;
        }

        public override void OnEnd()
        {
            foreach (Tween tween in rotateTweens)
            {
                tween?.Kill();
            }
            rotateTweens.Clear();
        }
    }
}
