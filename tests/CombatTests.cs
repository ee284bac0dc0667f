/*
 * Exercises combat rules end to end on entities built in code. Each test starts a fresh scene,
 * assembles a Core with Stats, DamageReceiver and BuffReceiver, then drives it through the game's
 * own entry points: SubjectEvent triggers, DamageReceiver.Damage, the inventory factories and the
 * engine loop. The helpers at the top build entities, one-ability items and resource purses, and
 * advance frames while calling each listed entity's LogicUpdate. Several tables are static and
 * shared across tests: POBAssets' buff table, the modifier managers called on assets, global
 * events and input entries. Each test that changes one of these undoes the change in a finally
 * block.
 */
using System.Collections.Generic;
using System.Reflection;
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.ConditionComponents;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Projectiles;
using DALROVO.Summon;
using DALROVO.Utilities;
using DALROVO.Utilities.Interfaces;
using DALROVO.Weapons;
using UnityEngine;
using Xunit;
using static Tests.EntityTests;
using AbilityMods = DALROVO.ModifierSystem.StatModifierManagerBase<DALROVO.AbilitySystem.AbilityDataSO, AbilityStatType>;
using AddAbility = DALROVO.SubjectEvent<DALROVO.AddAbilityEvent, DALROVO.CoreSystem.Core, DALROVO.POBItemDataSO>;
using ProjectileMods = DALROVO.ModifierSystem.StatModifierManagerBase<DALROVO.Projectiles.ProjectileDataSO, ProjectileStatType>;

namespace Tests
{
    public class CombatTests
    {
        // An entity as its prefab is built: a root, its Core child with the core components, a sprite.
        private static Core Entity(string name, params (StatType type, float value)[] baseStats)
        {
            // The Core component sits on a child of the named root object. The tests later reach
            // the root through Core.Root and switch the core's own object through hero.gameObject.
            var body = new GameObject("Core");
            body.transform.SetParent(new GameObject(name).transform);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(body.transform);
            // The body is kept inactive while components are added. Their enable-time setup then
            // runs only once, when the object is switched on at the end, after Stats has its base
            // data.
            body.SetActive(false);
            var core = body.AddComponent<Core>();
            var data = ScriptableObject.CreateInstance<StatsData>();
            // A stat that is not listed keeps whatever StatsData starts with. A type given twice
            // keeps its last value, because the indexer overwrites.
            foreach (var (type, value) in baseStats) data.BaseStats[type] = value;
            // baseData is handed over by field name through Set from EntityTests, before the
            // object is activated.
            Set(body.AddComponent<Stats>(), ("baseData", data));
            body.AddComponent<DamageReceiver>();
            body.AddComponent<BuffReceiver>();
            body.SetActive(true);
            return core;
        }

        // Frames go by while the entities' own updates run, as EntityBase drives them.
        private static void Wait(float seconds, params Core[] entities)
        {
            // Time.deltaTime is read after each tick, so t adds up the scaled length of each frame
            // that actually ran. Wait(0) runs no frame. A positive wait runs until the summed
            // deltas reach it, which can overshoot by up to one frame.
            for (var t = 0f; t < seconds; t += Time.deltaTime)
            {
                EngineLoop.Tick();
                // LogicUpdate is called by hand after every tick, and only for the entities passed
                // in. An entity left out of the list gets no update from this helper.
                foreach (var entity in entities) entity.LogicUpdate();
            }
        }

        /// <summary>
        /// Builds the modifier table that Stats and the modifier managers take: a single key mapped
        /// to a list of the given modifiers, in the order given.
        /// </summary>
        private static Dictionary<TKey, List<StatModifier>> Mods<TKey>(TKey type, params StatModifier[] modifiers) => new() { [type] = new List<StatModifier>(modifiers) };

        /// <summary>
        /// Sends a hit straight to the target's DamageReceiver. The source may be null; the damage
        /// test relies on this for unscaled, sourceless damage.
        /// </summary>
        private static void Hit(Core source, Core target, DamageType type, float amount) =>
            target.GetCoreComponent<DamageReceiver>().Damage(new DamageData(null, source, target, type, amount, 1, 0, 0, null));

        /// <summary>
        /// Raises the IncreaseResourceEvent on the core, the same way game code does. Whatever
        /// inventory registered for that core handles it.
        /// </summary>
        private static void Gain(Core core, params (ResourceType type, int amount)[] amounts) =>
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(core, Purse(amounts));

        /// <summary>
        /// A type listed twice keeps its last amount, because the indexer overwrites.
        /// </summary>
        private static Dictionary<ResourceType, int> Purse(params (ResourceType type, int amount)[] amounts)
        {
            var purse = new Dictionary<ResourceType, int>();
            foreach (var (type, amount) in amounts) purse[type] = amount;
            return purse;
        }

        // An item carrying one ability made of the given trigger, conditions and effect.
        private static POBItemDataSO Item(TriggerComponentData trigger, EffectComponentData effect, params ConditionComponentData[] conditions)
        {
            var ability = ScriptableObject.CreateInstance<AbilityDataSO>();
            ability.AddTriggerComponentData(trigger);
            foreach (var condition in conditions) ability.AddConditionComponentData(condition);
            ability.AddEffectComponentData(effect);
            var item = ScriptableObject.CreateInstance<POBItemDataSO>();
            // AbilityData is a plain list, so a test can insert entries around this ability after
            // the item is built.
            item.AbilityData.Add(ability);
            return item;
        }

        [Fact]
        public void FlatModifiersApplyBeforePercentsAndTheHealthKeepsItsFill()
        {
            Scene();
            var stats = Entity("Hero", (StatType.Health, 100), (StatType.Armor, 10), (StatType.DamageReducePercent, 0)).GetCoreComponent<Stats>();
            var ring = new object();   // a modifier source
            // Health drops to 50 of 100 before any modifier is added, so the fill that must
            // survive the later changes is one half.
            stats.DecreaseCurrent(StatType.Health, 50);
            // The flat 20 counts first even though it is listed last. 100 + 20 = 120. The two
            // PercentAdd values sum to 0.3, giving 120 * 1.3 = 156. PercentMult 0.5 then
            // multiplies by 1.5, giving 234.
            stats.AddStatModifierBatch(Mods(StatType.Health, new StatModifier(0.1f, StatModType.PercentAdd), new StatModifier(0.5f, StatModType.PercentMult),
                new StatModifier(0.2f, StatModType.PercentAdd), new StatModifier(20)), ring);
            Assert.Equal(234f, stats.Health.MaxValue, 3);   // (100 + 20) * (1 + 0.1 + 0.2) * 1.5
            Assert.Equal(117f, stats.Health.CurrentValue, 3);   // still half
            // This is a second source on top of the ring: 234 * 1.01 = 236.34. The current value
            // keeps its half: 237 / 2 = 118.5, which rounds up to 119.
            stats.AddStatModifier(Mods(StatType.Health, new StatModifier(0.01f, StatModType.PercentMult)), "amulet");
            Assert.Equal(237f, stats.Health.MaxValue);   // 236.34, rounded up
            Assert.Equal(119f, stats.Health.CurrentValue);   // half, rounded up
            // Healing far past the max leaves current capped at the max. With the ring removed
            // only the amulet's 1% remains: 100 * 1.01 = 101, and full health stays full.
            stats.IncreaseCurrent(StatType.Health, 1000);
            stats.RemoveAllModifierFromSource(ring);
            Assert.Equal(101f, stats.Health.MaxValue);
            Assert.Equal(101f, stats.Health.CurrentValue);

            // Armor may not go below 0, damage reduction may; the shield starts empty.
            stats.AddStatModifier(Mods(StatType.Armor, new StatModifier(-30)), ring);
            stats.AddStatModifier(Mods(StatType.DamageReducePercent, new StatModifier(-0.2f)), ring);
            stats.AddStatModifier(Mods(StatType.Shield, new StatModifier(40)), ring);
            // Armor would be 10 - 30 = -20. It is held at 0, while the damage reduction keeps its
            // negative value.
            Assert.Equal(0f, stats.GetMax(StatType.Armor));
            Assert.Equal(-0.2f, stats.GetMax(StatType.DamageReducePercent), 4);
            Assert.Equal(0f, stats.Shield.CurrentValue);
        }

        [Fact]
        public void AModifierThatKeepsTheMaximumKeepsTheHealth()
        {
            Scene();
            var stats = Entity("Hero", (StatType.Health, 100)).GetCoreComponent<Stats>();
            // Health is now 30 of 100. A flat 0 modifier leaves the max at 100 both when added and
            // when removed, so the fill is recomputed twice on the same max.
            stats.DecreaseCurrent(StatType.Health, 70);
            stats.AddStatModifier(Mods(StatType.Health, new StatModifier(0)), "charm");
            stats.RemoveAllModifierFromSource("charm");
            Assert.Equal(30f, stats.Health.CurrentValue);   // 30 of 100 twice, not rounded up past it
        }

        [Fact]
        public void DamageIsScaledMitigatedAbsorbedByTheShieldAndStolenBack()
        {
            Scene();
            var slime = Entity("Slime", (StatType.Health, 100), (StatType.Armor, 50), (StatType.MagicResistPercent, 0.25f), (StatType.Shield, 10));
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.AttackDamage, 10), (StatType.AbilityPower, 20), (StatType.LifeStealPercent, 0.5f));
            var (heroStats, slimeStats) = (hero.GetCoreComponent<Stats>(), slime.GetCoreComponent<Stats>());
            var seen = new List<float>();
            // Records the DamageAmount of each hit as OnDamage reports it. The event is static, so
            // the handler is removed in finally to keep other tests' hits out of this list.
            System.Action<Core, DamageData> onDamage = (target, data) => seen.Add(data.DamageAmount);
            DamageReceiver.OnDamage += onDamage;
            try
            {
                heroStats.DecreaseCurrent(StatType.Health, 60);
                slimeStats.IncreaseCurrent(StatType.Shield, 10);
                Hit(hero, slime, DamageType.Physical, 20);   // (20 + 10) * 50 / (50 + 50) = 15; the shield takes 10
                // The shield absorbs first. 15 - 10 leaves 5 for health, which goes from 100 to
                // 95.
                Assert.Equal((0f, 95f), (slimeStats.Shield.CurrentValue, slimeStats.Health.CurrentValue));
                // The hero was at 100 - 60 = 40. Half of 5 is 2.5, and 42 means 2 of it came back.
                Assert.Equal(42f, heroStats.Health.CurrentValue);   // half of the 5 that reached health, rounded
                // Fire is cut by MagicResistPercent and raised by AbilityPower, not by armor.
                // Health goes 95 - 30 = 65.
                Hit(hero, slime, DamageType.Fire, 20);   // (20 + 20) * 0.75 = 30
                slimeStats.IncreaseCurrent(StatType.Shield, 10);
                Hit(hero, slime, DamageType.True, 5);   // 5 + 20 + 10, past the shield
                Hit(null, slime, DamageType.Physical, 0.2f);   // no source: unscaled; the shield takes it
                // Health: 95 - 30 - 35 = 30, since the true hit passed the refilled shield. The
                // shield of 10 loses only the sourceless 0.2.
                Assert.Equal((9.8f, 30f), (slimeStats.Shield.CurrentValue, slimeStats.Health.CurrentValue));
                // The amounts are recorded after scaling and mitigation but before the shield. The
                // first entry is 15 even though 10 of it went to the shield.
                Assert.Equal(new[] { 15f, 30f, 35f, 0.2f }, seen);
                // Hits with a source add threat for that source, which makes the hero the slime's
                // top threat.
                Assert.Same(hero.Root.transform, AggroManager.Instance.GetTopThreat(slime.Root.transform));

                // The first true hit takes the slime from 30 to 0. The second hit is not reported.
                Hit(hero, slime, DamageType.True, 100);
                Hit(hero, slime, DamageType.True, 100);
                Assert.Equal(0f, slimeStats.Health.CurrentValue);
                Assert.Equal(5, seen.Count);   // the dead take no more hits
            }
            finally
            {
                DamageReceiver.OnDamage -= onDamage;
            }
        }

        [Fact]
        public void ResourcesClampAtTheirBoundsASpendIsAllOrNothingAndARunEndDropsRunResources()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100));
            // Registers a ResourceInventory for the hero. Remove in finally undoes this so later
            // tests' resource events do not reach it.
            var resources = InventoryFactory.Create<ResourceInventory>(hero);
            // The assertions read held after each event, so it reflects the changes the events
            // make.
            var held = resources.CurrentResources;
            try
            {
                Gain(hero, (ResourceType.Coin, 999999990), (ResourceType.Scrap, 5));
                Gain(hero, (ResourceType.Coin, 20), (ResourceType.Scrap, -9));
                // Coin stops at 999999999, since 999999990 + 20 would pass it. Scrap goes 5 - 9
                // and stops at 0 instead of going negative.
                Assert.Equal((999999999, 0), (held[ResourceType.Coin], held[ResourceType.Scrap]));
                Gain(hero, (ResourceType.Scrap, 3));
                // The spend asks for 9 coin and 3 scrap, and both are held. It returns true and
                // takes both; a spend of any type that is short takes nothing.
                Assert.True(SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Trigger(hero, Purse((ResourceType.Coin, 9), (ResourceType.Scrap, 3))));
                Assert.Equal((999999990, 0), (held[ResourceType.Coin], held[ResourceType.Scrap]));
                Gain(hero, (ResourceType.Scrap, 4));
                hero.gameObject.SetActive(false);   // the run ends: coins go, scrap stays
                // Coin is cleared when the hero's core object is disabled, while Scrap keeps its
                // 4.
                Assert.Equal((0, 4), (held[ResourceType.Coin], held[ResourceType.Scrap]));
            }
            finally
            {
                resources.Remove();
            }
        }

        [Fact]
        public void AnItemsAbilityFiresOnItsTriggerOncePerCooldownUntilTheItemIsRemoved()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.AttackDamage, 10));
            var slime = Entity("Slime", (StatType.Health, 1000));
            // The effect adds 1 coin each time the ability fires.
            var reward = new ChangeResourceData();
            reward.SourceResource[ResourceType.Coin] = 1;
            // With EnableTarget the trigger fires when the hero deals damage, not when the hero
            // takes it. The 1 second cooldown starts at zero, so the first hit fires at once.
            var ring = Item(Set(new OndamageTriggerData(), ("EnableTarget", true)), reward, Set(new CooldownConditionData(), ("CooldownDuration", 1f), ("StartWithZero", true)));
            // The item's own stat modifier gives 10 + 5 = 15 attack damage while the item is held.
            ring.StatModifiers[StatType.AttackDamage] = new List<StatModifier> { new StatModifier(5) };
            var ability = ring.AbilityData[0];
            ring.AbilityData.Insert(0, null);   // a deleted ability reference, which adding skips
            // PercentAdd -0.5 halves the 1 second cooldown to 0.5.
            var quicker = Mods(AbilityStatType.CoolDown, new StatModifier(-0.5f, StatModType.PercentAdd));
            var resources = InventoryFactory.Create<ResourceInventory>(hero);
            var abilities = InventoryFactory.Create<AbilityInventory>(hero);
            var coins = new List<int>();
            // Each strike waits, hits the slime once and records the coin total, so coins holds
            // one entry per strike.
            void Strike(float wait)
            {
                Wait(wait, hero);
                Hit(hero, slime, DamageType.Physical, 1);
                coins.Add(resources.CurrentResources.GetValueOrDefault(ResourceType.Coin));
            }
            try
            {
                // The hero's AbilityInventory takes the item's abilities and its stat modifiers,
                // as the next assertion shows.
                AddAbility.Trigger(hero, ring);
                Assert.Equal(15f, hero.GetCoreComponent<Stats>().GetMax(StatType.AttackDamage));
                Hit(slime, hero, DamageType.Physical, 1);   // being hit is not hitting
                // Trace of the strikes: the first fires (1). The second comes with no time passed
                // and is on cooldown (1). After 0.5 s, still under 1 s (1). After 0.6 s more, 1.1
                // s in total, it fires (2). With the cooldown halved, 0.55 s passes 0.5 and it
                // fires (3). After the item is removed, nothing fires (3).
                Strike(0);
                Strike(0);
                Strike(0.5f);
                Strike(0.6f);
                // The modifier is added on the ability asset through the static AbilityMods, with
                // this test as source. The finally block removes it with the same source.
                AbilityMods.AddModifiers(ability, quicker, this);
                Strike(0.55f);   // a halved cooldown counts the time already waited
                // Removing the item also takes its attack damage modifier away, back to 10.
                SubjectEvent<RemoveAbilityEvent, Core, POBItemDataSO>.Trigger(hero, ring);
                Strike(1.1f);
                Assert.Equal(new[] { 1, 1, 1, 2, 3, 3 }, coins);
                Assert.Equal(10f, hero.GetCoreComponent<Stats>().GetMax(StatType.AttackDamage));
            }
            finally
            {
                AbilityMods.RemoveModifiers(ability, quicker, this);
                abilities.Remove();
                resources.Remove();
            }
        }

        [Fact]
        public void AHitLaysABuffThatStacksToItsCapTicksItsDamageAndExpires()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100));
            var slime = Entity("Slime", (StatType.Health, 1000), (StatType.Armor, 40));
            // Set writes fields on a fresh BuffData: a damage-over-time poison that refreshes when
            // stacks are added and ticks as True damage.
            var poison = Set(ScriptableObject.CreateInstance<BuffData>(), ("BuffType", BuffType.Poison), ("DamageOverTime", true), ("RefreshWhenAddStack", true), ("DotDamageType", DamageType.True));
            // baseStats is a private instance field, so reflection fetches the dictionary itself
            // and the next line writes into it.
            var baseStats = (Dictionary<BuffStatType, float>)typeof(BuffData).GetField("baseStats", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(poison);
            (baseStats[BuffStatType.MaxStacks], baseStats[BuffStatType.DamageAmount], baseStats[BuffStatType.TimePerTick]) = (3, 3, 0.5f);
            // Each stack lowers armor by 10: from 40 to 20 with two stacks, and to 10 with three.
            poison.StatModifiers[StatType.Armor] = new List<StatModifier> { new StatModifier(-10) };
            poison.InitMod();   // as the asset loader registers each buff
            // Puts the poison into POBAssets' static buffByType table, where the ability's
            // BuffType.Poison entry is resolved in this test. The entry is removed in finally.
            var buffs = (Dictionary<BuffType, BuffData>)typeof(POBAssets).GetField("buffByType", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            buffs[BuffType.Poison] = poison;
            var onHit = Set(new OndamageTriggerData(), ("EnableTarget", true));
            onHit.TargetTrigger[DamageType.Physical] = default;   // weapon hits only, not the poison's own ticks
            var lay = new BuffAbilityData();
            var twoStacks = new BuffAbleInfo();
            // Each firing of the ability lays two stacks.
            twoStacks.SetStacks(2);
            lay.BuffTarget[BuffType.Poison] = twoStacks;
            var abilities = InventoryFactory.Create<AbilityInventory>(hero);
            var (slimeStats, receiver) = (slime.GetCoreComponent<Stats>(), slime.GetCoreComponent<BuffReceiver>());
            try
            {
                AddAbility.Trigger(hero, Item(onHit, lay));
                Hit(hero, slime, DamageType.Physical, 1);
                Assert.Equal((2, 20f), (receiver.GetTotalStacks(BuffType.Poison), slimeStats.GetMax(StatType.Armor)));
                Hit(hero, slime, DamageType.Physical, 1);
                // The second hit would add 2 more, but MaxStacks holds the total at 3.
                Assert.Equal((3, 10f), (receiver.GetTotalStacks(BuffType.Poison), slimeStats.GetMax(StatType.Armor)));
                Wait(0.55f, hero, slime);   // one tick: 3 damage a stack
                // The 2 is the two weapon hits as this test counts them. The 9 is one tick of 3
                // damage for each of 3 stacks.
                Assert.Equal(1000f - 2 - 9, slimeStats.Health.CurrentValue);
                Wait(1f, hero, slime);
                // Another second runs the poison out. The stacks go to 0 and the armor modifier
                // goes with them, back to 40.
                Assert.Equal((0, 40f), (receiver.GetTotalStacks(BuffType.Poison), slimeStats.GetMax(StatType.Armor)));
            }
            finally
            {
                buffs.Remove(BuffType.Poison);
                abilities.Remove();
            }
        }

        [Fact]
        public void ABuffFromTwoSourcesKeepsAllItsStacksThroughASaveAndALoad()
        {
            Scene();
            var (hero, imp, slime) = (Entity("Hero"), Entity("Imp"), Entity("Slime", (StatType.Armor, 40)));
            var breaking = Set(ScriptableObject.CreateInstance<BuffData>(), ("BuffType", BuffType.Breaking));
            var baseStats = (Dictionary<BuffStatType, float>)typeof(BuffData).GetField("baseStats", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(breaking);
            (baseStats[BuffStatType.MaxStacks], baseStats[BuffStatType.Duration]) = (5, 0);   // held until removed
            // Each stack lowers armor by 10.
            breaking.StatModifiers[StatType.Armor] = new List<StatModifier> { new StatModifier(-10) };
            breaking.InitMod();
            var buffs = (Dictionary<BuffType, BuffData>)typeof(POBAssets).GetField("buffByType", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            buffs[BuffType.Breaking] = breaking;
            var twoStacks = new BuffAbleInfo();
            twoStacks.SetStacks(2);
            var (slimeStats, receiver) = (slime.GetCoreComponent<Stats>(), slime.GetCoreComponent<BuffReceiver>());
            try
            {
                // Each source lays two stacks under its own key, its root's name. The same
                // twoStacks info is passed for both.
                foreach (var source in new[] { hero, imp })
                    SubjectEvent<BuffEvent, Core, (string, Core, Dictionary<BuffType, BuffAbleInfo>)>.Trigger(slime, (source.Root.name, source, new() { [BuffType.Breaking] = twoStacks }));
                // Saves and loads straight back. Both sources' stacks survive: 4 stacks, and armor
                // 40 - 40 = 0.
                receiver.LoadBuffs(receiver.SaveBuffs());
                Assert.Equal((4, 0f), (receiver.GetTotalStacks(BuffType.Breaking), slimeStats.GetMax(StatType.Armor)));
                SubjectEvent<RemoveBuffEvent, Core, string>.Trigger(slime, hero.Root.name);   // the hero's stacks go, the imp's stay
                // Two stacks remain, so armor is 40 - 20 = 20.
                Assert.Equal((2, 20f), (receiver.GetTotalStacks(BuffType.Breaking), slimeStats.GetMax(StatType.Armor)));
            }
            finally
            {
                buffs.Remove(BuffType.Breaking);
            }
        }

        [Fact]
        public void ALastStandShieldsOnlyAtOrBelowItsHealthMarkAndOnlyTwice()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.Shield, 50));
            var shield = new ChangeCurrentStatsAbilityData();
            // The value goes through Set<object> and is cast back, so its field is written even if
            // CurrentStatModification is a value type.
            shield.SourceCurrentStats[StatType.Shield] = (CurrentStatModification)Set<object>(new CurrentStatModification(), ("FlatValue", 10f));
            // EnableSelf makes the trigger fire when the hero is hit. The shield of 10 is added
            // only while current health is at most 30, and for no more than two uses.
            var charm = Item(Set(new OndamageTriggerData(), ("EnableSelf", true)), shield,
                Set(new StatRangeConditionData(), ("StatType", StatType.Health), ("ValueMode", StatRangeValueMode.Current), ("UseMaxValue", true), ("MaxValue", 30f)),
                Set(new UsageLimitConditionData(), ("MaxUsage", 2)));
            var abilities = InventoryFactory.Create<AbilityInventory>(hero);
            var stats = hero.GetCoreComponent<Stats>();
            var shields = new List<float>();
            try
            {
                AddAbility.Trigger(hero, charm);
                foreach (var amount in new[] { 70f, 5f, 5f, 5f })   // the trigger sees the health before the hit lands
                {
                    Hit(null, hero, DamageType.Physical, amount);
                    shields.Add(stats.Shield.CurrentValue);
                }
                // The base Shield of 50 is only a max, so the current shield starts at 0. The 70
                // hit takes health from 100 to 30 without firing, because the trigger saw 100. The
                // next 5 fires at 30: shield 10, then 5. The next fires again: 15, then 10. The
                // third use is refused and 10 drops to 5. Health never leaves 30.
                Assert.Equal(new[] { 0f, 5f, 10f, 5f }, shields);
                Assert.Equal(30f, stats.Health.CurrentValue);
            }
            finally
            {
                abilities.Remove();
            }
        }

        [Fact]
        public void AHealthDropTriggerStillCountsAfterItsEntityWasHiddenInTheFrameOfAHit()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.Shield, 50));
            var shield = new ChangeCurrentStatsAbilityData();
            shield.SourceCurrentStats[StatType.Shield] = (CurrentStatModification)Set<object>(new CurrentStatModification(), ("FlatValue", 10f));
            // With UsePercentage, a drop of a fifth of max health is one step.
            var onDrop = Set(new OnHealthChangeTriggerData(), ("UsePercentage", true), ("HealthChangeThreshold", -0.2f));
            var abilities = InventoryFactory.Create<AbilityInventory>(hero);
            var stats = hero.GetCoreComponent<Stats>();
            try
            {
                AddAbility.Trigger(hero, Item(onDrop, shield));
                // Without the hide below, this drop would be counted when the frame ends. Because
                // it is hidden first, this drop adds no shield; otherwise the shield would end at
                // 20.
                Hit(null, hero, DamageType.Physical, 30);
                hero.gameObject.SetActive(false);   // hidden before the frame ends: its wait for the end of the frame stops
                hero.gameObject.SetActive(true);   // back at full health
                // Frames run after the entity is shown again, and again after the second hit, so
                // the end-of-frame check has a frame to finish in.
                Wait(0.1f, hero);
                Hit(null, hero, DamageType.Physical, 30);
                Wait(0.1f, hero);
                Assert.Equal((70f, 10f), (stats.Health.CurrentValue, stats.Shield.CurrentValue));   // 1 to 0.7: one step of 0.2
            }
            finally
            {
                abilities.Remove();
            }
        }

        [Fact]
        public void AnAnswerToTheAttackerSkipsDamageThatHasNone()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.Shield, 50));
            var slime = Entity("Slime", (StatType.Health, 100));
            var shield = new ChangeCurrentStatsAbilityData();
            shield.SourceCurrentStats[StatType.Shield] = (CurrentStatModification)Set<object>(new CurrentStatModification(), ("FlatValue", 10f));
            // With EnableSource and Physical listed in SourceTrigger, the trigger answers whoever
            // dealt physical damage to the hero.
            var onStruck = Set(new OndamageTriggerData(), ("EnableSource", true));
            onStruck.SourceTrigger[DamageType.Physical] = default;
            var abilities = InventoryFactory.Create<AbilityInventory>(hero);
            var stats = hero.GetCoreComponent<Stats>();
            try
            {
                AddAbility.Trigger(hero, Item(onStruck, shield));
                Hit(null, hero, DamageType.Physical, 5);   // a trap's damage: no attacker to answer
                Hit(slime, hero, DamageType.Physical, 5);   // the shield comes before the hit lands and takes it
                // The trap takes health from 100 to 95. The slime's 5 lands on the new shield of
                // 10 and leaves 5.
                Assert.Equal((95f, 5f), (stats.Health.CurrentValue, stats.Shield.CurrentValue));
            }
            finally
            {
                abilities.Remove();
            }
        }

        [Fact]
        public void AKeepsakeAppliesItsItemWhileEquippedInItsOneSlot()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.AttackDamage, 10));
            KeepsakeDataSO Keepsake(float damage)
            {
                var keepsake = ScriptableObject.CreateInstance<KeepsakeDataSO>();
                keepsake.StatModifiers[StatType.AttackDamage] = new List<StatModifier> { new StatModifier(damage) };
                return keepsake;
            }
            var (locket, sword, ribbon) = (Keepsake(5), Keepsake(7), Keepsake(100));
            var stats = hero.GetCoreComponent<Stats>();
            var abilities = InventoryFactory.Create<AbilityInventory>(hero);
            var keepsakes = InventoryFactory.Create<KeepsakeInventory>(hero);
            try
            {
                // Keepsakes are keyed by the giver's name. The locket adds 5: 10 + 5 = 15.
                Assert.True(keepsakes.Equip("Nun", locket));
                Assert.Equal(15f, stats.GetMax(StatType.AttackDamage));
                Assert.False(keepsakes.Equip("Monk", ribbon));   // one slot
                Assert.True(keepsakes.Equip("Nun", sword));   // the same giver's keepsake swaps
                // The swap replaces the locket's 5 with the sword's 7, giving 17 rather than 22.
                Assert.Equal(17f, stats.GetMax(StatType.AttackDamage));
                // Disabling the hero's core object takes the keepsake's modifier off, and enabling
                // it puts the modifier back.
                hero.gameObject.SetActive(false);
                Assert.Equal(10f, stats.GetMax(StatType.AttackDamage));
                hero.gameObject.SetActive(true);
                Assert.Equal(17f, stats.GetMax(StatType.AttackDamage));
                Assert.True(keepsakes.TryUnequip("Nun"));
                Assert.Equal(10f, stats.GetMax(StatType.AttackDamage));
                // Once unequipped, the single slot is free for another giver.
                Assert.True(keepsakes.Equip("Monk", ribbon));
            }
            finally
            {
                keepsakes.Remove();
                abilities.Remove();
            }
        }

        [Fact]
        public void SummonsCountPerOwnerAndGoWhenReplacedWhenTheirTimeIsUpOrWithTheirOwner()
        {
            Scene();
            var manager = new GameObject("Summons").AddComponent<SummonManager>();
            var hero = Entity("Hero", (StatType.Health, 100));
            // Each summon lives 2 seconds and stays where it is.
            var settings = Set(new SummonSettings(), ("LifeTime", 2f), ("MovementType", SummonMovementType.Stationary));
            SummonComponent Summon(string name)
            {
                var summon = Entity(name, (StatType.Health, 10)).gameObject.AddComponent<SummonComponent>();
                // Registers the summon with the hero as its owner and "Bat" as its key.
                summon.Initialize(hero, settings, "Bat");
                return summon;
            }
            var (first, second) = (Summon("Bat1"), Summon("Bat2"));
            // Only the first two bats exist during this wait. The third is made 0.5 s later.
            Wait(0.5f, first.Core, second.Core);
            var third = Summon("Bat3");
            Assert.Equal(3, manager.GetSummonCount(hero));
            // Three bats against a limit of 3 leaves no room for another.
            Assert.False(manager.CanSummon(hero, 3));

            manager.ReplaceOldestIfNeeded(hero, 3);   // makes room for one more
            // The oldest bat, the first, is the one removed, and its root is deactivated.
            Assert.False(first.Core.Root.activeSelf);
            Wait(1.6f, first.Core, second.Core);   // the second bat's two seconds are up
            Assert.False(second.Core.Root.activeSelf);
            // The third bat, made at 0.5 s, has lived 1.6 of its 2 seconds and remains the owner's
            // only summon.
            Assert.Equal(new[] { third }, manager.GetSummons(hero));
            // Disabling the owner removes its remaining summon, and the count goes to 0.
            hero.gameObject.SetActive(false);
            Assert.False(third.Core.Root.activeSelf);
            Assert.Equal(0, manager.GetSummonCount(hero));
        }

        [Fact]
        public void AProjectileDespawnsWhenItsModifiedTimeIsUpPastItsDistanceOrWithItsOwner()
        {
            Scene();
            new GameObject("Game").AddComponent<GameManager>();   // hosts the distance checks
            EngineLoop.Tick();
            GameStateEvent.RaiseChangeGameStateEvent(this, GameState.Wait);   // time runs
            var hero = Entity("Hero", (StatType.Health, 100));
            hero.gameObject.AddComponent<CollisionSenses>();
            // The pool's projectile prefab is built inactive, with a Rigidbody2D and a sprite
            // child, then registered through POBPrefabConfig.InitializeCurrent.
            var prefab = new GameObject("ProjectileBase", typeof(Rigidbody2D));
            prefab.SetActive(false);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(prefab.transform);
            Set(ScriptableObject.CreateInstance<POBPrefabConfig>(), ("ProjectileBase", prefab.AddComponent<Projectile>())).InitializeCurrent();
            var arrow = ScriptableObject.CreateInstance<ProjectileDataSO>();
            // The arrow despawns after 0.5 s.
            arrow.ComponentData["DespawnData"] = Set(new DespawnData(), ("DespawnTime", 0.5f), ("DistanceDelay", 2f));
            Projectile Shoot() => POBAssetsUtilities.SpawnResolvedProjectile(this, hero, new ProjectileSpawnInfo(), arrow, Vector3.zero, Quaternion.identity);
            // A flat +0.5 on DespawnTime takes the arrow's lifetime to 1 s.
            var longer = Mods(ProjectileStatType.DespawnTime, new StatModifier(0.5f));

            var first = Shoot();
            EngineLoop.Run(0.4f);
            // 0.4 s is under the 0.5 s lifetime, so the arrow is still live.
            Assert.False(first.isDisable);
            EngineLoop.Run(0.2f);
            // At 0.6 s in total it is past 0.5 and has been disabled with reason Timeout.
            Assert.Equal(ProjectileDisableReason.Timeout, first.LastDisableReason);
            Assert.False(first.gameObject.activeSelf);   // back in the pool
            // The modifier is added on the arrow asset with this test as source. The finally block
            // removes it with the same source, so the asset is back at 0.5 s.
            ProjectileMods.AddModifiers(arrow, longer, this);
            try
            {
                var second = Shoot();
                EngineLoop.Run(0.7f);
                // 0.7 s is under the modified 1 s.
                Assert.False(second.isDisable);
                var third = Shoot();
                third.transform.position = new Vector3(3, 0, 0);
                EngineLoop.Tick();
                Assert.Equal(ProjectileDisableReason.DistanceLimit, third.LastDisableReason);
                hero.gameObject.SetActive(false);
                // Disabling the hero disables its live arrow at once. The reason recorded is
                // Unknown, neither Timeout nor DistanceLimit.
                Assert.True(second.isDisable);
                Assert.Equal(ProjectileDisableReason.Unknown, second.LastDisableReason);
            }
            finally
            {
                ProjectileMods.RemoveModifiers(arrow, longer, this);
            }
        }

        // A weapon as its prefab is built, held by the hero, with the given states enabled.
        private static Weapon Sword(Core hero, WeaponDataSO sword, params WeaponStateType[] states)
        {
            hero.Root.AddComponent<Rigidbody2D>();
            hero.gameObject.AddComponent<Movement>();
            var body = new GameObject("Sword");
            // The weapon object is kept inactive while its private references are set through Set.
            // Its enable-time setup then sees them when the object is switched on.
            body.SetActive(false);
            SpriteRenderer Sprite() => new GameObject("Sprite").AddComponent<SpriteRenderer>();
            var weapon = Set(body.AddComponent<Weapon>(), ("AnimationEventHandler", body.AddComponent<WeaponAnimationEventHandler>()), ("Anim", body.AddComponent<Animator>()),
                ("BaseSpriteRenderer", Sprite()), ("WeaponSpriteRenderer", Sprite()), ("OptionalSpriteRenderer", Sprite()), ("WeaponLight", new GameObject("Light").AddComponent<Light>()));
            body.SetActive(true);
            // The states are added to the data asset's set. A state left out is refused later: in
            // the state test, accurate falls back to normal.
            sword.EnableStates.UnionWith(states);
            weapon.SetCore(hero);
            weapon.SetData(Set(new WeaponStatus(), ("WeaponData", sword)));
            return weapon;
        }

        [Fact]
        public void AWeaponKeepsOnlyItsEnabledStatesAndTurnsAChargeIntoAnExtraForAWhile()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100));
            // NumberOfAttacks is 2, so the attack counter goes 0, 1, then back to 0.
            var weapon = Sword(hero, Set(ScriptableObject.CreateInstance<WeaponDataSO>(), ("NumberOfAttacks", 2)),
                WeaponStateType.normal, WeaponStateType.charge, WeaponStateType.chargeExtra, WeaponStateType.execute);
            var dodge = hero.GetCoreComponent<DamageReceiver>();

            weapon.Enter();
            // accurate is not among the enabled states, so the weapon stays in normal.
            weapon.SetAttackState(WeaponStateType.accurate);
            Assert.Equal(WeaponStateType.normal, weapon.CurrentState);
            weapon.SetAttackState(WeaponStateType.charge);
            weapon.Exit();
            // Exiting a charge attack turns the next state into chargeExtra.
            Assert.Equal(WeaponStateType.chargeExtra, weapon.CurrentState);
            weapon.Enter();   // at once: the extra follow-up stays
            Assert.Equal((WeaponStateType.chargeExtra, 1), (weapon.CurrentState, weapon.CurrentAttackCounter));
            weapon.Exit();
            Assert.Equal(0, weapon.CurrentAttackCounter);   // two attacks, then round again
            weapon.SetAttackState(WeaponStateType.execute);
            weapon.Enter();
            Assert.True(dodge.CurrentDodge);   // an execution cannot be hit
            weapon.Exit();
            Assert.False(dodge.CurrentDodge);
            // After 0.6 s the extra follow-up has lapsed, and the next Enter is normal again.
            Wait(0.6f, hero);
            weapon.Enter();
            Assert.Equal(WeaponStateType.normal, weapon.CurrentState);
        }

        [Fact]
        public void AHeldAttackChargesUpToItsMaxAndEachChargeAddsToTheHit()
        {
            Scene();
            ScriptableObject.CreateInstance<EffectsConfig>().InitializeCurrent();
            var effects = new GameObject("Effects");
            Set(effects.AddComponent<EffectManager>(), ("chargeFeedBacks", effects.AddComponent<MoreMountains.Feedbacks.MMF_Player>()));
            typeof(EffectManager).GetField("mainCam", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, effects.AddComponent<Camera>());   // as the camera rig sets it
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.HasteVectorPercent, 1));
            var sword = ScriptableObject.CreateInstance<WeaponDataSO>();
            // A charge comes every 0.2 s up to 2, and the weapon is held 0.3 s at max before it
            // lets go. Each charge adds 1 to the damage vector.
            sword.ComponentData["WeaponChargeData"] = Set(new WeaponChargeData(), ("TimePerCharge", 0.2f), ("MaxCharges", 2), ("MaxTimeAfterMaxCharges", 0.3f),
                ("EnableAccurate", false), ("DamageMod", Set<object>(new DamageInfoMod(), ("DamageVector", 1f))));
            var weapon = Sword(hero, sword, WeaponStateType.normal, WeaponStateType.charge, WeaponStateType.chargeExtra);
            // The attack input for this weapon's type is a shared static entry, so finally sets it
            // back to not held.
            var button = POBInputManager.AttackInputs[(int)sword.WeaponType];
            var charges = new List<int>();
            System.Action<int> charged = charges.Add;
            SubjectEvent<OnCoreChargeEvent, Core, int>.Register(hero, charged);
            DamageInfo Strike() => SubjectFuncEvent<WeaponDamageModEvent, Weapon, DamageInfo, DamageInfo>.Trigger(weapon, default(DamageInfo).WithDamageVector(1)).Value;
            try
            {
                weapon.Enter();
                button.IsHeld = true;
                EngineLoop.Tick();
                // The minimum hold is reported by hand here, the way the animation event handler
                // reports it.
                weapon.AnimationEventHandler.MinHoldPassed();
                EngineLoop.Run(0.3f);
                // 0.3 s in, one charge has come, at 0.2 s, and the weapon is charging.
                Assert.Equal(WeaponStateType.charge, weapon.CurrentState);
                EngineLoop.Run(0.6f);   // the second charge is the last; held past it, the weapon lets go
                // The second charge comes at 0.4 s. After 0.3 s more at max, at 0.7 s, the weapon
                // lets go, which is within this 0.9 s.
                Assert.Equal(new[] { 1, 2 }, charges);
                Assert.True(weapon.TryGetModifier(out ChargeModifier charge));
                // The charges reached are kept as a ChargeModifier whose value is 2.
                Assert.Equal(2, charge.ModifierValue);
                Assert.Equal(3f, Strike().DamageVector);   // 1 + 1 a charge
                button.IsHeld = false;
                weapon.Exit();
                Assert.Equal(WeaponStateType.chargeExtra, weapon.CurrentState);
                // In chargeExtra the charge bonus is gone, and the damage vector is back to 1.
                Assert.Equal(1f, Strike().DamageVector);
            }
            finally
            {
                button.IsHeld = false;
                SubjectEvent<OnCoreChargeEvent, Core, int>.Unregister(hero, charged);
            }
        }

        [Fact]
        public void AChargeThatLandsInTheAccurateWindowLeavesTheWindowItsWholeDuration()
        {
            Scene();
            ScriptableObject.CreateInstance<EffectsConfig>().InitializeCurrent();
            var effects = new GameObject("Effects");
            Set(effects.AddComponent<EffectManager>(), ("chargeFeedBacks", effects.AddComponent<MoreMountains.Feedbacks.MMF_Player>()));
            typeof(EffectManager).GetField("mainCam", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, effects.AddComponent<Camera>());
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.HasteVectorPercent, 1));
            var sword = ScriptableObject.CreateInstance<WeaponDataSO>();
            sword.ComponentData["WeaponChargeData"] = Set(new WeaponChargeData(), ("TimePerCharge", 0.2f), ("MaxCharges", 3), ("MaxTimeAfterMaxCharges", 1f),
                ("AccurateTime", 0.3f), ("AccurateHoldDuration", 0.2f), ("DamageMod", Set<object>(new DamageInfoMod(), ("DamageVector", 1f))));
            var weapon = Sword(hero, sword, WeaponStateType.normal, WeaponStateType.charge, WeaponStateType.accurate);
            var button = POBInputManager.AttackInputs[(int)sword.WeaponType];
            try
            {
                weapon.Enter();
                button.IsHeld = true;
                EngineLoop.Tick();
                weapon.AnimationEventHandler.MinHoldPassed();
                EngineLoop.Run(0.45f);   // the window runs from 0.3 to 0.5; the second charge came at 0.4
                Assert.Equal(WeaponStateType.accurate, weapon.CurrentState);
                EngineLoop.Run(0.1f);
                // At 0.55 s the window has closed on its own schedule. The charge that landed
                // inside it did not end it early or hold it open, and the weapon is back in
                // charge.
                Assert.Equal(WeaponStateType.charge, weapon.CurrentState);
            }
            finally
            {
                button.IsHeld = false;
                weapon.Exit();
            }
        }

        // A sword whose first teleport takes the hero to its target and whose second step is off: the second
        // step's finish leaves the hero where it stands.
        [Fact]
        public void ATeleportStepThatIsOffLeavesTheWielderWhereItStands()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100));
            hero.gameObject.AddComponent<BoxCollider2D>();
            hero.gameObject.AddComponent<CollisionSenses>();
            var foe = Entity("Foe", (StatType.Health, 100));
            foe.Root.transform.position = new Vector3(10, 0, 0);
            // The foe becomes the hero's target core, which UseCoreTarget sends the first teleport
            // to.
            hero.SetTargetCore(foe);
            var toTarget = Set(new TeleportInfo(), ("Enable", true), ("UseCoreTarget", true));
            var sword = ScriptableObject.CreateInstance<WeaponDataSO>();
            // With repeatAllData the two infos are used in turn. The second is a default
            // TeleportInfo, with Enable left unset.
            sword.ComponentData["TeleportOnMoveData"] = Set(new TeleportOnMoveData(), ("repeatAllData", true),
                ("allData", Set(new TeleportData(), ("Infos", new[] { toTarget, new TeleportInfo() }))));
            var weapon = Sword(hero, sword, WeaponStateType.normal);
            var events = weapon.AnimationEventHandler;

            weapon.Enter();
            events.SetTeleport(true);
            events.SetTeleport(false);
            // The first step's finish moves the hero onto the foe at (10, 0, 0).
            Assert.Equal(foe.Root.transform.position, hero.Root.transform.position);
            hero.Root.transform.position = Vector3.zero;
            events.SetTeleport(true);
            events.SetTeleport(false);
            // The second step is off, so the hero stays where it was put.
            Assert.Equal(Vector3.zero, hero.Root.transform.position);
        }

        // A gun that may not fire while it reloads, put back from its snapshot (as a temporary weapon's end does)
        // while empty and reloading: the reload goes on and the gun fires again.
        [Fact]
        public void AnEmptyGunPutBackWhileReloadingFinishesItsReloadAndFiresAgain()
        {
            Scene();
            var hero = Entity("Hero", (StatType.Health, 100), (StatType.HasteVectorPercent, 1));
            var gun = ScriptableObject.CreateInstance<WeaponDataSO>();
            // One round, a reload of one round taking 0.5 s, and no firing while reloading.
            gun.ComponentData["WeaponMagazineData"] = Set(new WeaponMagazineData(), ("MaxMagazineNum", 1), ("ReloadMagazineNum", 1), ("ReloadTime", 0.5f), ("PreventReloading", true));
            var weapon = Sword(hero, gun, WeaponStateType.normal);
            // The magazine check event answers true when the weapon may fire.
            bool Fire() => SubjectFuncEvent<WeaponCheckMagazineEvent, Weapon, bool, bool>.Trigger(weapon, true) == true;

            try
            {
                Assert.True(Fire());
                Assert.False(Fire());   // empty, and reloading
                // A round trip through the snapshot while the gun is empty and reloading. The
                // reload goes on afterwards.
                weapon.RestoreRuntimeSnapshot(weapon.CaptureRuntimeSnapshot());
                // 0.6 s covers the 0.5 s reload, so one round is back.
                Wait(0.6f, hero);
                Assert.True(Fire());
            }
            finally
            {
                weapon.gameObject.SetActive(false);   // its magazine leaves the global modifier event
            }
        }
    }
}
