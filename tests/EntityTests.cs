/*
 * xUnit tests that build game entities from plain Unity objects and drive them frame by frame.
 * They cover player parameter modifiers, threat, active-entity counts, death, state transitions,
 * attack hitboxes, pooled particles, teleport effects and pickup interaction. Set writes
 * serialized fields through reflection, Scene creates the shared configs and managers, and Frame
 * and Body assemble an entity under an inactive root before switching it on. The tests that use
 * Body call Scene first, and the others stage an arena through BattleTests and end with
 * BattleTests.Leave. Every test instance is disposed through Quit, so no core outlives its test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.FSMSystem;
using DALROVO.Item;
using DALROVO.Utilities;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using Xunit;
using static DALROVO.PlayerParamModifierMode;

namespace Tests
{
    /// <summary>
    /// xUnit builds a fresh instance for each test and disposes it afterwards, so Quit runs at the
    /// end of every test, including failing ones.
    /// </summary>
    public class EntityTests : System.IDisposable
    {
        public void Dispose() => Quit();

        // The live cores leave while the managers they report to are still up, so none stays on the game's static events.
        internal static void Quit()
        {
            // The loop walks a copy because deactivating a root takes its core out of ActiveCores,
            // as the active-entity test asserts, and that would change the list being enumerated;
            // the Unity bool check skips cores already destroyed.
            foreach (var core in new List<Core>(CoreManager.ActiveCores))
                if (core) core.Root.SetActive(false);
        }

        // Sets serialized fields as an asset would, by name or by the property's backing field.
        internal static T Set<T>(T target, params (string field, object value)[] fields)
        {
            // DeclaredOnly plus the base-type walk below is needed because GetField on a derived
            // type does not return private fields declared in its bases.
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            // SetValue on an unboxed struct would change a temporary copy, so every field is
            // written into this one box and the box is unboxed at the end.
            object boxed = target;   // a struct is set through one box and handed back
            foreach (var (field, value) in fields)
            {
                FieldInfo info = null;
                // Walks from the runtime type up the chain and stops at the first type that has
                // the field, trying the plain name first and then the auto-property backing field
                // name; for example ("Priority", 1) on StateTransition hits either a Priority
                // field or the backing field of a Priority property. A name found nowhere throws
                // MissingFieldException.
                for (var type = boxed.GetType(); info == null && type != null; type = type.BaseType)
                    info = type.GetField(field, all) ?? type.GetField("<" + field + ">k__BackingField", all);
                (info ?? throw new System.MissingFieldException(field)).SetValue(boxed, value);
            }
            // For a class the returned reference is the same target, so calls can be chained, as
            // in Set(...).InitializeCurrent().
            return (T)boxed;
        }

        // The scene services a fight needs: configs, threat, the object pools.
        internal static void Scene()
        {
            // Resets the loop before anything else is created for this test.
            EngineLoop.Reset();
            SettingPanel.EnableDamageText = false;
            // Sets the battle config's damage randomness to zero; the exact health values asserted
            // later rely on this.
            Set(ScriptableObject.CreateInstance<BattleConfig>(), ("DamageRandomValue", 0f)).InitializeCurrent();
            ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
            ScriptableObject.CreateInstance<POBAssetsData>().InitializeCurrent();
            ScriptableObject.CreateInstance<PickupConfig>().InitializeCurrent();
            new GameObject("Aggro").AddComponent<AggroManager>();
            new GameObject("Assets").AddComponent<DALROVO.AssetsSystem.AssetsManager>();
            ScriptableObject.CreateInstance<AudioData>().InitializeCurrent();
            // The AudioManager is added to the same GameObject as the MMSoundManager.
            new GameObject("Audio").AddComponent<MoreMountains.Tools.MMSoundManager>().gameObject.AddComponent<AudioManager>();
            // One tick runs after all services exist and before any test builds a body.
            EngineLoop.Tick();
        }

        // An entity as its prefab is built: under its (inactive) root, a Core child with the core components and a sprite.
        internal static Core Frame(GameObject root, params (StatType type, float value)[] baseStats)
        {
            // Frame expects an inactive root, so Unity defers Awake on the components added below
            // until the root is switched on, after their serialized fields have been set.
            var body = new GameObject("Core");
            body.transform.SetParent(root.transform);
            new GameObject("Sprite").AddComponent<SpriteRenderer>().transform.SetParent(body.transform);
            var core = body.AddComponent<Core>();
            var data = ScriptableObject.CreateInstance<StatsData>();
            // Only the listed stats get base values; for example Body passes (Health, 100) by
            // default.
            foreach (var (type, value) in baseStats) data.BaseStats[type] = value;
            // Stats receives its data through the serialized baseData field, as a prefab would
            // supply it.
            Set(body.AddComponent<Stats>(), ("baseData", data));
            body.AddComponent<BoxCollider2D>();
            body.AddComponent<Movement>();
            body.AddComponent<CollisionSenses>();
            body.AddComponent<DamageReceiver>();
            body.AddComponent<BuffReceiver>();
            body.AddComponent<Death>();
            return core;
        }

        /// <summary>
        /// Builds an active entity with the given health, setting the Death component's
        /// notBackToPool flag before activation. It then sets its type, registering it under the
        /// spawn point only when one is given.
        /// </summary>
        internal static Core Body(string name, float health = 100, EntityType type = EntityType.Enemy, Transform spawnPoint = null)
        {
            var root = new GameObject(name);
            // Keeping the root inactive while the parts are added and configured makes their Awake
            // see the finished setup once the root is switched on.
            root.SetActive(false);
            var core = Frame(root, (StatType.Health, health));
            Set(core.GetComponent<Death>(), ("notBackToPool", true));
            root.SetActive(true);
            // The third argument is true exactly when a spawn point is given, so Body("Loose") is
            // typed but tied to no spawn point.
            core.SetEntityType(type, spawnPoint, spawnPoint != null);
            return core;
        }

        /// <summary>
        /// Deals a True-type hit of the given amount from source to target through the target's
        /// DamageReceiver, so the asserted health and threat values follow the amount directly.
        /// </summary>
        internal static void Hit(Core source, Core target, float amount) =>
            target.GetCoreComponent<DamageReceiver>().Damage(new DamageData(null, source, target, DamageType.True, amount, 1, 0, 0, null));

        private static PlayerParamModifier Mod(PlayerParamType type, float value, PlayerParamModifierMode mode) => new(type, value, mode);

        /// <summary>
        /// Checks the combination order of the modifier modes, removal by source, floors and
        /// rounding, and batched change events.
        /// </summary>
        [Fact]
        public void PlayerParamsSumPercentsInTheModesOrderKeepAFloorAndTellChangesOncePerBatch()
        {
            // card and relic are plain objects that serve only as modifier sources, so removal can
            // be checked per source.
            var (param, changed, card, relic) = (new PlayerParamCollection(), new List<PlayerParamType>(), new object(), new object());
            param.ParamChanged += changed.Add;
            const PlayerParamType dash = PlayerParamType.DashTime;
            param.Add(Mod(dash, 1f, PercentMult), relic);
            param.Add(Mod(dash, 0.2f, PercentAdd), relic);
            param.Add(Mod(dash, 5f, Flat), card);
            param.Add(Mod(dash, 0.3f, PercentAdd), card);
            param.Add(Mod(dash, 2f, LegacyMultiply), card);
            Assert.Equal(75f, param.GetFloat(dash, 10f), 3);   // (10 * 2 + 5) * (1 + 0.2 + 0.3) * (1 + 1)

            // Remove takes one of two equal stacks, and only from their source.
            param.Add(Mod(dash, 5f, Flat), card);
            // One of card's two equal Flat 5 stacks goes, and the value returns to 75.
            Assert.True(param.Remove(Mod(dash, 5f, Flat), card));
            // relic never added a Flat 5, so removing one under relic fails and changes nothing.
            Assert.False(param.Remove(Mod(dash, 5f, Flat), relic));
            Assert.Equal(75f, param.GetFloat(dash, 10f), 3);
            Assert.True(param.RemoveAllFromSource(card));
            // Only relic's modifiers are left: 10 * (1 + 0.2) * (1 + 1) = 24.
            Assert.Equal(24f, param.GetFloat(dash, 10f), 3);

            // A modified value keeps a floor of 0.05 (back-dash velocity keeps its sign); an int is rounded, at least its minimum.
            param.Add(Mod(PlayerParamType.SlideTime, -1f, PercentAdd), card);
            param.Add(Mod(PlayerParamType.BackDashVelocity, -1f, PercentMult), card);
            // SlideTime is 3 * (1 - 1) = 0, raised to 0.05; BackDashVelocity is -8 * (1 + -1) = 0,
            // which becomes -0.05; DashVelocity has no modifiers, so its -1 comes back unchanged.
            Assert.Equal((0.05f, -0.05f, -1f), (param.GetFloat(PlayerParamType.SlideTime, 3f), param.GetFloat(PlayerParamType.BackDashVelocity, -8f), param.GetFloat(PlayerParamType.DashVelocity, -1f)));
            param.Add(Mod(PlayerParamType.AmountOfJumps, -0.8f, PercentAdd), card);
            // 2 * (1 - 0.8) = 0.4 would round to 0, and the result is raised to 1.
            Assert.Equal(1, param.GetInt(PlayerParamType.AmountOfJumps, 2));
            param.Add(Mod(PlayerParamType.AmountOfJumps, 0.7f, PercentAdd), card);
            // With both percents, 2 * (1 - 0.8 + 0.7) = 1.8 rounds to 2; RelicSlotCount has no
            // modifiers and keeps its base of 0.
            Assert.Equal((2, 0), (param.GetInt(PlayerParamType.AmountOfJumps, 2), param.GetInt(PlayerParamType.RelicSlotCount, 0)));

            changed.Clear();
            using (param.BeginChangeBatch())
            {
                param.AddModifiers(card, new[] { Mod(dash, 1f, Flat), Mod(dash, 2f, Flat) });
                // Inside the batch, adding two modifiers raises no event.
                Assert.Empty(changed);
            }
            // When the batch closes, it reports four types once each. These are the types card has
            // modifiers for by then, although only dash got new ones inside the batch.
            Assert.Equal(4, changed.Count);
            Assert.Equal(new HashSet<PlayerParamType> { PlayerParamType.SlideTime, PlayerParamType.BackDashVelocity, PlayerParamType.AmountOfJumps, dash }, new HashSet<PlayerParamType>(changed));
        }

        /// <summary>
        /// Threat is kept per attacker on the victim, and an attacker's threat goes when its root
        /// is deactivated.
        /// </summary>
        [Fact]
        public void ThreatAddsUpPerAttackerAndLeavesWithTheAttackersCore()
        {
            Scene();
            var slime = Body("Slime");
            var hero = Body("Hero", type: EntityType.Player);
            var imp = Body("Imp", type: EntityType.Summon);
            var aggro = AggroManager.Instance;

            Hit(hero, slime, 10);
            Hit(imp, slime, 15);
            Hit(hero, slime, 10);
            // Hero has 10 + 10 = 20 against the imp's 15.
            Assert.Same(hero.Root.transform, aggro.GetTopThreat(slime.Root.transform));
            Hit(imp, slime, 10);
            // The imp's 15 + 10 = 25 now beats the hero's 20.
            Assert.Same(imp.Root.transform, aggro.GetTopThreat(slime.Root.transform));

            // An attacker whose core goes away takes its threat along; then nobody holds any.
            imp.Root.SetActive(false);
            Assert.Same(hero.Root.transform, aggro.GetTopThreat(slime.Root.transform));
            hero.Root.SetActive(false);
            // With both attackers gone, no threat is left and the lookup returns null.
            Assert.Null(aggro.GetTopThreat(slime.Root.transform));
        }

        /// <summary>
        /// Checks counts of active entities by spawn point, by type and by both, and that they drop
        /// when entities leave or their spawn point is destroyed.
        /// </summary>
        [Fact]
        public void ActiveEntitiesCountPerSpawnPointAndTypeUnderTheKeyTheyRegisteredWith()
        {
            Scene();
            var (west, east) = (new GameObject("West").transform, new GameObject("East").transform);
            var a = Body("A", spawnPoint: west);
            var b = Body("B", spawnPoint: west);
            Body("Boss", type: EntityType.BossEnemy, spawnPoint: east);
            Body("Loose");
            // west holds A and B; east holds the boss, which is also the only BossEnemy overall;
            // Loose, with no spawn point, adds to none of these counts.
            Assert.Equal((2, 1, 1), (CoreManager.CheckActiveEntities(west), CoreManager.CheckActiveEntities(east, EntityType.BossEnemy), CoreManager.CheckActiveEntities(EntityType.BossEnemy)));
            // Asking east without a type gives 0, although its boss is counted when asked with
            // BossEnemy.
            Assert.Equal(0, CoreManager.CheckActiveEntities(east));
            Assert.Contains(a, CoreManager.ActiveCores);

            // A retype without registering keeps the entity counted where it registered, until it leaves.
            a.SetEntityType(EntityType.Friendly, east, false);
            Assert.Equal(2, CoreManager.CheckActiveEntities(west));
            a.Root.SetActive(false);
            b.Root.SetActive(false);
            Assert.Equal(0, CoreManager.CheckActiveEntities(west));
            Assert.DoesNotContain(a, CoreManager.ActiveCores);
            // Once its last entity has left, west is removed from the dictionary, not kept with a
            // zero count.
            Assert.False(CoreManager.ActiveEntities.ContainsKey(west));

            // A spawn point that is destroyed drops out of the count by type.
            Object.Destroy(east.gameObject);
            // Unity carries out Object.Destroy only at the end of a frame, so a tick is needed
            // before the boss's count by type drops.
            EngineLoop.Tick();
            Assert.Equal(0, CoreManager.CheckActiveEntities(EntityType.BossEnemy));
        }

        /// <summary>
        /// A lethal hit first raises OnBeforeSourceDeath, which can revive with a heal; a real
        /// death raises the static events once, in order.
        /// </summary>
        [Fact]
        public void ALethalHitKillsOnceAndABeforeDeathHealRevives()
        {
            Scene();
            var hero = Body("Hero", type: EntityType.Player);
            var slime = Body("Slime");
            var death = slime.GetCoreComponent<Death>();
            var seen = new List<string>();
            System.Action<DamageData> onDeath = data => seen.Add("death by " + data.SourceCore.Root.name);
            System.Action<Core> onCoreDeath = core => seen.Add("core " + core.Root.name);
            Death.OnDeath += onDeath;
            Core.OnCoreDeath += onCoreDeath;
            // The countdown lets the handler heal only on its first call: lives-- > 0 is true once
            // and false afterwards.
            int lives = 1;
            death.OnBeforeSourceDeath += core => { if (lives-- > 0) core.GetCoreComponent<Stats>().IncreaseCurrent(StatType.Health, 30); };
            // Both events are static, so the finally block must unsubscribe, or later tests would
            // write into this list.
            try
            {
                // 150 damage against 100 health is lethal; the asserted 30 shows health ended at
                // the heal's 30 and no death followed.
                Hit(hero, slime, 150);
                Assert.Equal(30f, slime.GetCoreComponent<Stats>().Health.CurrentValue);
                Assert.False(death.IsDying);
                Assert.True(slime.Root.activeSelf);
                Assert.Empty(seen);

                Hit(hero, slime, 50);
                // The first 50 kills the slime at 30 health; the second lands on a dying body and
                // adds no second death to the log.
                Hit(hero, slime, 50);
                Assert.False(slime.Root.activeSelf);
                // Death.OnDeath, with its damage data, comes before Core.OnCoreDeath.
                Assert.Equal(new[] { "death by Hero", "core Slime" }, seen);

                // Killed without events: health goes to zero and the body leaves, silently.
                var bat = Body("Bat");
                seen.Clear();
                // This death raises no Death.OnDeath, yet Core.OnCoreDeath still fires, as the log
                // below shows.
                bat.GetCoreComponent<Death>().DieWithOutDeathEvent();
                Assert.Equal(0f, bat.GetCoreComponent<Stats>().Health.CurrentValue);
                Assert.False(bat.Root.activeSelf);
                Assert.Equal(new[] { "core Bat" }, seen);
            }
            finally
            {
                Death.OnDeath -= onDeath;
                Core.OnCoreDeath -= onCoreDeath;
            }
        }

        // A state asset: its transitions (with their priority, wait and conditions joined in order) and its cooldown.
        private static StateDataSO StateData(float cooldown, params (int priority, float duration, StateType target, (StateConditionType type, LogicalOperator join)[] conditions)[] transitions)
        {
            // The cooldown goes on the transition asset; the StateDataSO built last wraps it.
            var data = Set(ScriptableObject.CreateInstance<StateTransitionDataSO>(), ("Cooldown", cooldown));
            foreach (var (priority, duration, target, conditions) in transitions)
            {
                // Priority orders the transitions, lower numbers first, and Duration is the time
                // the state waits before this transition may fire, as the Idle to Move case below
                // shows.
                var transition = Set(new StateTransition(), ("Priority", priority), ("Duration", duration));
                // A null condition list means a transition that needs no condition.
                foreach (var (type, join) in conditions ?? new (StateConditionType, LogicalOperator)[0])
                    transition.Condition[type] = new IndividualCondition { ExpectedValue = true, LogicalOperator = join };
                // The transition object is the dictionary key, so each call adds a new entry even
                // with equal settings.
                data.StateTransitions[transition] = target;
            }
            return Set(ScriptableObject.CreateInstance<StateDataSO>(), ("TransitionData", data));
        }

        /// <summary>
        /// Drives one entity's state machine through waits, queued requests, a cooldown, replayed
        /// entries and a poise break.
        /// </summary>
        [Fact]
        public void AnEntityMovesOnByItsTransitionsQueuedRequestsCooldownsAndAStaminaBreak()
        {
            BattleTests.Arena(RoomType.Lab, "Lab");
            // The prefab gets 10 poise and recovers half of it each second after a break.
            var bandit = BattleTests.Prefab<Entity>("Bandit", (StatType.Poise, 10), (StatType.WeakStaminaRecoveryPercent, 0.5f));
            UnityEngine.AddressableAssets.AddressableCatalog.Remove("Bandit");
            var strike = new[] { (StateConditionType.Grounded, LogicalOperator.Or), (StateConditionType.DetectingFrontWall, LogicalOperator.And), (StateConditionType.TargetInMaxAgro, LogicalOperator.And) };
            // Idle goes to Attack at once when the conditions hold (priority 0), or else to Move
            // after 1 second (priority 1).
            bandit.Data[StateType.Idle] = StateData(0, (0, 0, StateType.Attack, strike), (1, 1, StateType.Move, null));
            bandit.Data[StateType.Move] = StateData(0, (0, 0.5f, StateType.Idle, null));
            bandit.Data[StateType.Attack] = StateData(3, (0, 0, StateType.Idle, null));
            bandit.Data[StateType.Detected] = StateData(0, (0, 0, StateType.Idle, null));
            bandit.Data[StateType.Stun] = StateData(0, (0, 0, StateType.Idle, null));
            // The state assets are set before activation so the entity starts with them.
            bandit.gameObject.SetActive(true);
            // The checks close over these locals, so the test changes a condition by assigning to
            // them.
            var (grounded, wall, target) = (true, false, false);
            bandit.ConditionChecks[StateConditionType.Grounded] = () => grounded;
            bandit.ConditionChecks[StateConditionType.DetectingFrontWall] = () => wall;
            bandit.ConditionChecks[StateConditionType.TargetInMaxAgro] = () => target;
            var entered = new List<StateType>();
            System.Action<StateType> onEnter = entered.Add;
            StateEvent.Register(bandit.Core, onEnter);
            try
            {
                // (grounded or wall) and target: without a target Idle waits out its second, then moves.
                Assert.Equal(StateType.Idle, bandit.CurrentState.StateType);
                // At 0.9 seconds Idle's one-second wait has not run out, so no state has been
                // entered.
                EngineLoop.Run(0.9f);
                Assert.Empty(entered);
                EngineLoop.Run(0.2f);
                Assert.Equal(StateType.Move, bandit.CurrentState.StateType);

                // The lowest priority number of the queued requests wins over the state's own transition.
                bandit.EnqueueStateRequest(StateType.Attack, 2);
                bandit.EnqueueStateRequest(StateType.Detected, 1);
                target = true;
                EngineLoop.Run(0.6f);
                // Move comes from the previous step. Detected wins over Attack by its lower number
                // and then returns to Idle. Attack follows, now that target holds, and its
                // unconditional transition goes back to Idle.
                Assert.Equal(new[] { StateType.Move, StateType.Detected, StateType.Idle, StateType.Attack, StateType.Idle }, entered);

                // The attack waits out its cooldown; meanwhile Idle takes its other way.
                entered.Clear();
                EngineLoop.Run(2.8f);
                // The attack's 3-second cooldown has not run out by 2.8 seconds.
                Assert.DoesNotContain(StateType.Attack, entered);
                EngineLoop.Run(0.6f);
                // By 3.4 seconds the cooldown has passed and Attack is entered again.
                Assert.Contains(StateType.Attack, entered);

                // A state set with an enter count replays that many times before it moves on.
                target = false;
                entered.Clear();
                bandit.ChangeState(StateType.Detected, 3);
                for (var i = 0; i < 3; i++) EngineLoop.Tick();
                // ChangeState with a count of 3 enters Detected three times in all over the three
                // ticks, then leaves to Idle.
                Assert.Equal(new[] { StateType.Detected, StateType.Detected, StateType.Detected, StateType.Idle }, entered);

                // A stamina break stuns until the stamina has refilled (half of it a second).
                bandit.Stats.DecreaseCurrent(StatType.Poise, 10);
                Assert.Equal(StateType.Stun, bandit.CurrentState.StateType);
                // At half of 10 per second, the refill takes 2 seconds, so the entity is still
                // stunned at 1.8 seconds and back in Idle at 2.2.
                EngineLoop.Run(1.8f);
                Assert.Equal(StateType.Stun, bandit.CurrentState.StateType);
                EngineLoop.Run(0.4f);
                Assert.Equal(StateType.Idle, bandit.CurrentState.StateType);
            }
            finally
            {
                StateEvent.Unregister(bandit.Core, onEnter);
                BattleTests.Leave();
            }
        }

        /// <summary>
        /// The knockback state stays after the push ends until its grounded condition holds.
        /// </summary>
        [Fact]
        public void AKnockedBackEntityWaitsAfterTheKnockBackUntilItsTransitionHolds()
        {
            BattleTests.Arena(RoomType.Lab, "Lab");
            var bandit = BattleTests.Prefab<Entity>("Bandit");
            UnityEngine.AddressableAssets.AddressableCatalog.Remove("Bandit");
            // The receiver is added to the core here before activation.
            bandit.Core.gameObject.AddComponent<KnockBackReceiver>();
            // Idle has no transitions, so it stays put once entered.
            bandit.Data[StateType.Idle] = StateData(0);
            bandit.Data[StateType.KnockBack] = StateData(0, (0, 0, StateType.Idle, new[] { (StateConditionType.Grounded, LogicalOperator.And) }));
            bandit.gameObject.SetActive(true);
            var grounded = false;
            bandit.ConditionChecks[StateConditionType.Grounded] = () => grounded;
            try
            {
                bandit.KnockBackReceiver.KnockBack(new KnockBackData(this, null, Vector2.right, 1, 0.2f, 1));
                EngineLoop.Run(0.5f);   // the knockback is over in the air
                Assert.Equal(StateType.KnockBack, bandit.CurrentState.StateType);
                grounded = true;
                EngineLoop.Tick();
                // A single frame after landing is enough to leave KnockBack.
                Assert.Equal(StateType.Idle, bandit.CurrentState.StateType);
            }
            finally
            {
                BattleTests.Leave();
            }
        }

        /// <summary>
        /// Each AttackStart of a continuous melee attack takes the next damage info in the list.
        /// </summary>
        [Fact]
        public void EachHitOfAContinuousMeleeAttackUsesTheNextDamageInfo()
        {
            BattleTests.Arena(RoomType.Lab, "Lab");
            var brute = BattleTests.Prefab<Entity>("Brute");
            UnityEngine.AddressableAssets.AddressableCatalog.Remove("Brute");
            var attack = StateData(0);
            // The square hitbox's side records which damage info was used.
            DamageInfo Sized(float size) => new DamageInfo().WithHitBox(new Rect(0, 0, size, size));
            attack.ComponentData[typeof(MeleeAttackData)] = Set(new MeleeAttackData(), ("Continuous", true), ("DamageInfos", new[] { Sized(1), Sized(2), Sized(3) }));
            brute.Data[StateType.Idle] = attack;
            brute.gameObject.SetActive(true);
            var hitBoxes = new List<float>();
            try
            {
                for (var hit = 0; hit < 3; hit++)
                {
                    brute.CurrentState.OnAnimationEvent(AnimationEventType.AttackStart);
                    // The trigger's collider width shows which info this hit used: 1, 2, then 3.
                    hitBoxes.Add(brute.Core.DamageTrigger.GetComponent<BoxCollider2D>().size.x);
                    brute.CurrentState.OnAnimationEvent(AnimationEventType.AttackFinish);
                }
                Assert.Equal(new[] { 1f, 2f, 3f }, hitBoxes);
            }
            finally
            {
                BattleTests.Leave();
            }
        }

        /// <summary>
        /// A continuous damage trigger keeps hitting every target that stays inside it.
        /// </summary>
        [Fact]
        public void AContinuousHitboxTicksEveryTargetThatStaysInIt()
        {
            Scene();
            // The golem is Friendly so that the Enemy bodies count as its targets.
            var golem = Body("Golem", type: EntityType.Friendly);
            var slimes = new[] { Body("Slime"), Body("Bat") };
            foreach (var slime in slimes)
            {
                // Unity sends 2D trigger messages only when one of the colliders has a
                // Rigidbody2D; kinematic keeps the bodies from falling.
                slime.Root.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
                slime.GetComponent<BoxCollider2D>().size = Vector2.one;   // the receiver's hurtbox
            }
            // Marks the golem's trigger as continuous with a tick interval of 0.5 seconds.
            Set(golem.DamageTrigger, ("isContinuous", true), ("duration", 0.5f));
            // The 4 by 4 hitbox spans -2 to 2 around the golem, which covers both bodies at the
            // origin; each hit deals 5 true damage.
            golem.DamageTrigger.EnableCollider(this, golem, Set(new DamageInfo(), ("DamageType", DamageType.True), ("BaseDamage", 5f), ("HitBox", new Rect(-2, -2, 4, 4))));
            EngineLoop.Run(0.6f);   // the first contact and one more tick
            // Two hits of 5 each take 100 health to 90 on both bodies.
            Assert.Equal(new[] { 90f, 90f }, System.Array.ConvertAll(slimes, s => s.GetCoreComponent<Stats>().Health.CurrentValue));
        }

        /// <summary>
        /// The anticipation warning spawned before a ranged shot is switched off when the shot
        /// fires.
        /// </summary>
        [Fact]
        public void ARangedAttacksWarningParticlesGoBackToTheirPoolWhenItFires()
        {
            BattleTests.Arena(RoomType.Lab, "Lab");
            var archer = BattleTests.Prefab<Entity>("Archer");
            UnityEngine.AddressableAssets.AddressableCatalog.Remove("Archer");
            var spark = new GameObject("Spark");
            // The template stays inactive; the warning checked below is its instance.
            spark.SetActive(false);
            Set(ScriptableObject.CreateInstance<EntityConfig>(), ("targetAnticipateParticle", spark)).InitializeCurrent();
            var shoot = StateData(0);
            // Position anticipation is on, with one projectile spawn entry.
            shoot.ComponentData[typeof(RangedAttackData)] = Set(new RangedAttackData(), ("PosAnticipation", true), ("InfoArray", new[] { new[] { new DALROVO.Weapons.ProjectileSpawnInfo() } }));
            archer.Data[StateType.Idle] = shoot;
            archer.gameObject.SetActive(true);
            try
            {
                archer.CurrentState.OnAnimationEvent(AnimationEventType.Anticipation);
                // Unity names instances after their template plus "(Clone)".
                var warning = GameObject.Find("Spark(Clone)");
                Assert.True(warning.activeSelf);
                archer.CurrentState.OnAnimationEvent(AnimationEventType.AttackStart);
                Assert.False(warning.activeSelf);
            }
            finally
            {
                // Clears the static Current config through reflection so later tests do not see
                // this one's particle.
                typeof(ConfigInitSingleton<EntityConfig>).GetProperty("Current").SetValue(null, null);
                BattleTests.Leave();
            }
        }

        /// <summary>
        /// Particles spawned as children by a state's feedback events are returned when the state
        /// exits.
        /// </summary>
        [Fact]
        public void AStatesChildFeedbackParticlesFromEveryEventGoBackToTheirPoolOnExit()
        {
            BattleTests.Arena(RoomType.Lab, "Lab");
            var brute = BattleTests.Prefab<Entity>("Brute");
            UnityEngine.AddressableAssets.AddressableCatalog.Remove("Brute");
            var ember = new GameObject("Ember");   // a pool of its own: returned embers stay queued under this name
            ember.SetActive(false);
            // The particle is a GameObject spawned as a child, so its instances sit under the
            // entity's core.
            var glow = Set(new FeedBacksInfo(), ("ParticleInfo", Set(new ParticleInfo(), ("Type", ParticleType.GameObject), ("Particle", ember), ("AsChild", true))));
            var feedbacks = new FeedBacksOnEventData();
            feedbacks.FeedBackSequences[AnimationEventType.AttackStart] = new List<FeedBacksInfo> { glow };
            var swing = StateData(0);
            swing.ComponentData[typeof(FeedBacksOnEventData)] = feedbacks;
            brute.Data[StateType.Idle] = swing;
            brute.gameObject.SetActive(true);
            try
            {
                brute.CurrentState.OnAnimationEvent(AnimationEventType.AttackStart);
                // Two AttackStart events leave two live instances.
                brute.CurrentState.OnAnimationEvent(AnimationEventType.AttackStart);
                var embers = brute.Core.GetComponentsInChildren<Transform>().Where(child => child.name == "Ember(Clone)").Select(child => child.gameObject).ToList();
                Assert.Equal(2, embers.Count);
                brute.gameObject.SetActive(false);   // the state exits
                // Deactivating the entity exits the state, and every instance the state spawned is
                // switched off.
                Assert.All(embers, particle => Assert.False(particle.activeSelf));
            }
            finally
            {
                BattleTests.Leave();
            }
        }

        /// <summary>
        /// A teleport fades the body out under super armor and dodge, then fades it back in on
        /// landing.
        /// </summary>
        [Fact]
        public void ATeleportFadesOutUnderItsArmorAndDodgeAndFadesBackInWhereItLands()
        {
            BattleTests.Arena(RoomType.Lab, "Lab");
            var mage = BattleTests.Prefab<Entity>("Mage");
            UnityEngine.AddressableAssets.AddressableCatalog.Remove("Mage");
            mage.Core.gameObject.AddComponent<KnockBackReceiver>();
            var teleport = StateData(0);
            teleport.ComponentData[typeof(TeleportMoveData)] = Set(new TeleportMoveData(), ("TeleportData", Set(new TeleportData(), ("EffectsDuration", 0.5f), ("UseSuperArmorDodge", true))));
            mage.Data[StateType.Idle] = teleport;
            mage.gameObject.SetActive(true);
            // Reads the Fade value from the root renderer's property block.
            float Fade()
            {
                var block = new MaterialPropertyBlock();
                mage.Core.RootRenderer.GetPropertyBlock(block);
                return block.GetFloat(ShaderID.Fade);
            }
            try
            {
                EngineLoop.Run(2f);   // the spawn's fade-in
                mage.CurrentState.OnAnimationEvent(AnimationEventType.TeleportStart);
                EngineLoop.Run(0.6f);
                // After 0.6 seconds, more than the 0.5-second effect, the body is fully faded out,
                // dodging and UnStopable.
                Assert.Equal((0f, true, SuperArmorLevel.UnStopable), (Fade(), mage.DamageReceiver.CurrentDodge, mage.KnockBackReceiver.CurrentSuperArmorLevel));
                mage.CurrentState.OnAnimationEvent(AnimationEventType.TeleportFinish);
                EngineLoop.Run(0.6f);
                // After the finish and another 0.6 seconds, the fade is back to 1 and dodge is
                // off.
                Assert.Equal((1f, false), (Fade(), mage.DamageReceiver.CurrentDodge));
            }
            finally
            {
                BattleTests.Leave();
            }
        }

        // A free pickup that shows what the player's interaction asks of it (it draws no prompt).
        private sealed class Altar : POBPickup
        {
            /// <summary>
            /// Records each interaction call in order; the tests compare it as a whole.
            /// </summary>
            public readonly List<string> Log = new();
            /// <summary>
            /// The interaction is timed on release; the tests show this matters only for refundable
            /// pickups.
            /// </summary>
            protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.OnRelease;
            /// <summary>
            /// The empty lifecycle overrides keep the base setup out of this test double.
            /// </summary>
            protected override void Awake() { }
            protected override void OnEnable() { }
            protected override void OnDisable() { }
            public override void EnableInteraction() => Log.Add("shown");
            public override void DisableInteraction() => Log.Add("hidden");
            public override void HandleInteract(Core core) => Log.Add("used");
            public override void HandleInteractHold(Core core) => Log.Add("held");
        }

        /// <summary>
        /// Focus goes to the nearest pickup in reach, a press counts only after a frame in focus,
        /// and refundable pickups tell a tap from a hold.
        /// </summary>
        [Fact]
        public void TheNearestPickupInReachTakesATapOrAHoldOnlyAfterAFrameInFocus()
        {
            Scene();
            var hero = Body("Hero", type: EntityType.Player);
            var reach = hero.gameObject.AddComponent<Interaction>();
            Altar Place(string name, float x, bool refundable)
            {
                var altar = new GameObject(name).AddComponent<Altar>();
                Set(altar, ("RefundAble", refundable)).transform.position = new Vector3(x, 0, 0);
                reach.SendMessage("OnTriggerEnter2D", altar.gameObject.AddComponent<BoxCollider2D>());   // the physics engine's trigger
                return altar;
            }
            // Invokes the input manager's private static OnInteract delegate with the button
            // state, as real input would.
            void Press(bool down) => ((System.Action<bool>)typeof(POBInputManager).GetField("OnInteract", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))(down);
            // Ticks the loop and runs the hero's LogicUpdate each frame until the given seconds of
            // deltaTime have passed.
            void Frames(float seconds) { for (var t = 0f; t < seconds; t += Time.deltaTime) { EngineLoop.Tick(); hero.LogicUpdate(); } }
            var availability = new List<bool>();
            System.Action<bool> onAvailable = availability.Add;
            Interaction.OnAvailabilityChanged += onAvailable;
            try
            {
                var far = Place("Far", 1f, false);
                Frames(0.01f);
                // Focus came in the frame just run, so this press has no effect.
                Press(true);   // the focus has just come: ignored
                Frames(0.01f);
                Press(true);   // a pickup that can't be refunded acts on the press
                // A non-refundable pickup acts on the press itself.
                Assert.Equal(new[] { "shown", "used" }, far.Log);

                // A nearer one takes the focus; a refundable pickup takes a tap on release, and a long hold instead of it.
                var near = Place("Near", 0.5f, true);
                // The nearer pickup takes focus, and the far one logs "hidden".
                Frames(0.05f);
                Press(true);
                Press(false);
                // This press is held for more than a second, which gives "held" in place of a
                // tap's "used".
                Press(true);
                Frames(1.1f);
                Press(false);
                Assert.Equal(new[] { "shown", "used", "held", "shown" }, near.Log);   // a hold lets go of the focus
                reach.SendMessage("OnTriggerExit2D", near.GetComponent<BoxCollider2D>());
                // With the near pickup out of reach, the far one gets focus back and logs "shown".
                Frames(0.05f);
                reach.SendMessage("OnTriggerExit2D", far.GetComponent<BoxCollider2D>());
                Assert.Equal(new[] { "shown", "used", "hidden", "shown", "hidden" }, far.Log);
                // Availability changes six times, alternating from true, and ends false once
                // nothing is in reach.
                Assert.Equal(new[] { true, false, true, false, true, false }, availability);
            }
            finally
            {
                // OnAvailabilityChanged is static, so the handler must be removed even when an
                // assertion fails.
                Interaction.OnAvailabilityChanged -= onAvailable;
            }
        }
    }
}
