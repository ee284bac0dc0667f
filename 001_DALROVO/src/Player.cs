/*
 * Runs the single persistent player object. It collects the core components in Awake and builds
 * the movement and combat state machine in Start. Update and FixedUpdate pass ticks to the current
 * state only while RuntimeState is Gameplay. The class selection is read from the permanent save
 * by LoadClass and GetData, then broadcast on PlayerInitClassEvent so that SetClass can set up the
 * skill and ultimate handlers. Run-scoped health, blood energy and buffs move through run keys,
 * and version counters replay loads that fired before Start. Extraction isolation, menu parking
 * and restart paths reset transient state, and external requests for perfect dodges or ability
 * actions are checked before any state change.
 */
using Sirenix.OdinInspector;
using UnityEngine;
using DALROVO.Extraction;
using TelnoLio;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.AbilitySystem;
using DALROVO.POBUtilities;

namespace DALROVO
{
    /// <summary>
    /// Unity adds a Rigidbody2D and a BoxCollider2D to the GameObject if they are missing when this
    /// component is attached in the editor.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D), typeof(BoxCollider2D))]
    public class Player : PersistentSingleton<Player>
    {
        /// <summary>
        /// MenuParked is the starting value and is restored by OnDisable, ParkForMenuRuntime and
        /// SetPlayerActive(false). Only ActivateGameplayRuntime sets Gameplay, which unlocks
        /// ticking, saving, animation events and damage reactions.
        /// </summary>
        public enum PlayerRuntimeState
        {
            MenuParked,
            Gameplay
        }

        public Core Core { get; private set; }
        public Stats Stats { get; private set; }
        public PlayerInventory Inventory { get; private set; }
        /// <summary>
        /// The null-conditional returns null until Awake assigns Inventory, so callers such as
        /// RegisterPlayerParamChangeEvents must check for null.
        /// </summary>
        public PlayerParamCollection PlayerParams => Inventory?.PlayerParams;
        public PlayerRuntimeState RuntimeState { get; private set; } = PlayerRuntimeState.MenuParked;
        public bool IsGameplayRuntimeActive => RuntimeState == PlayerRuntimeState.Gameplay;
        /// <summary>
        /// Returns true when no player instance exists or when the core belongs to someone else, so
        /// only the player's own core is gated. For example, an enemy core gives true, and the
        /// player's core gives false while the player is parked.
        /// </summary>
        public static bool IsGameplayRuntimeActiveFor(Core core)
        {
            var player = Instance;
            return player == null || player.Core != core || player.IsGameplayRuntimeActive;
        }
        public PlayerStateMachine StateMachine { get; private set; }

        #region States

        public PlayerIdleState IdleState { get; private set; }
        public PlayerBrakeState BrakeState { get; private set; }
        public PlayerMoveState MoveState { get; private set; }
        public PlayerMoveDownState DownState { get; private set; }

        public PlayerJumpState JumpState { get; private set; }
        public PlayerInAirState InAirState { get; private set; }
        public PlayerGroundPoundState GroundPoundState { get; private set; }
        public PlayerGroundPoundLandState GroundPoundLandState { get; private set; }
        public PlayerLandState LandState { get; private set; }
        public PlayerWallSlideState WallSlideState { get; private set; }
        public PlayerLedgeClimbState LedgeClimbState { get; private set; }
        public PlayerWallJumpState WallJumpState { get; private set; }
        public PlayerDashState DashState { get; private set; }
        public PlayerDodgeState DodgeState { get; private set; }
        public PlayerAttackState PrimaryAttackState { get; private set; }
        public PlayerAttackState SecondaryAttackState { get; private set; }
        public PlayerSprintState SprintState { get; private set; }
        public PlayerUltimateState UltimateState { get; private set; }
        public PlayerSkillState SkillState { get; private set; }
        public PlayerAbilityActionState AbilityActionState { get; private set; }
        public PlayerStunState StunState { get; private set; }
        public PlayerCrouchIdleState CrouchIdleState { get; private set; }
        public PlayerRiseState RiseState { get; private set; }
        public PlayerSlideState SlideState { get; private set; }

        public PlayerDeathState DeathState { get; private set; }

        #endregion

        #region Debug UI 

        /// <summary>
        /// The field: target puts the serialization attribute on the auto-property's backing field,
        /// so the value can be edited in the inspector while the setter stays private.
        /// </summary>
        [field: SerializeField] public bool DebugState { get; private set; }

        #endregion

        private Movement movement;
        private KnockBackReceiver knockBackReceiver;
        private BuffReceiver buffReceiver;
        private Death death;
        /// <summary>
        /// Both counters start at 0 and store the last TriggerVersion this instance handled.
        /// ReplayStartupLoadsIfNeeded compares them with the events' current versions.
        /// </summary>
        private int handledLoadGameVersion;
        private int handledLoadPlayerVersion;
        public Animator Anim { get; private set; }

        public PlayerAnimationEventHandler AnimationEventHandler { get; private set; }

        /// <summary>
        /// ActionDisableRegistry answers IsActionDisabled and WeaponEquipDisableRegistry answers
        /// IsWeaponEquipDisabled. Disable, parking, new-run clearing and restart all clear both
        /// registries.
        /// </summary>
        public PlayerActionDisableRegistry ActionDisableRegistry { get; } = new PlayerActionDisableRegistry();
        public PlayerActionDisableRegistry WeaponEquipDisableRegistry { get; } = new PlayerActionDisableRegistry();
        private IPlayerAutoPilotController autoPilotController; 

        /// <summary>
        /// The static constructor runs once for the type, before any instance may exist. That is
        /// why the handler is static and looks up Instance itself.
        /// </summary>
        static Player()
        {
            SlotSwitchedEvent.Register(OnSlotSwitched);
        }

        /// <summary>
        /// Skipped while extraction isolation owns the player or during a dry-run switch. Otherwise
        /// the class is reloaded for the new slot and broadcast so that SetClass sets up the skill
        /// and ultimate again. Does nothing when there is no instance.
        /// </summary>
        private static void OnSlotSwitched(int newSlotIndex)
        {
            if (ExtractionRouteRuntime.BlocksMainOwnership) return;
            if (SaveUtilities.SlotSwitchDryRun) return;

            if (Instance != null)
            {
                Instance.LoadClass();

                PlayerInitClassEvent.Trigger(Instance.Core, Instance.CurrentClassSaveData);
            }
        }
        
        /// <summary>
        /// SaveData writes these keys and the load methods read them, so every write and its
        /// matching read use the same constant.
        /// </summary>
        const string HealthKey = "Health";
        const string BloodEnergyKey = "BloodPool";
        const string BuffKey = "PlayerBuff";
        /// <summary>
        /// Registered on SaveGameEvent in Start. The three guards stop writes while the player is
        /// isolated, parked or inactive, so a menu-parked player never overwrites run keys. The
        /// inventory saves its own data after the vitals and buffs.
        /// </summary>
        private void SaveData()
        {
            if (ExtractionRouteRuntime.BlocksMainOwnership) return;
            if (!IsGameplayRuntimeActive) return;
            if (!gameObject.activeSelf) return;
            EndlessCardCountDiagnostics.MeasureRuntimeRoute(
                EndlessCardCountDiagnosticRoute.PlayerSaveData,
                () =>
                {
                    SaveUtilities.AddRunKey(HealthKey, Stats.Health.CurrentValue);
                    SaveUtilities.AddRunKey(BloodEnergyKey, Stats.BloodEnergy.CurrentValue);
                    SaveUtilities.AddRunKey(BuffKey, buffReceiver.SaveBuffs());
                    Inventory.SaveData();
                });

        }

        /// <summary>
        /// Order matters. LoadClass sets CurrentClassSaveData, which the class-passive preparation
        /// and the inventory load then read. Triggering PlayerInitClassEvent reaches SetClass,
        /// registered on this Core in Start. The drone refresh comes last so that it sees the
        /// loaded inventory.
        /// </summary>
        private void LoadData()
        {
            if (ExtractionRouteRuntime.BlocksMainOwnership) return;
            LoadClass();
            Inventory.AbilityInventory?.PrepareClassPassiveForLoad(CurrentClassSaveData);
            Inventory.LoadData();
            PlayerInitClassEvent.Trigger(Core, CurrentClassSaveData);
            RefreshDroneSelectionAfterLoad();
        }

        /// <summary>
        /// Recording the version after loading stops ReplayStartupLoadsIfNeeded from handling the
        /// same LoadGameEvent a second time.
        /// </summary>
        private void HandleLoadGameEvent()
        {
            LoadData();
            handledLoadGameVersion = LoadGameEvent.TriggerVersion;
        }

        /// <summary>
        /// Buffs always load here. Vitals can still skip themselves when an endless checkpoint
        /// restore is in use.
        /// </summary>
        private void LoadPlayerData()
        {
            if (ExtractionRouteRuntime.BlocksMainOwnership) return;
            LoadBuffData();
            LoadVitals();
        }

        private void HandleLoadPlayerEvent()
        {
            LoadPlayerData();
            handledLoadPlayerVersion = LoadPlayerEvent.TriggerVersion;
        }

        private void LoadBuffData()
        {
            // The current buff snapshot is passed as the default argument of LoadRunKey.
            buffReceiver.LoadBuffs(SaveUtilities.LoadRunKey(BuffKey, buffReceiver.SaveBuffs()));
        }

        private void LoadVitals()
        {
            // Under endless checkpoint restore, health and blood energy are left as they are, even
            // though LoadBuffData has already applied the saved buffs.
            if (EndlessUtilities.ShouldUseEndlessCheckpointRestore)
                return;

            Stats.Health.SetCurrent(SaveUtilities.LoadRunKey(HealthKey, Stats.Health.CurrentValue));
            Stats.BloodEnergy.SetCurrent(SaveUtilities.LoadRunKey(BloodEnergyKey, Stats.BloodEnergy.CurrentValue));
        }

        /// <summary>
        /// Called at the end of Start, after the load handlers are registered, to catch events
        /// raised before registration. For example, if LoadGameEvent.TriggerVersion is 3 and
        /// handledLoadGameVersion is 0, HandleLoadGameEvent runs once and stores 3. A later version
        /// 4 then arrives through the registered handler instead.
        /// </summary>
        private void ReplayStartupLoadsIfNeeded()
        {
            if (LoadGameEvent.TriggerVersion > handledLoadGameVersion)
            {
                HandleLoadGameEvent();
            }

            if (LoadPlayerEvent.TriggerVersion > handledLoadPlayerVersion)
            {
                HandleLoadPlayerEvent();
            }

            // Gameplay may reactivate through either LoadGameEvent or
            // LoadPlayerEvent, after the active drone set was already loaded.
            // Recompute before declaring startup replay complete.
            RefreshDroneSelectionAfterLoad();
        }

        private void RefreshDroneSelectionAfterLoad()
        {
            Inventory.AbilityInventory?.RefreshDroneSelection();
        }

        /// <summary>
        /// Core is resolved first because every other lookup goes through it. The Animator and the
        /// animation event handler are found under Core.RootRenderer rather than on this object.
        /// Awake runs before Start, so the subscriptions in Start can rely on these fields.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            Core = GetComponentInChildren<Core>();

            Stats = Core.GetCoreComponent<Stats>();
            Inventory = Core.GetCoreComponent<PlayerInventory>();
            knockBackReceiver = Core.GetCoreComponent<KnockBackReceiver>();
            movement = Core.GetCoreComponent<Movement>();
            buffReceiver = Core.GetCoreComponent<BuffReceiver>();
            death = Core.GetCoreComponent<Death>();
            Anim = Core.RootRenderer.GetComponentInChildren<Animator>();
            AnimationEventHandler = Core.RootRenderer.GetComponentInChildren<PlayerAnimationEventHandler>();

            autoPilotController = PlayerAutoPilotControllerResolver.GetOrAdd(this);
        }

        /// <summary>
        /// OnDisable sets MenuParked so that ticks and handlers stop. It drops the request
        /// subscriptions, which OnEnable adds back, and leaves the save and load subscriptions in
        /// place. The null-conditionals cover a disable that happens before Start has built the
        /// states.
        /// </summary>
        private void OnDisable()
        {
            RuntimeState = PlayerRuntimeState.MenuParked;
            ActionDisableRegistry.Clear();
            WeaponEquipDisableRegistry.Clear();
            UnregisterPlayerStateRequestEvents();
            SaveUtilities.ClearDirty();
            StateMachine?.ChangeState(IdleState);
            UltimateState?.UltimateEnd();
            movement?.SetVelocityZero();
        }

        /// <summary>
        /// In Unity, OnEnable runs after Awake on first activation, so Core is normally set. The
        /// register method returns early if it is not.
        /// </summary>
        private void OnEnable()
        {
            RegisterPlayerStateRequestEvents();
        }

        /// <summary>
        /// SetClass is registered before the first trigger. Init must run before that trigger
        /// because SetClass calls SkillState and UltimateState. The load handlers are registered
        /// before the replay check so that no event is missed or handled twice. OnDestroy undoes
        /// each subscription made here.
        /// </summary>
        private void Start()
        {
            PlayerInitClassEvent.Register(Core, SetClass);
            LoadClass();
            Init();
            RegisterPlayerParamChangeEvents();
            PlayerInitClassEvent.Trigger(Core, CurrentClassSaveData);

            SaveGameEvent.Register(SaveData);
            LoadGameEvent.Register(HandleLoadGameEvent);
            LoadPlayerEvent.Register(HandleLoadPlayerEvent);

            ReplayStartupLoadsIfNeeded();

            knockBackReceiver.OnKnockBack += OnKnockBack;
            AnimationEventHandler.OnAnimationEvent += AnimationEventTrigger;
            AnimationEventHandler.OnTceAnimationEvent += TceAnimationEventTrigger;
            // Blood energy changes add stacks to both the ultimate and the skill handlers, and
            // reaching zero ends the ultimate. These lines depend on Init having created the
            // states.
            Stats.BloodEnergy.OnValueChange += UltimateState.SkillHandler.IncreaseStack;
            Stats.BloodEnergy.OnValueChange += SkillState.SkillHandler.IncreaseStack;
            Stats.BloodEnergy.OnCurrentValueZero += UltimateState.UltimateEnd;
            death.OnSpawnDeathBody += HandleDeath;
        }

        /// <summary>
        /// Each removal here matches a subscription from Start, and both attack states are disposed
        /// after the handlers are detached.
        /// </summary>
        private void OnDestroy()
        {
            UnregisterPlayerParamChangeEvents();
            SaveGameEvent.Unregister(SaveData);
            LoadGameEvent.Unregister(HandleLoadGameEvent);
            LoadPlayerEvent.Unregister(HandleLoadPlayerEvent);
            PlayerInitClassEvent.Unregister(Core, SetClass);
            knockBackReceiver.OnKnockBack -= OnKnockBack;
            AnimationEventHandler.OnAnimationEvent -= AnimationEventTrigger;
            AnimationEventHandler.OnTceAnimationEvent -= TceAnimationEventTrigger;
            Stats.BloodEnergy.OnValueChange -= UltimateState.SkillHandler.IncreaseStack;
            Stats.BloodEnergy.OnValueChange -= SkillState.SkillHandler.IncreaseStack;
            Stats.BloodEnergy.OnCurrentValueZero -= UltimateState.UltimateEnd;
            death.OnSpawnDeathBody -= HandleDeath;
            PrimaryAttackState.Dispose();
            SecondaryAttackState.Dispose();
        }

        /// <summary>
        /// Removing before adding means a repeated call still leaves exactly one subscription.
        /// Nothing is subscribed while PlayerParams is null.
        /// </summary>
        private void RegisterPlayerParamChangeEvents()
        {
            if (PlayerParams == null) return;
            PlayerParams.ParamChanged -= HandlePlayerParamChanged;
            PlayerParams.ParamChanged += HandlePlayerParamChanged;
        }

        private void UnregisterPlayerParamChangeEvents()
        {
            if (PlayerParams == null) return;
            PlayerParams.ParamChanged -= HandlePlayerParamChanged;
        }

        /// <summary>
        /// AmountOfJumps is the only parameter handled. A change to it makes JumpState reset its
        /// remaining-jump count.
        /// </summary>
        private void HandlePlayerParamChanged(PlayerParamType type)
        {
            if (type == PlayerParamType.AmountOfJumps)
            {
                JumpState?.ResetAmountOfJumpsLeft();
            }
        }
        /// <summary>
        /// All states share one StateMachine, and each gets a distinct StateType. Several share a
        /// string argument: "inAir" for DownState, InAirState and WallJumpState, "attack" for both
        /// attack states, and "skill" for SkillState and AbilityActionState. The two attack states
        /// differ only in their WeaponType.
        /// </summary>
        private void Init()
        {
            StateMachine = new PlayerStateMachine();
            IdleState = new PlayerIdleState(this, StateMachine, "idle", StateType.SpecialAbility_3);
            BrakeState = new PlayerBrakeState(this, StateMachine, "brake", StateType.SpecialAbility_4);
            MoveState = new PlayerMoveState(this, StateMachine, "move", StateType.SpecialAbility_5);
            DownState = new PlayerMoveDownState(this, StateMachine, "inAir", StateType.SpecialAbility_6);
            JumpState = new PlayerJumpState(this, StateMachine, "jump", StateType.SpecialAbility_7);
            InAirState = new PlayerInAirState(this, StateMachine, "inAir", StateType.SpecialAbility_8);
            GroundPoundState = new PlayerGroundPoundState(this, StateMachine, "groundPound", StateType.SpecialAbility_9);
            GroundPoundLandState = new PlayerGroundPoundLandState(this, StateMachine, "groundPoundLand", StateType.SpecialAbility_2);
            LandState = new PlayerLandState(this, StateMachine, "land", StateType.SpecialAbility_10);
            WallSlideState = new PlayerWallSlideState(this, StateMachine, "wallSlide", StateType.SpecialAbility_11);
            LedgeClimbState = new PlayerLedgeClimbState(this, StateMachine, "ledgeClimbState", StateType.SpecialAbility_12);
            WallJumpState = new PlayerWallJumpState(this, StateMachine, "inAir", StateType.SpecialAbility_13);
            DashState = new PlayerDashState(this, StateMachine, "dash", StateType.SpecialAbility_1);
            DodgeState = new PlayerDodgeState(this, StateMachine, "dodge", StateType.SpecialAbility_0);
            PrimaryAttackState = new PlayerAttackState(this, StateMachine, "attack", WeaponType.Primary, StateType.SpecialAbility_14);
            SecondaryAttackState = new PlayerAttackState(this, StateMachine, "attack", WeaponType.Secondary, StateType.SpecialAbility_15);
            SprintState = new PlayerSprintState(this, StateMachine, "sprint", StateType.SpecialAbility_16);
            UltimateState = new PlayerUltimateState(this, StateMachine, "ultimate", StateType.SpecialAbility_17);
            StunState = new PlayerStunState(this, StateMachine, "stun", StateType.SpecialAbility_18);
            SkillState = new PlayerSkillState(this, StateMachine, "skill", StateType.SpecialAbility_19);
            AbilityActionState = new PlayerAbilityActionState(this, StateMachine, "skill", StateType.SpecialAbility_26);
            CrouchIdleState = new PlayerCrouchIdleState(this, StateMachine, "crouchIdle", StateType.SpecialAbility_20);
            RiseState = new PlayerRiseState(this, StateMachine, "rise", StateType.SpecialAbility_21);
            SlideState = new PlayerSlideState(this, StateMachine, "slide", StateType.SpecialAbility_22);
            DeathState = new PlayerDeathState(this, StateMachine, "death", StateType.SpecialAbility_25);

            StateMachine.Initialize(IdleState);
        }

        /// <summary>
        /// Core.LogicUpdate runs whenever gameplay is active. State logic, the buff UI and the
        /// ultimate and skill updates run only when EffectiveTimeScale is above 0. For example, at
        /// a time scale of 0 the core still ticks but the current state is frozen.
        /// </summary>
        private void Update()
        {
            if (!IsGameplayRuntimeActive) return;
            Core.LogicUpdate();

            if (Core.EffectiveTimeScale <= 0) return;

            StateMachine.CurrentState.LogicUpdate();

            //update ui cooldown
            MonoSingleton<CoolDownUIManager>.Instance?.UpdateBuffUI(buffReceiver.Buffs);

            UltimateState.UpdateUlt();
            SkillState.UpdateSkill();

            // With the AlwaysSuperCancel passive, DashState.CanDash is called every unfrozen
            // frame.
            if (Core.PassiveData && Core.PassiveData.AlwaysSuperCancel)
                DashState.CanDash();
        }

        /// <summary>
        /// Uses the same gating as Update: core physics always runs during gameplay, and state
        /// physics is skipped at a time scale of 0 or below.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsGameplayRuntimeActive) return;
            Core.PhysicUpdate();

            if (Core.EffectiveTimeScale <= 0) return;

            StateMachine.CurrentState.PhysicsUpdate();
        }

        #region Player Data Management

        /// <summary>
        /// GetData and SetClass assign CurrentClassSaveData. ClassData and CurrentTierData are
        /// derived from it in GetData, and the derived properties below read through them.
        /// </summary>
        public ClassSaveData CurrentClassSaveData { get; private set; }
        public ClassData ClassData { get; private set; }
        public ClassTierData CurrentTierData { get; private set; }

        public PlayerClassType CurrentClassType => CurrentClassSaveData.Class;
        public ClassTier CurrentClassTier => CurrentClassSaveData.Tier;

        public SkillDataSO SkillData => CurrentTierData.SkillData;
        public SkillDataSO UltData => CurrentTierData.UltimateData;

        /// <summary>
        /// Configuration is looked up again on every access. playerData supplies the base values
        /// for every parameter getter and is what LoadClass passes to Core.SetEntityData.
        /// </summary>
        private static POBAssetsData pobAssets => ConfigInitSingleton<POBAssetsData>.Current;
        private static PlayerData playerData => pobAssets.PlayerData;

        /// <summary>
        /// The selection is read from the permanent save, migrated, normalised and restored to an
        /// unlocked class and tier before it is applied. It is written back only if one of those
        /// steps changed it. Any exception from the try block lands in the catch, including the
        /// InvalidOperationException thrown inside it, and the catch retries with fresh defaults.
        /// </summary>
        void LoadClass()
        {
            try
            {
                ClassSaveData saved = SaveUtilities.LoadPermKey(
                    SaveUtilities.ClassDataKey, ClassSaveData.DefaultData());

                // Transition-only migration: older saves only stored
                // Class01/Tier01 as unlocked. New defaults can include
                // Class02+/Tier02+, so a valid normal save must not be forced
                // back to 01. Restore only unavailable explicit selections.
                bool migratedLegacyDefaultUnlocks =
                    saved.MigrateLegacyDefaultUnlocks();
                // The requested values are captured after migration but before normalisation and
                // restore. So if either of those two steps changes Class or Tier, the result
                // counts as recovered and a warning is logged.
                PlayerClassType requestedClass = saved.Class;
                ClassTier requestedTier = saved.Tier;
                bool normalizedPromotedClass5Tier =
                    saved.NormalizePromotedClass5Tier(
                        pobAssets.GetClassData(PlayerClassType.Class5));

                // The ref parameter lets the evaluator rewrite the selection in place. A false
                // return means no unlocked tier exists anywhere, and throwing sends control to the
                // default fallback.
                if (!ClassTierUnlockEvaluator.TryRestoreSelection(
                        ref saved, pobAssets.ClassData))
                {
                    throw new System.InvalidOperationException(
                        "No unlocked class tier is available in the class configuration.");
                }

                bool recoveredUnavailableSelection =
                    requestedClass != saved.Class ||
                    requestedTier != saved.Tier;
                if (recoveredUnavailableSelection)
                {
                    Debug.LogWarning(
                        $"[Save] Recovered unavailable class {requestedClass}/{requestedTier} " +
                        $"to {saved.Class}/{saved.Tier}; unlocks and progress retained.");
                }

                GetData(saved);
                Core.SetEntityData(playerData);
                // An unchanged load writes nothing. The write stores CurrentClassSaveData, which
                // GetData has just assigned, and flushes only dirty keys. A failed flush is logged
                // and the write is deferred, not retried here.
                if (migratedLegacyDefaultUnlocks ||
                    normalizedPromotedClass5Tier ||
                    recoveredUnavailableSelection)
                {
                    SaveUtilities.AddPermKey(
                        SaveUtilities.ClassDataKey, CurrentClassSaveData);
                    if (!SaveUtilities.TryFlushDirtyOnly())
                    {
                        Debug.LogWarning(
                            "[Save] Class unlock migration/recovery write deferred.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Corrupt save fallback: default class
                Debug.LogError($"[Save] Failed to load class data: {ex.Message}. Using default class.");
                // The fallback runs fresh defaults through the same restore and writes nothing
                // back. If even the defaults have no unlocked tier, the error is rethrown with the
                // original exception attached.
                ClassSaveData defaultSave = ClassSaveData.DefaultData();
                if (!ClassTierUnlockEvaluator.TryRestoreSelection(
                        ref defaultSave, pobAssets.ClassData))
                {
                    throw new System.InvalidOperationException(
                        "Cannot initialize player: no unlocked class tier is available.", ex);
                }
                GetData(defaultSave);
                Core.SetEntityData(playerData);
            }
        }

        /// <summary>
        /// Handles PlayerInitClassEvent for this Core. It stores the selection, derives the class
        /// and tier data again, and then sets up the skill and ultimate from that tier. Init must
        /// already have created the states.
        /// </summary>
        void SetClass(ClassSaveData saved)
        {
            CurrentClassSaveData = saved;
            GetData(saved);

            SkillState.InitSkill(SkillData);
            UltimateState.InitUlt(UltData);
        }

        /// <summary>
        /// Normalisation happens before the tier lookup so that GetTierData receives the normalised
        /// tier. The tier's passive data is then pushed to Core, which is what Update's
        /// AlwaysSuperCancel check reads.
        /// </summary>
        void GetData(ClassSaveData saved)
        {
            saved.NormalizePromotedClass5Tier(
                pobAssets.GetClassData(PlayerClassType.Class5));

            this.ClassData = pobAssets.GetClassData(saved.Class);
            CurrentClassSaveData = saved;
            CurrentTierData = this.ClassData.GetTierData(CurrentClassSaveData.Tier);

            Core.SetPassiveData(CurrentTierData.PassiveData);
        }


        #endregion

        #region PlayerParam Helpers

        /// <summary>
        /// The ?? applies to the whole chain. It returns baseValue when Inventory or PlayerParams
        /// is null, or when GetFloat yields null. For example, before Awake, GetDashCost returns
        /// playerData.DashStamina unchanged.
        /// </summary>
        public float GetPlayerParam(PlayerParamType type, float baseValue)
        {
            return Inventory?.PlayerParams?.GetFloat(type, baseValue) ?? baseValue;
        }

        /// <summary>
        /// Both damage numbers pass through PlayerParams, with the action's own BaseDamage and
        /// DamageVector as defaults, and are then written into the returned info.
        /// </summary>
        public DALROVO.Utilities.DamageInfo GetPlayerActionDamageInfo(
            DALROVO.Utilities.DamageInfo actionDamageInfo,
            PlayerParamType baseDamageParam,
            PlayerParamType damageVectorParam)
        {
            return ApplyPlayerActionDamageValues(
                actionDamageInfo,
                GetPlayerParam(baseDamageParam, actionDamageInfo.BaseDamage),
                GetPlayerParam(damageVectorParam, actionDamageInfo.DamageVector));
        }

        /// <summary>
        /// Each WithValue result is assigned back to the local, so the returned info carries both
        /// overrides.
        /// </summary>
        public static DALROVO.Utilities.DamageInfo ApplyPlayerActionDamageValues(
            DALROVO.Utilities.DamageInfo actionDamageInfo,
            float baseDamage,
            float damageVector)
        {
            var runtimeDamageInfo = actionDamageInfo;
            runtimeDamageInfo = runtimeDamageInfo.WithValue(
                DALROVO.Utilities.DamageInfoValueType.BaseDamage,
                baseDamage);
            runtimeDamageInfo = runtimeDamageInfo.WithValue(
                DALROVO.Utilities.DamageInfoValueType.DamageVector,
                damageVector);
            return runtimeDamageInfo;
        }

        /// <summary>
        /// GetInt receives minimumValue, which defaults to 1. The fallback path returns baseValue
        /// without applying that minimum, so a base of 0 with no inventory returns 0, not 1.
        /// </summary>
        public int GetPlayerParamInt(PlayerParamType type, int baseValue, int minimumValue = 1)
        {
            return Inventory?.PlayerParams?.GetInt(type, baseValue, minimumValue) ?? baseValue;
        }

        /// <summary>
        /// isBackDash picks both the parameter key and the playerData base value. Forward and back
        /// dashes are therefore tuned independently, and the same holds for GetDashVelocity.
        /// </summary>
        public float GetDashTime(bool isBackDash)
        {
            return GetPlayerParam(
                isBackDash ? PlayerParamType.BackDashTime : PlayerParamType.DashTime,
                isBackDash ? playerData.BackDashTime : playerData.DashTime);
        }

        public float GetDashVelocity(bool isBackDash)
        {
            return GetPlayerParam(
                isBackDash ? PlayerParamType.BackDashVelocity : PlayerParamType.DashVelocity,
                isBackDash ? playerData.BackDashVelocity : playerData.DashVelocity);
        }

        public float GetDashCost()
        {
            return GetPlayerParam(PlayerParamType.DashCost, playerData.DashStamina);
        }

        public int GetAmountOfJumps()
        {
            return GetPlayerParamInt(PlayerParamType.AmountOfJumps, playerData.AmountOfJumps);
        }

        public float GetSprintStaminaCost()
        {
            return GetPlayerParam(PlayerParamType.SprintStamina, playerData.SprintStamina);
        }

        public float GetSlideStartVelocity()
        {
            return GetPlayerParam(PlayerParamType.SlideStartVelocity, playerData.SlideStartVelocity);
        }

        public float GetSlideTime()
        {
            return GetPlayerParam(PlayerParamType.SlideTime, playerData.SlideTime);
        }

        public float GetSlideBrakeTime()
        {
            return GetPlayerParam(PlayerParamType.SlideBrakeTime, playerData.SlideBrakeTime);
        }

        /// <summary>
        /// Unlike the other getters, the base value comes from the caller rather than from
        /// playerData.
        /// </summary>
        public float GetMaxAttackSpeed(float baseValue)
        {
            return GetPlayerParam(PlayerParamType.MaxAttackSpeed, baseValue);
        }

        #endregion

        /// <summary>
        /// Clears run-scoped player runtime state that must not leak from a previous death/raid.
        /// Save-owned Class/class XP and Inventory/Ability layers keep their own rules.
        /// </summary>
        public void ClearTransientRunStateForNewRun()
        {
            // The null-conditional allows this call before Awake has resolved buffReceiver.
            buffReceiver?.ClearAllBuffsForNewRun();
            ActionDisableRegistry.Clear();
            WeaponEquipDisableRegistry.Clear();
            AbilityHandler.ClearTriggerHistory();
        }

        /// <summary>
        /// 主 Player 维持唯一 RuntimeIndex 0，只投影/擦除 Route-local 状态。
        /// </summary>
        internal void EnterExtractionRouteIsolation()
        {
            if (!ExtractionRouteRuntime.BlocksMainOwnership) return;
            ClearTransientRunStateForNewRun();
            Inventory?.EnterExtractionRouteIsolation();
            ExtractionRouteRuntime.RequestCharacterProjection(this);
        }

        /// <summary>
        /// Asks for the projection again without clearing anything, and only while the route owns
        /// the player.
        /// </summary>
        internal void RebuildExtractionCharacterProjection()
        {
            if (!ExtractionRouteRuntime.BlocksMainOwnership) return;
            ExtractionRouteRuntime.RequestCharacterProjection(this);
        }

        /// <summary>
        /// Runs without the BlocksMainOwnership check that LoadData has. It clears the projection
        /// first, then repeats LoadData's sequence, with null-conditionals on the inventory.
        /// </summary>
        internal void LeaveExtractionRouteIsolation()
        {
            ExtractionRouteRuntime.RequestCharacterProjectionClear(this);
            LoadClass();
            Inventory?.AbilityInventory?.PrepareClassPassiveForLoad(CurrentClassSaveData);
            Inventory?.LoadData();
            PlayerInitClassEvent.Trigger(Core, CurrentClassSaveData);
            RefreshDroneSelectionAfterLoad();
        }

        /// <summary>
        /// Moves the persistent gameplay object to a review/return position without changing its active state.
        /// </summary>
        public void ParkForMenuRuntime()
        {
            RuntimeState = PlayerRuntimeState.MenuParked;
            ActionDisableRegistry.Clear();
            WeaponEquipDisableRegistry.Clear();
            SetPlayerPosition(Vector3.down * 20);
            SaveUtilities.ClearDirty();
            StateMachine?.ChangeState(IdleState);
            UltimateState?.UltimateEnd();
            movement?.SetVelocityZero();
            Inventory?.AbilityInventory?.ClearDroneRuntime();
        }

        /// <summary>
        /// Activation comes first, so OnEnable registers the request handlers before Gameplay
        /// unlocks ticking and the handlers.
        /// </summary>
        public void ActivateGameplayRuntime()
        {
            SetPlayerActive(true);
            RuntimeState = PlayerRuntimeState.Gameplay;
        }

        /// <summary>
        /// Leaves the state machine in IdleState with zero velocity. Stats and registries are not
        /// touched.
        /// </summary>
        public void ResetTransientMovementStateForRoomEntry()
        {
            StateMachine?.ChangeState(IdleState);
            movement?.SetVelocityZero();
        }

        /// <summary>
        /// Extraction 撤离后主 Player 已被 Route 隔离接管；回 Base 前必须解除 Dying 并恢复可玩资源。
        /// </summary>
        internal void RecoverAfterExtractionRaidForBaseEntry()
        {
            death?.ResetDyingStateForRoomEntry();
            Stats?.Health.SetCurrent(Stats.Health.MaxValue);
            Stats?.Stamina.SetCurrent(Stats.Stamina.MaxValue);
            Stats?.BloodEnergy.SetCurrent(Stats.BloodEnergy.MaxValue);
            Stats?.Shield.SetCurrent(0f);
            ResetTransientMovementStateForRoomEntry();
        }

        /// <summary>
        /// The drone refresh is skipped while parked, so it must be called again after
        /// ActivateGameplayRuntime.
        /// </summary>
        public void RefreshRuntimeGrantsAfterActivation()
        {
            if (!IsGameplayRuntimeActive) return;
            RefreshDroneSelectionAfterLoad();
        }

        /// <summary>
        /// Activation only acts on an inactive object, and deactivation only on an active one,
        /// setting MenuParked before SetActive(false). The restart block runs whatever the active
        /// flag is. For example, SetPlayerActive(false, true) deactivates the player and still
        /// faces it right, clears registries, raises RestartGameEvent, resets the ultimate, clears
        /// session keys and clears the trigger history.
        /// </summary>
        public void SetPlayerActive(bool active, bool restartGame = false)
        {
            if (!gameObject.activeSelf)
            {
                if (active) gameObject.SetActive(true);
            }
            else if (!active)
            {
                RuntimeState = PlayerRuntimeState.MenuParked;
                gameObject.SetActive(false);
            }

            if (restartGame)
            {
                movement?.FaceDirection(1);
                
                
                ActionDisableRegistry.Clear();
                WeaponEquipDisableRegistry.Clear();
                RestartGameEvent.Trigger();

                //process other component
                UltimateState.HandleRestart();

                //clear all mentioned save key
                SaveUtilities.ClearSessionKeysAndFlush();
                AbilityHandler.ClearTriggerHistory();
            }
        }
        /// <summary>
        /// The transform is set directly. Afterwards CollisionSenses, if present, recomputes its
        /// ray ranges from the new position.
        /// </summary>
        public void SetPlayerPosition(Vector3 position)
        {
            transform.position = position;
            Core.GetCoreComponent<CollisionSenses>()?.RefreshRayRanges();
        }

        public bool IsActionDisabled(PlayerActionDisableMask action)
        {
            return ActionDisableRegistry.IsDisabled(action);
        }

        /// <summary>
        /// Through GetWeaponActionDisableMask, Primary maps to PrimaryWeapon and every other weapon
        /// type maps to SecondaryWeapon.
        /// </summary>
        public bool IsWeaponEquipDisabled(WeaponType weaponType)
        {
            return WeaponEquipDisableRegistry.IsDisabled(GetWeaponActionDisableMask(weaponType));
        }

        /// <summary>
        /// Each weapon flag is checked independently, so a mask with both flags can eject both
        /// weapons, each at the player's current position.
        /// </summary>
        public void DropWeaponsByActionDisable(PlayerActionDisableMask actions)
        {
            var weaponInventory = Core.GetCoreComponent<PlayerInventory>()?.WeaponInventory;
            if (weaponInventory == null) return;

            if ((actions & PlayerActionDisableMask.PrimaryWeapon) != 0)
            {
                weaponInventory.TryEjectWeaponByActionDisable(WeaponType.Primary, transform.position);
            }

            if ((actions & PlayerActionDisableMask.SecondaryWeapon) != 0)
            {
                weaponInventory.TryEjectWeaponByActionDisable(WeaponType.Secondary, transform.position);
            }
        }

        private static PlayerActionDisableMask GetWeaponActionDisableMask(WeaponType weaponType)
        {
            return weaponType == WeaponType.Primary
                ? PlayerActionDisableMask.PrimaryWeapon
                : PlayerActionDisableMask.SecondaryWeapon;
        }

        /// <summary>
        /// The weapon and ultimate policies are separate. For the ultimate, an active ultimate is
        /// ended. Otherwise, if the state machine is still in UltimateState during startup, the
        /// startup is cancelled. At most one of those two paths runs.
        /// </summary>
        public void CancelDisabledActiveActions(
            PlayerActionDisableMask actions,
            DisabledActiveActionPolicy weaponPolicy,
            DisabledActiveActionPolicy ultimatePolicy)
        {
            if (weaponPolicy == DisabledActiveActionPolicy.CancelActiveAction)
            {
                if ((actions & PlayerActionDisableMask.PrimaryWeapon) != 0)
                {
                    TryCancelActiveWeaponAction(WeaponType.Primary, PrimaryAttackState);
                }

                if ((actions & PlayerActionDisableMask.SecondaryWeapon) != 0)
                {
                    TryCancelActiveWeaponAction(WeaponType.Secondary, SecondaryAttackState);
                }
            }

            if (ultimatePolicy != DisabledActiveActionPolicy.CancelActiveAction ||
                (actions & PlayerActionDisableMask.Ultimate) == 0 ||
                UltimateState == null)
            {
                return;
            }

            if (UltimateState.IsUltimating)
            {
                UltimateState.EndActiveUltimateByActionDisable();
                return;
            }

            if (StateMachine?.CurrentState == UltimateState)
            {
                UltimateState.CancelUltimateStartupByActionDisable();
            }
        }

        /// <summary>
        /// Acts only when this exact attack state is current, and afterwards drops the state
        /// machine back to idle.
        /// </summary>
        private void TryCancelActiveWeaponAction(WeaponType weaponType, PlayerAttackState attackState)
        {
            if (StateMachine?.CurrentState != attackState) return;

            // Clears only the selected weapon "prepare to use" flag; remaining OnInputRelease makes later use require a fresh press.
            POBInputManager.UseAttackInput(weaponType);
            StateMachine.ChangeState(IdleState);
        }

        /// <summary>
        /// The increase amount equals each stat's MaxValue, and force is passed through unchanged
        /// to IncreaseCurrent.
        /// </summary>
        public void Heal(bool force = false)
        {
            Stats.IncreaseCurrent(StatType.Health, Stats.Health.MaxValue, force);
            Stats.IncreaseCurrent(StatType.BloodEnergy, Stats.BloodEnergy.MaxValue, force);
        }

        /// <summary>
        /// The enum member name must match a layer name in the project settings. NameToLayer
        /// returns -1 when no layer has that name.
        /// </summary>
        public void SetLayer(POBLayer layer) => gameObject.layer = LayerMask.NameToLayer(layer.ToString());

        /// <summary>
        /// Only OnFinish, OnAction and OnInterrupt are forwarded to the current state. Any other
        /// value is ignored, as is every event while parked.
        /// </summary>
        private void AnimationEventTrigger(PlayerAnimationEvent animationEvent)
        {
            if (!IsGameplayRuntimeActive) return;
            switch (animationEvent)
            {
                case PlayerAnimationEvent.OnFinish:
                    StateMachine.CurrentState.AnimationFinishTrigger();
                    break;
                case PlayerAnimationEvent.OnAction:
                    StateMachine.CurrentState.AnimationActionTrigger();
                    break;
                case PlayerAnimationEvent.OnInterrupt:
                    StateMachine.CurrentState.AnimationInterruptTrigger();
                    break;
            }
        }

        /// <summary>
        /// The frame event id is passed to the current state as it is, and only during gameplay.
        /// </summary>
        private void TceAnimationEventTrigger(int eventId)
        {
            if (!IsGameplayRuntimeActive) return;
            StateMachine.CurrentState.AnimationFrameEventTrigger(eventId);
        }

        /// <summary>
        /// The handlers are registered under this Core, so only requests addressed to it arrive.
        /// The Unity null check covers the case where Awake has not assigned Core yet.
        /// </summary>
        private void RegisterPlayerStateRequestEvents()
        {
            if (!Core) return;
            RequestPlayerStateTransitionEvent.Register(Core, HandleStateRequest);
            RequestAbilityActionEvent.Register(Core, HandleAbilityActionRequest);
        }

        private void UnregisterPlayerStateRequestEvents()
        {
            if (!Core) return;
            RequestPlayerStateTransitionEvent.Unregister(Core, HandleStateRequest);
            RequestAbilityActionEvent.Unregister(Core, HandleAbilityActionRequest);
        }

        /// <summary>
        /// The checks run in order, and the first one that fails returns its rejection message.
        /// Otherwise TryStart fills in the result, which is returned whatever TryStart's bool says.
        /// </summary>
        private AbilityActionRequestResult HandleAbilityActionRequest(AbilityActionRequest request)
        {
            if (!Core)
            {
                return AbilityActionRequestResult.Rejected("Player Core is missing.");
            }
            if (!IsGameplayRuntimeActive)
            {
                return AbilityActionRequestResult.Rejected(
                    "Player Gameplay runtime is not active.");
            }
            if (!request.Action)
            {
                return AbilityActionRequestResult.Rejected("AbilityActionDataSO is missing.");
            }
            if (StateMachine == null || AbilityActionState == null)
            {
                return AbilityActionRequestResult.Rejected(
                    "Player Ability Action state is not initialized.");
            }

            AbilityActionState.TryStart(request, out var result);
            return result;
        }

        /// <summary>
        /// ForcePerfectDodge is the only request type handled. Any other type, or any request while
        /// parked or before the state machine exists, returns false.
        /// </summary>
        private bool HandleStateRequest(PlayerStateRequest request)
        {
            if (!Core || StateMachine == null)
            {
                return false;
            }
            if (!IsGameplayRuntimeActive)
            {
                return false;
            }

            return request.RequestType switch
            {
                PlayerStateRequestType.ForcePerfectDodge => TryHandlePerfectDodgeRequest(request),
                _ => false
            };
        }

        /// <summary>
        /// Affordability is checked before the state change, but the cost is taken only after the
        /// machine confirms it is in DodgeState, so a refused transition costs nothing. On success
        /// it sets the target, facing and cost, then bumps the counters. For example, with a
        /// threshold of 50, the increment that reaches 50 unlocks DodgeMaster.
        /// </summary>
        private bool TryHandlePerfectDodgeRequest(PlayerStateRequest request)
        {
            if (DodgeState == null || StateMachine.CurrentState == null)
            {
                return false;
            }

            // Defensive check: only trigger when the player is currently active
            if (!gameObject.activeInHierarchy)
            {
                return false;
            }

            if (!CanEnterPerfectDodgeFromCurrentState())
            {
                return false;
            }

            if (!CanApplyPerfectDodgeResourcePolicy(request))
            {
                return false;
            }

            StateMachine.ChangeState(DodgeState);
            if (StateMachine.CurrentState != DodgeState)
            {
                return false;
            }

            ApplyPerfectDodgeTargetPolicy(request);
            ApplyPerfectDodgeFacingPolicy(request);
            ApplyPerfectDodgeResourcePolicy(request);

            GameProgressManager.SaveData.TotalPerfectDodges++;
            POBAchievements.AddCounter("Dodge.Perfect", 1);
            if (POBAchievements.TryGetThreshold(SpecialAchievementType.DodgeMaster, out var dodgeMasterThreshold) &&
                GameProgressManager.SaveData.TotalPerfectDodges >= dodgeMasterThreshold)
            {
                POBAchievements.Unlock(SpecialAchievementType.DodgeMaster);
            }

            return true;
        }

        /// <summary>
        /// Twelve states qualify. Ground pound, ground pound land, ledge climb, wall jump, dash,
        /// dodge, both attacks, ultimate, skill, ability action, stun and death do not.
        /// </summary>
        private bool CanEnterPerfectDodgeFromCurrentState()
        {
            var state = StateMachine.CurrentState;
            return state == IdleState ||
                   state == MoveState ||
                   state == BrakeState ||
                   state == DownState ||
                   state == JumpState ||
                   state == InAirState ||
                   state == LandState ||
                   state == WallSlideState ||
                   state == SprintState ||
                   state == CrouchIdleState ||
                   state == RiseState ||
                   state == SlideState;
        }

        /// <summary>
        /// Only RequireAndConsumeDashCost needs a check, and every other policy passes. For
        /// example, with a dash cost of 20, stamina 25 and no break, the result is true. Stamina
        /// 15, or an active break, gives false.
        /// </summary>
        private bool CanApplyPerfectDodgeResourcePolicy(PlayerStateRequest request)
        {
            if (request.ResourcePolicy != PerfectDodgeResourcePolicy.RequireAndConsumeDashCost)
            {
                return true;
            }

            var dashCost = GetPlayerParam(PlayerParamType.DashCost, playerData.DashStamina);
            return Stats != null &&
                   Stats.Stamina != null &&
                   Stats.Stamina.CurrentValue >= dashCost &&
                   !Stats.IsBreak;
        }

        private void ApplyPerfectDodgeResourcePolicy(PlayerStateRequest request)
        {
            if (request.ResourcePolicy != PerfectDodgeResourcePolicy.RequireAndConsumeDashCost)
            {
                return;
            }

            var dashCost = GetPlayerParam(PlayerParamType.DashCost, playerData.DashStamina);
            // Resource check compares dash cost against Stamina and IsBreak, and the cost is
            // deducted from Poise, the stat that Stats.Stamina reads.
            Stats.DecreaseCurrent(StatType.Poise, dashCost);
        }

        /// <summary>
        /// The target is set only when the mode asks for it and a source core is present. Otherwise
        /// Core keeps its current target.
        /// </summary>
        private void ApplyPerfectDodgeTargetPolicy(PlayerStateRequest request)
        {
            if (request.TargetMode == PerfectDodgeTargetMode.SetSourceAsTarget && request.SourceCore)
            {
                Core.SetTargetCore(request.SourceCore);
            }
        }

        /// <summary>
        /// Equal x positions count as the source being on the right. For example, a source at x 3
        /// and the player at x 5 gives -1.
        /// </summary>
        private void ApplyPerfectDodgeFacingPolicy(PlayerStateRequest request)
        {
            if (request.FacingMode != PerfectDodgeFacingMode.FaceSource ||
                !request.SourceCore ||
                movement == null)
            {
                return;
            }

            var direction = request.SourceCore.transform.position.x >= transform.position.x ? 1 : -1;
            movement.CheckIfShouldFlip(direction);
        }


        /// <summary>
        /// A knockback puts the player in StunState, but only during gameplay.
        /// </summary>
        private void OnKnockBack() 
        {
            if (!IsGameplayRuntimeActive) return;
            StateMachine.ChangeState(StunState);
        }

        
        /// <summary>
        /// When the death body spawns, the player enters DeathState, but only during gameplay.
        /// </summary>
        private void HandleDeath()
        {
            if (!IsGameplayRuntimeActive) return;
            StateMachine.ChangeState(DeathState);
        }
    }
}
