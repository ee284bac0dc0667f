/*
 * Behavior tree action that tweens one or more transforms to target positions on the owner's
 * gameplay clock and succeeds once the chosen duration has passed. OnStart picks the duration,
 * filters the target list and starts Move tweens, plus Rotate tweens when resetRotation is set,
 * storing them in activeTweens. OnUpdate checks only elapsed clock time, not tween completion.
 * OnEnd kills whatever tweens were started. When no targets are configured, the player transform
 * is the destination.
 */
using System.Collections.Generic;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using DALROVO.CoreSystem;
using DG.Tweening;
using UnityEngine;

namespace AI.Tasks
{
    public class MoveToPosition : EnemyAction
    {
        [SerializeField] List<SharedTransform> items;
        [SerializeField] List<SharedTransform> targets;
        [SerializeField] SharedFloat moveDuration;
        [SerializeField] bool randomDuration;
        [SerializeField] bool allRandom;
        [SerializeField] bool resetRotation;

        /// <summary>
        /// Tweens started in OnStart are kept here so OnEnd can kill them if the task ends before
        /// they finish.
        /// </summary>
        readonly List<Tween> activeTweens = new();
        /// <summary>
        /// Working copy of the non-null targets. The all-random branch removes each picked entry,
        /// so no two items share a target.
        /// </summary>
        readonly List<Transform> tempTargets = new();
        float startTime;
        float duration;

        public override void OnStart()
        {
            // The start time and duration are set before the empty-items return, so with no items
            // the task still waits out the duration and then succeeds.
            startTime = OwnerGameplayClock.Now;
            duration = randomDuration ? RandomTime(moveDuration.Value) : moveDuration.Value;

            if (items == null || items.Count == 0)
                return;

            activeTweens.Clear();
            tempTargets.Clear();

            if (targets != null)
            {
                foreach (var target in targets)
                {
                    if (target?.Value)
                        tempTargets.Add(target.Value);
                }
            }

            // This is decided from the configured list, not the filtered one. If targets exist but
            // are all null, tempTargets is empty and no tweens start.
            bool noTargets = targets == null || targets.Count == 0;

            if (allRandom)
            {
                foreach (var item in items)
                {
                    if (item?.Value == null)
                        continue;

                    Transform targetTr = player;

                    if (!noTargets)
                    {
                        // This runs out when there are more items than valid targets. Every later
                        // item stays in place, while tweens already started keep running.
                        if (tempTargets.Count == 0)
                            return;

                        int idx = Random.Range(0, tempTargets.Count);
                        targetTr = tempTargets[idx];
                        tempTargets.RemoveAt(idx);
                    }

                    if (!targetTr) continue;

                    // The destination is the target's position at start, so a target that moves
                    // afterwards is not followed.
                    activeTweens.Add(GameplayClockBinding.Move(item.Value, targetTr.position, duration, OwnerGameplayClock));

                    if (resetRotation)
                    {
                        activeTweens.Add(GameplayClockBinding.Rotate(item.Value, Vector3.zero, duration, OwnerGameplayClock));
                    }
                }
            }
            else
            {
                // Without allRandom, only one randomly chosen item moves, and it goes to one
                // random target.
                int index = Random.Range(0, items.Count);
                Transform chosenSelf = items[index]?.Value;
                if (!chosenSelf) return;

                Transform chosenTarget = player;

                if (!noTargets)
                {
                    if (tempTargets.Count == 0)
                        return;

                    chosenTarget = tempTargets[Random.Range(0, tempTargets.Count)];
                }

                if (!chosenTarget) return;

                activeTweens.Add(GameplayClockBinding.Move(chosenSelf, chosenTarget.position, duration, OwnerGameplayClock));

                if (resetRotation)
                {
                    activeTweens.Add(GameplayClockBinding.Rotate(chosenSelf, Vector3.zero, duration, OwnerGameplayClock));
                }
            }
        }

        public override TaskStatus OnUpdate()
        {
            return OwnerGameplayClock.Now - startTime >= duration ? TaskStatus.Success : TaskStatus.Running;
        }

        public override void OnEnd()
        {
            foreach (Tween tween in activeTweens)
            {
                tween?.Kill();
            }
            activeTweens.Clear();
        }
    }
}
