/*
 * Covers two parts of the world activity system. In the first, an enemy agent driven by the world
 * driver moves between Active, Rigidbody2DSleeping and Frozen as its distance to the observer
 * changes. Demotion waits out a delay, while waking happens on the next tick. Each level change is
 * passed to the apply callback, and the level decides how often the agent may take decisions. In
 * the second, the driver's work queue runs a limited number of jobs per frame, in priority order,
 * after the frame's updates.
 */
using System;
using System.Collections.Generic;
using DALROVO.Activity;
using TelnoLio.Activity;
using TelnoLio.Activity.Unity;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldActivityTests
    {
        [Fact]
        public void EnemiesFarFromThePlayerSlowThenFreezeAfterADelayAndWakeAtOnceNearHim()
        {
            EngineLoop.Reset();
            var driver = new GameObject("World").AddComponent<ActivityWorldDriver>();
            var player = new GameObject("Player").AddComponent<ActivityObserver>();
            player.InfluenceRadius = 5f;
            // The observer's radius of 5 is added to the profile's active range, so the enemy
            // stays Active up to 20 + 5 = 25.
            player.Configure(driver);
            var enemy = new GameObject("Enemy").AddComponent<ActivityAgent>();
            var applied = new List<ActivityLevel>();
            // The default profile: active within 20 (+5 of the player's radius), frozen beyond 48, 6 of hysteresis, 0.5 s delay.
            var policy = ScriptableObject.CreateInstance<POBActivityProfile>().CreatePolicy(10f);
            // The last argument records every level the agent applies. The starting Active level
            // is never applied, so it never appears in the list.
            enemy.Configure(driver, policy, () => Time.time, () => ActivityLevel.Frozen, applied.Add);

            enemy.transform.position = new Vector3(35f, 0f);
            // At 35 the enemy is past 25, but after 0.3 s the 0.5 s delay has not run out, so it
            // is still Active. By 0.6 s in total it has dropped to the reduced level.
            EngineLoop.Run(0.3f);
            Assert.Equal(ActivityLevel.Active, enemy.Level);
            EngineLoop.Run(0.3f);
            Assert.Equal(ActivityLevel.Rigidbody2DSleeping, enemy.Level);
            // A reduced agent decides once every 0.2 s of gameplay time; a frozen one never.
            Assert.Equal((true, false, true), (enemy.TakeDecisionTick(10), enemy.TakeDecisionTick(10.1), enemy.TakeDecisionTick(10.25)));

            enemy.transform.position = new Vector3(60f, 0f);
            // At 60 the enemy is beyond the frozen range. The same delay applies, so a 0.6 s run
            // is enough to freeze it.
            EngineLoop.Run(0.6f);
            Assert.Equal(ActivityLevel.Frozen, enemy.Level);
            Assert.False(enemy.TakeDecisionTick(20));
            enemy.transform.position = new Vector3(50f, 0f);
            EngineLoop.Tick();
            // At 50 the enemy is only a little inside the freeze range, and hysteresis keeps it
            // Frozen. At 45 it is far enough back in to wake on a single tick.
            Assert.Equal(ActivityLevel.Frozen, enemy.Level);
            enemy.transform.position = new Vector3(45f, 0f);
            EngineLoop.Tick();
            Assert.Equal(ActivityLevel.Rigidbody2DSleeping, enemy.Level);
            enemy.transform.position = new Vector3(20f, 0f);
            EngineLoop.Tick();
            // The list holds only real changes, in order. The enemy goes from reduced to frozen
            // and back to reduced, then to Active once 20 is inside the range of 25.
            Assert.Equal(new[] { ActivityLevel.Rigidbody2DSleeping, ActivityLevel.Frozen, ActivityLevel.Rigidbody2DSleeping, ActivityLevel.Active }, applied);

        }

        [Fact]
        public void TheWorkQueueRunsAfterTheFramesUpdatesByPriorityWithinTheFramesLimit()
        {
            EngineLoop.Reset();
            var driver = new GameObject("World").AddComponent<ActivityWorldDriver>();
            // With a limit of 2 jobs per frame, the four jobs below need more than one tick.
            driver.MaxCreationsPerFrame = 2;
            var ran = new List<string>();
            var ready = false;
            // Enqueue returns true for a new key; a second "a" is refused with false, and its
            // action never runs.
            Assert.True(driver.Work.Enqueue("a", () => ran.Add("a")));
            driver.Work.Enqueue("b", () => ran.Add("b"), priority: 5);
            // Job "c" has a readiness check; while that returns false, the job stays in the queue
            // and is skipped.
            driver.Work.Enqueue("c", () => ran.Add("c"), () => ready);
            // The job's exception is passed to onFailure, so the test sees its message and the
            // tick carries on.
            driver.Work.Enqueue("d", () => throw new InvalidOperationException("broken"), onFailure: e => ran.Add(e.Message));
            Assert.False(driver.Work.Enqueue("a", () => ran.Add("again")));

            EngineLoop.Tick();
            // Frame 1 runs "b" first because of its priority of 5, then "a". That uses up the
            // limit of 2, so "d" waits for the next frame.
            Assert.Equal(new[] { "b", "a" }, ran);
            EngineLoop.Tick();
            Assert.Equal(new[] { "b", "a", "broken" }, ran);
            ready = true;
            EngineLoop.Tick();
            Assert.Equal(new[] { "b", "a", "broken", "c" }, ran);
            Assert.Equal(0, driver.Work.Count);
        }
    }
}
