/*
 * Checks that class-growth grants stop once the counter buff's stack cap is reached, and that
 * offers drop options that are taken, repeated or unregistered. Buffs are registered by writing
 * straight into the private static buffByType table of POBAssets. A Core carrying Stats,
 * DamageReceiver and BuffReceiver stands in for the player. The finally block removes the
 * registered types and resets the engine loop, so other tests do not see them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // Class growth: entitlements are stacks of the tier's counter buff; an offer is two options not yet taken.
    public class ClassGrowthTests
    {
        /// <summary>
        /// Sets the type through DialogueTests.Set and writes MaxStacks into the private baseStats
        /// dictionary by reflection, before InitMod is called on the finished data.
        /// </summary>
        private static BuffData Buff(BuffType type, float maxStacks)
        {
            var buff = Set(ScriptableObject.CreateInstance<BuffData>(), "BuffType", type);
            ((Dictionary<BuffStatType, float>)typeof(BuffData).GetField("baseStats", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(buff))[BuffStatType.MaxStacks] = maxStacks;
            buff.InitMod();
            return buff;
        }

        [Fact]
        public void EntitlementsStopAtTheCounterMaximumAndOffersSkipTakenAndUnknownOptions()
        {
            EngineLoop.Reset();
            ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
            var byType = (Dictionary<BuffType, BuffData>)typeof(POBAssets).GetField("buffByType", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var (counter, unknown, a, b, c) = ((BuffType)9001, (BuffType)9002, (BuffType)9003, (BuffType)9004, (BuffType)9005);
            // A cap of 2.9 allows two grants and refuses the third, so the fractional cap acts as
            // 2.
            byType[counter] = Buff(counter, 2.9f);
            foreach (var option in new[] { a, b, c }) byType[option] = Buff(option, 0f);
            var hero = new GameObject("Hero");
            var body = new GameObject("Core");
            body.transform.SetParent(hero.transform);
            // Unity defers Awake on an inactive object, so the four components only wake at
            // SetActive(true), once all of them exist.
            body.SetActive(false);
            var core = body.AddComponent<Core>();
            body.AddComponent<Stats>();
            body.AddComponent<DamageReceiver>();
            body.AddComponent<BuffReceiver>();
            body.SetActive(true);
            try
            {
                // Option a was registered with MaxStacks 0, yet its configured maximum reads as 1.
                Assert.Equal(1, ClassGrowthSelectionService.GetConfiguredMaxStacks(a));
                Assert.True(ClassGrowthSelectionService.TryGrantEntitlement(core, counter));
                Assert.True(ClassGrowthSelectionService.TryGrantEntitlement(core, counter));
                Assert.False(ClassGrowthSelectionService.TryGrantEntitlement(core, counter));
                Assert.Equal(2, ClassGrowthSelectionService.GetCurrentStacks(core, counter));
                // unknown was never put into buffByType, so granting it is refused.
                Assert.False(ClassGrowthSelectionService.TryGrantEntitlement(core, unknown));

                var rng = new System.Random(7);
                bool Known(BuffType option) => ClassGrowthSelectionService.TryGetOptionData(option, out _);
                // Twenty draws from the seeded generator must all give the same pair. b is taken,
                // unknown fails Known and the repeated a counts once, which leaves exactly a and
                // c.
                for (int i = 0; i < 20; i++)
                    Assert.Equal(new[] { a, c }, ClassGrowthSelectionService.SelectCandidates(new[] { a, a, b, unknown, c }, new HashSet<BuffType> { b }, 2, rng, Known).OrderBy(o => o));
                // Only a is left after filtering, one short of the two requested, so no offer is
                // made at all.
                Assert.Empty(ClassGrowthSelectionService.SelectCandidates(new[] { a, b, unknown }, new HashSet<BuffType> { b }, 2, rng, Known));
            }
            finally
            {
                foreach (var type in new[] { counter, a, b, c }) byType.Remove(type);
                EngineLoop.Reset();
            }
        }
    }
}
