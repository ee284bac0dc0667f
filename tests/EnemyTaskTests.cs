/*
 * Runs a BehaviorTree whose two tasks play in order under the simulated engine loop: a move of the
 * arm to the spot over 1 s, then a turn over 0.5 s. The tree is checked midway through the move,
 * at the end of the move and after the turn. Task settings are private fields, set by reflection
 * through With.
 */
using System.Collections.Generic;
using System.Reflection;
using AI.Tasks;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class EnemyTaskTests
    {
        /// <summary>
        /// Sets each named private instance field by reflection; a name that matches no field makes
        /// GetField return null and SetValue then throws.
        /// </summary>
        private static Task With(Task task, params (string field, object value)[] fields)
        {
            foreach (var (field, value) in fields)
                task.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(task, value);
            return task;
        }

        [Fact]
        public void AnEnemyTreeMovesItsPartToTheTargetThenTurnsIt()
        {
            EngineLoop.Reset();
            var enemy = new GameObject("Enemy");
            var arm = new GameObject("Arm").transform;
            var spot = new GameObject("Spot").transform;
            spot.position = new Vector3(4f, 2f, 0f);
            var tree = enemy.AddComponent<BehaviorTree>();
            tree.Tasks.Add(With(new MoveToPosition(), ("items", new List<SharedTransform> { arm }),
                ("targets", new List<SharedTransform> { spot }), ("moveDuration", (SharedFloat)1f)));
            tree.Tasks.Add(With(new RotateOverTime(), ("objs", new List<SharedTransform> { arm }), ("waitTime", (SharedFloat)0.5f),
                ("angle", (SharedFloat)90f), ("randomAll", (SharedBool)false), ("rotationDir", (SharedInt)(-1))));

            EngineLoop.Run(0.5f);
            Assert.Equal(TaskStatus.Running, tree.ExecutionStatus);
            // At 0.5 s of the 1 s move, the arm's x lies between the start at 0 and the target at
            // 4.
            Assert.InRange(arm.position.x, 0.5f, 3.5f);
            EngineLoop.Run(0.55f);
            Assert.True(Vector3.Distance(spot.position, arm.position) < 1e-4f);
            EngineLoop.Run(0.6f);
            Assert.Equal(TaskStatus.Success, tree.ExecutionStatus);
            // A direction of -1 with 90 degrees gives -90, which eulerAngles reports as 270.
            Assert.Equal(270f, arm.eulerAngles.z, 2);
        }
    }
}
