/*
 * Runs one entity on top of its Core. Awake finds the core components, builds the card inventory
 * and a local stats bar, and applies the data's default type. OnEnable subscribes the bars to
 * health, stamina and shield changes and starts Init, which fills the HUD and then installs direct
 * abilities and cards. Update and FixedUpdate drive the core and the current FSM state; they are
 * skipped when the effective time scale is at or below zero, and an optional activity gate held by
 * one owner throttles decisions or freezes physics. Bosses send HUD updates to the shared BossUI
 * instead of the local bar, and OnDisable undoes the enable steps.
 */
using System;
using System.Collections;
using System.Linq;
using Sirenix.OdinInspector;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using TelnoLio.Activity;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace DALROVO.FSMSystem
{
    public class EntityBase : SerializedMonoBehaviour, INameLocalizable
    {
        /// <summary>
        /// Protected so subclasses can drive it; this class only calls the current state's
        /// LogicUpdate, PhysicsUpdate and Exit.
        /// </summary>
        protected readonly FiniteStateMachine stateMachine = new FiniteStateMachine();
        /// <summary>
        /// Handlers built from entityData.AbilityData, kept so RemoveDirectAbilities can take them
        /// off again; directAbilitySource is the private object passed as the source of every one
        /// of them.
        /// </summary>
        readonly System.Collections.Generic.List<DALROVO.AbilitySystem.AbilityHandler> directAbilityHandlers = new();
        readonly object directAbilitySource = new();
        [field: SerializeField] public bool DebugMode { get; private set; } = false;
        EntityType currentType => core.EntityType;
        /// <summary>
        /// Every bar update and the enable and disable paths branch on this, so a change of type or
        /// HudMode while enabled switches where later updates go.
        /// </summary>
        bool ShouldUseBossHud =>
            currentType == EntityType.BossEnemy &&
            core.HudMode != DALROVO.CoreSystem.EntityHudMode.LocalStatsBar;
        /// <summary>
        /// Zero when no thresholds are assigned, because the null-conditional falls back to 0.
        /// </summary>
        public int MaxPhaseCount => phaseThresholds?.Length ?? 0;
        [field: SerializeField] public BaseEntityData entityData { get; private set; }
        /// <summary>
        /// Range applies to each element, so every threshold is kept within 0..1 in the inspector.
        /// </summary>
        [SerializeField, Range(0f, 1f)] protected float[] phaseThresholds;

        private Core core;
        private object activityGateOwner;
        public Core Core
        {
            get
            {
                // Looked up lazily from the children and cached; Unity's overloaded null check
                // means a destroyed Core is searched for again.
                if (!core)
                {
                    core = gameObject.GetComponentInChildren<Core>();
                }

                return core;
            }
        }

        public Stats Stats { get; private set; }
        public CollisionSenses CollisionSenses { get; private set; }
        public DamageReceiver DamageReceiver { get; private set; }
        public BuffReceiver BuffReceiver { get; private set; }
        public Movement Movement { get; private set; }
        public IActivityGate ActivityGate { get; private set; }

        /// <summary>
        /// One owner at a time: a different owner is refused while a gate is held, the same owner
        /// may replace its own gate, and a null owner or gate is always refused.
        /// </summary>
        public bool TrySetActivityGate(object owner, IActivityGate gate)
        {
            if (owner == null || gate == null ||
                activityGateOwner != null && activityGateOwner != owner)
            {
                return false;
            }

            activityGateOwner = owner;
            ActivityGate = gate;
            return true;
        }

        public void ClearActivityGate(object owner)
        {
            // Only the owner that set the gate can clear it, and the gate is woken before it is
            // dropped.
            if (activityGateOwner != owner)
            {
                return;
            }

            ActivityGate?.Wake();
            ActivityGate = null;
            activityGateOwner = null;
        }

        private GameObject entityStatsBar;
        private GameObject statsBars;
        private POBProgressBar healthBar;
        private POBProgressBar staminaBar;
        private GameObject friendlyMark;
        private CanvasGroup statsBarCanvasGroup;

        private GameObject[] animExtra;
        private CardInventory cardInventory;
        public int CurrentPhase { get; protected set; }

        public string GetId() => entityData.EntityName;
        public string GetLocalizedName() => LocalizationUtilities.GetText(TextConfig.Current.NPCName, entityData.EntityName);

        protected virtual void Awake()
        {
            // Reading Core first fills the core field, which the following lines use directly;
            // moving this call below them would leave core null.
            cardInventory = InventoryFactory.Create<CardInventory>(Core);
            core.SetEntityData(entityData);
            Stats = Core.GetCoreComponent<Stats>();
            DamageReceiver = Core.GetCoreComponent<DamageReceiver>();
            CollisionSenses = Core.GetCoreComponent<CollisionSenses>();
            BuffReceiver = core.GetCoreComponent<BuffReceiver>();
            Movement = core.GetCoreComponent<Movement>();
            InitStatsBar();
            // The default type uses the BattleManager's transform as spawn point and does not
            // register the entity as active.
            SetEntityType(entityData.DefaultType, BattleManager.Instance.transform, false);
            if (Core.RootRenderer.transform.childCount > 0)
            {
                // Collects every descendant tagged AnimationExtra, inactive ones included, so
                // ResetAnimationExtra can hide them on disable; stays null when the renderer has
                // no children.
                animExtra = Core.RootRenderer.GetComponentsInChildren<Transform>(true).Where(obj => obj.CompareTag("AnimationExtra")).Select(child => child.gameObject).ToArray();
            }
        }

        protected virtual void OnEnable()
        {
            transform.position += Vector3.forward * 0.1f;
            CurrentPhase = 0;
            // These three subscriptions are removed again in OnDisable.
            StartCoroutine(Init());
            Stats.Health.OnValueChange += UpdateHealthBar;
            Stats.Stamina.OnValueChange += UpdateStaminaBar;
            Stats.Shield.OnValueChange += UpdateShieldBar;
        }

        IEnumerator Init()
        {
            // Local bars are filled at once, while the boss path waits one frame before touching
            // BossUI.
            if (!ShouldUseBossHud)
            {
                UpdateHealthBar(Stats.Health.CurrentValue, Stats.Health.MaxValue);
                UpdateShieldBar(Stats.Shield.CurrentValue, Stats.Shield.MaxValue);
                UpdateStaminaBar(Stats.Stamina.CurrentValue, Stats.Stamina.MaxValue);
            }

            yield return null;

            if (ShouldUseBossHud)
            {
                BossUI.Instance.EnableBossUI(core, LocalizationUtilities.GetText(POBAssets.TextConfig.NPCName, entityData.EntityName, entityData.NameColor));
                BossUI.Instance.UpdateBossHealth(core, Stats.Health.CurrentValue, Stats.Health.MaxValue);
                UpdateStaminaBar(Stats.Stamina.CurrentValue, Stats.Stamina.MaxValue);
            }
            else
            {
                // Place the StatsBar.
                var temp = Vector3.one;
                // Only the X scale follows the damage collider's width, so a collider 2 units wide
                // stretches the bar group to twice its width, and the bar is placed at the ceiling
                // midpoint.
                temp.Set(DamageReceiver.Coll.size.x, 1, 1);
                entityStatsBar.transform.position = CollisionSenses.CeilingMid;
                statsBarCanvasGroup.transform.localScale = temp;
            }

            // Abilities and cards go in after the HUD, at least one frame after the enable.
            InitAbility();
        }

        protected virtual void OnDisable()
        {
            // Passing the current owner always matches, so the gate is woken and released whoever
            // set it.
            ClearActivityGate(activityGateOwner);
            Stats.Health.OnValueChange -= UpdateHealthBar;
            Stats.Stamina.OnValueChange -= UpdateStaminaBar;
            Stats.Shield.OnValueChange -= UpdateShieldBar;
            // Exiting the current state lets it undo its own subscriptions, for example StunState
            // drops its stamina handler.
            stateMachine.CurrentState?.Exit();
            RemoveDirectAbilities();
            OnEntityDisableCleanup();
            // Bosses hand the boss UI back; other entities reset their bars to full before the
            // entity is reused.
            DisableEntity();
            ResetAnimationExtra();
            Movement.SetVelocityZero();
        }

        void Update()
        {
            // A paused time scale skips both core and state logic for the frame.
            if (Core.EffectiveTimeScale <= 0)
            {
                return;
            }

            Core.LogicUpdate();
            // Core logic runs every frame; the gate only decides, from the core's domain time,
            // whether the state machine takes a decision this frame.
            if (ActivityGate != null && !ActivityGate.TakeDecisionTick(Core.DomainTime))
            {
                return;
            }

            stateMachine.CurrentState?.LogicUpdate();
            AfterStateLogicUpdate();
        }

        void FixedUpdate()
        {
            if (Core.EffectiveTimeScale <= 0)
            {
                // Core and state physics are skipped here, but Movement still syncs its velocity
                // from the rigidbody.
                Movement?.SyncVelocityFromRB();
                return;
            }

            // A frozen gate stops physics updates, while Update's core logic keeps running.
            if (ActivityGate != null && ActivityGate.Level == ActivityLevel.Frozen)
            {
                Movement?.SyncVelocityFromRB();
                return;
            }

            Core.PhysicUpdate();
            stateMachine.CurrentState?.PhysicsUpdate();
            if (ShouldUseBossHud)
            {
                BossUI.Instance.UpdateBuffUI(BuffReceiver.Buffs);
            }
        }

        /// <summary>
        /// Direct abilities are reinstalled first, then one AddCardEvent is fired per card; a null
        /// or empty card set skips only the card step.
        /// </summary>
        protected void InitAbility()
        {
            InstallDirectAbilities();

            var cards = entityData.CardData;
            if (cards == null || cards.Count <= 0)
            {
                return;
            }

            foreach (var card in entityData.CardData)
            {
                AddCardEvent.Trigger(core, card);
            }
        }

        private void InstallDirectAbilities()
        {
            // Removing first makes a repeated call replace the handlers instead of stacking
            // duplicates.
            RemoveDirectAbilities();

            var abilities = entityData.AbilityData;
            if (abilities == null || abilities.Count <= 0)
            {
                return;
            }

            foreach (var abilityData in entityData.AbilityData)
            {
                if (abilityData == null)
                {
                    UnityEngine.Debug.LogWarning($"[EntityBase] {entityData.name} has a missing direct AbilityData reference.");
                    continue;
                }

                // Handlers come from a shared pool and are tied to this entity's core and the
                // private source object.
                var handler = DALROVO.AbilitySystem.AbilityHandler.Pool.Get();
                handler.OnAdd(
                    directAbilitySource,
                    core,
                    abilityData,
                    DALROVO.AbilitySystem.AbilityInstallReason.Runtime);
                directAbilityHandlers.Add(handler);
            }
        }

        private void RemoveDirectAbilities()
        {
            if (directAbilityHandlers.Count == 0)
            {
                return;
            }

            // Removed in reverse install order with null slots skipped, then the list is emptied.
            for (int index = directAbilityHandlers.Count - 1; index >= 0; index--)
            {
                directAbilityHandlers[index]?.OnRemove();
            }

            directAbilityHandlers.Clear();
        }

        /// <summary>
        /// Subclass hook, called after the current state's LogicUpdate and only on frames the
        /// activity gate lets through.
        /// </summary>
        protected virtual void AfterStateLogicUpdate()
        {

        }

        /// <summary>
        /// Subclass hook, run in OnDisable after direct abilities are removed and before the HUD is
        /// reset.
        /// </summary>
        protected virtual void OnEntityDisableCleanup()
        {

        }

        private void InitStatsBar()
        {
            // Built once per component, so repeated Awake-style calls reuse the first bar.
            if (entityStatsBar)
            {
                return;
            }

            // Relies on the prefab's child order: child 0 holds the bars (health under its child
            // 0, stamina under its child 1) and child 1 is the friendly mark.
            entityStatsBar = Instantiate(POBAssets.PrefabConfig.EntityStatsBar, transform);
            statsBars = entityStatsBar.transform.GetChild(0).gameObject;
            healthBar = statsBars.transform.GetChild(0).GetComponentInChildren<POBProgressBar>();
            staminaBar = statsBars.transform.GetChild(1).GetComponentInChildren<POBProgressBar>();
            statsBarCanvasGroup = entityStatsBar.GetComponentInChildren<CanvasGroup>();
            friendlyMark = entityStatsBar.transform.GetChild(1).gameObject;

            healthBar.SetShieldEnabled(true);
        }

        protected virtual void UpdateHealthBar(float current, float max)
        {
            if (ShouldUseBossHud)
            {
                BossUI.Instance.UpdateBossHealth(core, current, max);
                return;
            }

            if (entityStatsBar)
            {
                healthBar.UpdateBar(current, 0, max);
            }
        }

        private void UpdateShieldBar(float current, float max)
        {
            if (ShouldUseBossHud)
            {
                BossUI.Instance.UpdateBossShield(core, current, max);
                return;
            }

            // The shield is drawn on the health bar; max is not used on the local path.
            healthBar?.UpdateShield(current);
        }

        private void UpdateStaminaBar(float current, float max)
        {
            if (ShouldUseBossHud)
            {
                BossUI.Instance.UpdateBossStamina(core, current, max);
                return;
            }

            if (entityStatsBar)
            {
                // An entity without stamina (max 0 or below) hides the stamina bar, and a later
                // update with a positive max shows it again.
                if (max <= 0)
                {
                    staminaBar.gameObject.SetActive(false);
                    return;
                }

                staminaBar.gameObject.SetActive(true);
                staminaBar.UpdateBar(current, 0, max);
            }
        }

        public void ResetAnimationExtra()
        {
            if (animExtra == null || animExtra.Length <= 0)
            {
                return;
            }
            foreach (var obj in animExtra)
            {
                obj.gameObject.SetActive(false);
            }
        }

        public void SetEntityType(EntityType entityType, Transform spawnPoint, bool addActiveEntity = true)
        {
            // Does nothing until the core has been found; after the core takes the new type, the
            // bars and friendly mark are refreshed.
            if (!core)
            {
                return;
            }

            core.SetEntityType(entityType, spawnPoint, addActiveEntity);

            if (!gameObject)
            {
                return;
            }

            RefreshPresentationVisibility();
        }

        public void SetEntityDataOverride(BaseEntityData dataOverride)
        {
            // A null override is ignored; otherwise the component and the core both switch, and
            // abilities and cards from the new data are installed when Init next runs.
            if (!dataOverride)
            {
                return;
            }

            entityData = dataOverride;
            Core.SetEntityData(entityData);
        }

        public void RefreshFriendlyMarkVisibility()
        {
            if (!friendlyMark || !core)
            {
                return;
            }

            friendlyMark.SetActive(ShouldShowFriendlyMark(core));
        }

        public void RefreshPresentationVisibility()
        {
            if (statsBars)
            {
                // Summons never show the health and stamina bars.
                statsBars.SetActive(currentType != EntityType.Summon);
            }

            RefreshFriendlyMarkVisibility();
        }

        /// <summary>
        /// The core's flag is required. Non-summons then always show the mark, as does a summon
        /// with no registered handle, while a floating summon follows its floating config and stays
        /// hidden when that config is null.
        /// </summary>
        private static bool ShouldShowFriendlyMark(Core targetCore)
        {
            if (targetCore == null || !targetCore.HasFriendlyMark)
            {
                return false;
            }

            if (targetCore.EntityType != EntityType.Summon)
            {
                return true;
            }

            DALROVO.Summon.ISummonRuntimeHandle summonHandle;
            if (!DALROVO.Summon.SummonRuntime.TryGetHandle(targetCore, out summonHandle) || summonHandle == null)
            {
                return true;
            }

            if (summonHandle.IsFloating)
            {
                return summonHandle.FloatingConfig?.ShowFriendlyMark ?? false;
            }

            return true;
        }

        private void DisableEntity()
        {
            if (ShouldUseBossHud)
            {
                BossUI.Instance.DisableBossUI(core);
                return;
            }

            // A value of 1 out of 1 fills the bars, and the shield is emptied, so a reused entity
            // starts from a full HUD.
            UpdateHealthBar(1, 1);
            UpdateStaminaBar(1, 1);
            healthBar?.UpdateShield(0f);
        }
    }
}
