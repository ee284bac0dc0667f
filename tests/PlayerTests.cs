using System.Collections.Generic;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PlayerTests
    {
        // Sets serialized fields as a prefab would, by name or by the property's backing field.
        private static T Set<T>(T target, params (string field, object value)[] fields)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (var (field, value) in fields)
            {
                FieldInfo info = null;
                for (var type = target.GetType(); info == null && type != null; type = type.BaseType)
                    info = type.GetField(field, all) ?? type.GetField("<" + field + ">k__BackingField", all);
                (info ?? throw new System.MissingFieldException(field)).SetValue(target, value);
            }
            return target;
        }

        // The player as its prefab is built: a tagged root, its Core child with the stats and
        // receivers, a sprite; the Player component wakes last and finds them.
        private static Player Hero(params (StatType type, float value)[] baseStats)
        {
            EngineLoop.Reset();
            var root = new GameObject("Player") { tag = "Player" };
            root.SetActive(false);
            var body = new GameObject("Core");
            body.transform.SetParent(root.transform);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(body.transform);
            body.AddComponent<Core>();
            var data = ScriptableObject.CreateInstance<StatsData>();
            foreach (var (type, value) in baseStats) data.BaseStats[type] = value;
            Set(body.AddComponent<Stats>(), ("baseData", data));
            body.AddComponent<DamageReceiver>();
            body.AddComponent<BuffReceiver>();
            var player = root.AddComponent<Player>();
            root.SetActive(true);
            return player;
        }

        [Fact]
        public void ConsoleCheatsRaiseAndHealThePlayersStatsAndEachClearRemovesOnlyItsOwnModifiers()
        {
            var stats = Hero((StatType.Health, 100), (StatType.BloodEnergy, 50), (StatType.Shield, 10), (StatType.Poise, 20)).Stats;
            QFSW.QC.QuantumConsoleProcessor.GenerateCommandTable();
            (float, float) Health() => (stats.Health.CurrentValue, stats.Health.MaxValue);
            stats.DecreaseCurrent(StatType.Health, 70);
            Start.Program.Execute("SetYueHealth 20");
            Assert.Equal((50f, 100f), Health());
            Start.Program.Execute("HealYue");
            Assert.Equal((100f, 100f), Health());
            Assert.Equal(50f, stats.BloodEnergy.CurrentValue);

            Start.Program.Execute("GodMode true 9");
            Assert.Equal((1000f, 1000f), Health());
            Assert.Equal((500f, 500f), (stats.BloodEnergy.CurrentValue, stats.BloodEnergy.MaxValue));
            Assert.Equal(200f, stats.GetMax(StatType.Poise));
            Start.Program.Execute("AddStat Health 1");
            Assert.Equal(2000f, stats.Health.MaxValue);
            Start.Program.Execute("ClearConsoleStats");
            Assert.Equal(1000f, stats.Health.MaxValue);
            Start.Program.Execute("AddStat Health 50 Flat");
            Start.Program.Execute("GodMode false");
            Assert.Equal((150f, 150f), Health());
            Start.Program.Execute("ClearConsoleStats");
            Assert.Equal((100f, 100f), Health());
        }
    }
}
