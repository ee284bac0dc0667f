/*
 * Behavior tree action that plays the assigned MMF_Player feedbacks when it starts, doing nothing
 * when none is assigned.
 */
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using MoreMountains.Feedbacks;

using UnityEngine;

namespace AI.Tasks
{
    public class PlayFeedBacks : EnemyAction
    {
        [SerializeField] MMF_Player feedBacks;

        public override void OnStart()
        {
            base.OnStart();
            feedBacks?.PlayFeedbacks();
        }
    }
}
