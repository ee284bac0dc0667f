/*
 * Acts as the per-entity hub that owns a table of core components keyed by type, drives their
 * logic and physics updates, and derives layers, time domain, damage layer and targetability from
 * the entity type and data. Awake sets up layers, weapons, an animator override controller and
 * cached particle and behavior-tree handles. OnEnable registers with CoreManager, subscribes to
 * battle and time events and fades in, and OnDisable undoes this in a fixed order. Domain speed
 * from POBTimeSystem is multiplied by token-based local modifiers into EffectiveTimeScale.
 * Entering or leaving a zero scale freezes or restores the rigidbody, tweens, behavior tree,
 * damage trigger, animator and particles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.BuffSystem;
using DALROVO.FSMSystem;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using DALROVO.Weapons;
using Sirenix.OdinInspector;
using UnityEngine;
using static DALROVO.Utilities.MaterialUtilities;

namespace DALROVO.CoreSystem
{
    public class Core : SerializedMonoBehaviour, INameLocalizable, ILocalTimeScalable
    {
        /// <summary>
        /// Keys are exact types: AddComponent stores under the runtime type, while child-search
        /// lookups store under the requested T. A subclass may therefore end up cached under both
        /// its own type and a base type.
        /// </summary>
        public readonly Dictionary<Type, CoreComponent> CoreComponents = new();
        private readonly List<CoreComponent> _componentCache = new(16);
        public Dictionary<WeaponType, Weapon> Weapons { get; private set; } = new();
        /// <summary>
        /// Filled in Init for the player, and lazily from Weapons by TryGetWeaponRuntime.
        /// </summary>
        private readonly Dictionary<WeaponType, IWeaponRuntime> weaponRuntimes = new();
        public IReadOnlyDictionary<WeaponType, IWeaponRuntime> WeaponRuntimes => weaponRuntimes;

        /// <summary>
        /// Static, so it is shared by every Core; each shared material gets its GI settings applied
        /// once, by whichever Core starts first.
        /// </summary>
        private static readonly HashSet<Material> ConfiguredMaterials = new();
        
        /// <summary>
        /// These static events fire for every Core. OnCoreEnable is raised one frame after
        /// OnEnable, from the EnableEvent coroutine.
        /// </summary>
        public static event Action<Core> OnCoreEnable;
        public static event Action<Core> OnCoreDisable;
        public static event Action<Core> OnCoreDeath;

        public Transform CurrentTarget { get; private set; }
        public Core CurrentTargetCore { get; private set; }
        public EntityData EntityData { get; private set; }
        public PassiveDataSO PassiveData { get; private set; }

        public EntityType EntityType { get; private set; }
        public EntityHudMode HudMode { get; private set; }
        public UnityEngine.Transform SpawnPoint { get; private set; }
        /// <summary>
        /// Set only when SetEntityType is called with addActiveEntity true, just before registering
        /// with CoreManager.AddActiveEntity.
        /// </summary>
        internal Transform RegisteredSpawnPoint { get; set; }
        internal EntityType RegisteredEntityType { get; set; }

        public bool IsPlayer => EntityType == EntityType.Player;
        
        /// <summary>
        /// Neutral counts as friendly here, which puts neutral entities on the "Player" layer and
        /// the player damage layer.
        /// </summary>
        public bool IsFriendly => EntityType switch
        {
            EntityType.Player => true,
            EntityType.Friendly => true,
            EntityType.Summon => true,
            EntityType.Neutral => true,
            _ => false
        };

        /// <summary>
        /// Narrower than IsFriendly: Player and Neutral are excluded.
        /// </summary>
        public bool HasFriendlyMark => EntityType switch
        {
            EntityType.Friendly => true,
            EntityType.Summon   => true,
            _                   => false
        };
        
        [SerializeField] private GameObject root;
        [SerializeField] Renderer rootRenderer;
        public MaterialPropertyBlock RootPropBlock;
        [SerializeField] Animator rootAnim;
        
        public Tweener DamageTween;
        
        /// <summary>
        /// Once true, CacheRootAnimSpeed stops overwriting _savedAnimSpeed. This base speed is
        /// multiplied by the time scale for scaled-time animators.
        /// </summary>
        private bool _hasSavedAnimSpeed;
        private float _savedAnimSpeed = 1f;
        private float _savedGravityScale = 1f;
        
        /// <summary>
        /// Rigidbody velocity captured when the entity enters a zero time scale, and added back on
        /// resume.
        /// </summary>
        private Vector2 _savedVelocity;
        private ParticleSystem[] _cachedParticleSystems;
        /// <summary>
        /// The behavior tree is located by type name and toggled through reflection, so this class
        /// needs no compile-time reference to its type.
        /// </summary>
        private Behaviour _cachedBT;
        private System.Reflection.MethodInfo _cachedEnableBT;
        private System.Reflection.MethodInfo _cachedDisableBT;
        /// <summary>
        /// Records whether the damage trigger was active at pause time, so resuming re-enables it
        /// only in that case.
        /// </summary>
        private bool _wasDamageTriggerActive;
        
        public object CustomData { get; private set; }
        
        /// <summary>
        /// Whether this entity can be picked as a combat target.
        /// </summary>
        public bool IsCombatTargetable { get; private set; } = true;

        /// <summary>
        /// Whether this entity accepts incoming damage.
        /// </summary>
        public bool CanReceiveDamage { get; private set; } = true;

        /// <summary>
        /// Root-level local time scale (skills, hitstop, etc.).
        /// </summary>
        public float LocalTimeScale => localTimeScaleState.Scale;

        [field: SerializeField] public FSMSystem.StateType CurrentStateType { get; private set; }
        /// <summary>
        /// Read from POBAssets on every access; nothing is cached.
        /// </summary>
        private static PickupConfig pickupConfig => POBAssets.PickupConfig;
        [field: SerializeField] public TimeDomain Domain { get; private set; }

        /// <summary>
        /// Speed of this entity's Domain as reported by POBTimeSystem; 1 until the first sync.
        /// </summary>
        public float DomainSpeed { get; private set; } = 1f;
        /// <summary>
        /// DomainSpeed times LocalTimeScale, updated only by ApplyEffectiveTimeScale.
        /// </summary>
        public float EffectiveTimeScale { get; private set; } = 1f;
        
        /// <summary>
        /// Accumulates scaled game time in LogicUpdate, so it stops advancing while
        /// EffectiveTimeScale is 0.
        /// </summary>
        public float DomainTime { get; private set; } = 0f;
        
        private readonly TimeScaleModifierState localTimeScaleState = new();

        /// <summary>
        /// Raised only when the effective scale actually changes, with the new value.
        /// </summary>
        public event Action<float> EffectiveTimeScaleChanged;
        
        [field: SerializeField] public AnimatorOverrideController OverrideAnim { get; private set; }
        public ParryComponent ParryComponent { get; private set; }
        public DamageTrigger DamageTrigger { get; private set; }

        public event Action Disable;
        public event Action Enable;

        public Vector3 Position
        {
            get 
            {
                // TryGetCoreComponent also searches children and caches a hit, so the first access
                // may register CollisionSenses.
                if (!this.TryGetCoreComponent(out CollisionSenses senses))
                {
                    return transform.position;
                }

                return senses.Position;
            }
            
        }

        public Vector3 Offset
        {
            get
            {
                // Without CollisionSenses the offset is zero rather than a transform-based value.
                if (!this.TryGetCoreComponent(out CollisionSenses senses)) return Vector3.zero;
                return senses.Coll.offset;
            }
        }

        public Vector3 DamagePosition
        {
            get {
                if (!this.TryGetCoreComponent(out DamageReceiver receiver))
                {
                    return transform.position;
                }

                return receiver.Position;
            }
        }

        public Vector3 CeilingMid
        {
            get
            {
                if (!this.TryGetCoreComponent(out CollisionSenses senses))
                {
                    return transform.position;
                }

                return senses.CeilingMid;
            }
        }
        
        /// <summary>
        /// Returns the serialized root if set; otherwise uses the parent GameObject and caches it.
        /// </summary>
        public GameObject Root
        {
            get
            {
                // If the cached reference is still valid, use it
                if (root) return root;
            
                // If transform.parent was destroyed or is missing, do NOT reference it
                if (!transform.parent)
                    return null;
            
                // The assignment expression caches the parent's GameObject and returns it in one
                // step.
                return root= transform.parent.gameObject;
            }
        }

        /// <summary>
        /// Searched under a child named "Sprite". While the result is null, every access searches
        /// again; an assigned renderer is never searched for.
        /// </summary>
        public Renderer RootRenderer =>
            rootRenderer ? rootRenderer :
                rootRenderer = transform.Find("Sprite")?.GetComponentInChildren<Renderer>();

        public Animator RootAnim =>
            rootAnim ? rootAnim :
                rootAnim = transform.Find("Sprite")?.GetComponentInChildren<Animator>();

        #region Localization

        /// <summary>
        /// The entity name serves both as the id and as the lookup key for the localized name; both
        /// methods return null without EntityData.
        /// </summary>
        public string GetId()
        {
            if (!EntityData) return null;
            return EntityData.EntityName;
        }

        public string GetLocalizedName()
        {
            if (!EntityData) return null;
            return LocalizationUtilities.GetText(POBAssets.TextConfig.NPCName, EntityData.EntityName);
        }

        #endregion

        #region FSM and Init

        private void Awake() => Init();

        /// <summary>
        /// Only the first Core to meet a shared material changes its GI flags. HashSet.Add returns
        /// false for a material already configured, so the method returns early.
        /// </summary>
        private void Start()
        {
            if (!RootRenderer || RootRenderer.sharedMaterial == null) return;

            Material material = RootRenderer.sharedMaterial;
            if (!ConfiguredMaterials.Add(material)) return;

            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.BakedEmissive;
            material.doubleSidedGI = false;
        }

        private void Init()
        {
            // Created here in Awake, before OnEnable uses it for the outline and fade.
            RootPropBlock = new MaterialPropertyBlock();

            // ---- Layer + friendliness from GameObject root ----
            if (Root.CompareTag("Player"))
            {
                // Player.Instance must already exist. The player is not added as an active entity
                // here (the last argument is false), and SetEntityType already sets a layer that
                // the next line overwrites with the same "Player" layer.
                SetEntityType(EntityType.Player, Player.Instance.transform, false);

                // Use a dedicated layer for identification
                root.layer = LayerMask.NameToLayer("Player");
            }
            else
            {
                // Mark NPCs on a different layer
                root.layer = LayerMask.NameToLayer("NPC");
            }

            // Override existing child renderer layers to match root
            Renderer[] renderers = GetComponentsInChildren<Renderer>();
            foreach (var rd in renderers)
            {
                // Only the player test is used here, because at Awake EntityType is still its
                // default value unless the root is tagged as the player.
                rd.gameObject.layer = LayerMask.NameToLayer(IsPlayer ? "Player" : "NPC");
            }
            
            // Import Weapons if has
            if (IsPlayer)
            {
                // The first two Weapon components found in the children become Primary and
                // Secondary, in GetComponentsInChildren order. Each is stored both as a Weapon and
                // as its runtime interface.
                Weapon[] importWeapons = GetComponentsInChildren<Weapon>();
                Weapons[WeaponType.Primary] = importWeapons[0];
                Weapons[WeaponType.Secondary] = importWeapons[1];
                weaponRuntimes[WeaponType.Primary] = importWeapons[0];
                weaponRuntimes[WeaponType.Secondary] = importWeapons[1];
            }

            if (RootAnim)
            {
                // The authored animator speed is captured before the controller is swapped, so
                // later time scaling multiplies that base value.
                CacheRootAnimSpeed();
                // The current controller is wrapped in a new per-entity override controller, so
                // clips can be overridden on this entity without editing the shared controller
                // asset.
                OverrideAnim = new AnimatorOverrideController
                {
                    runtimeAnimatorController = RootAnim.runtimeAnimatorController
                };
                RootAnim.runtimeAnimatorController = OverrideAnim;
            }

            // Passing true includes inactive children, so particle systems enabled later are still
            // paused and scaled with time.
            _cachedParticleSystems = Root.GetComponentsInChildren<ParticleSystem>(true);
            _cachedBT = Root.GetComponent("BehaviorTree") as Behaviour;
            if (_cachedBT != null)
            {
                System.Type btType = _cachedBT.GetType();
                // Only public, parameterless instance methods match. If either is missing, its
                // field stays null and ApplyTimeScale skips the call through ?.Invoke.
                _cachedEnableBT = btType.GetMethod("EnableBehavior", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
                _cachedDisableBT = btType.GetMethod("DisableBehavior", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
            }

            // An existing ParryComponent anywhere in the children is reused; otherwise one is
            // created under this transform.
            ParryComponent = GetComponentInChildren<ParryComponent>();
            if (!ParryComponent)
            {
                GameObject parryComponent = new GameObject("ParryComponent");
                parryComponent.transform.SetParent(transform, false);
                ParryComponent = parryComponent.AddComponent<ParryComponent>();
            }

            // No existing DamageTrigger is looked for: every Awake creates a new child for it.
            GameObject damageTriggerObject = new GameObject("DamageTrigger");
            damageTriggerObject.transform.SetParent(transform, false);
            DamageTrigger = damageTriggerObject.AddComponent<DamageTrigger>();
        }

        /// <summary>
        /// Entity Enabled
        /// </summary>
        private void OnEnable()
        {
            CoreManager.AddActiveCore(this);

            // The renderer may have been disabled while the entity was inactive; it is turned back
            // on before the fade-in starts.
            if (!RootRenderer.enabled)
            {
                RootRenderer.enabled = true;
            }

            Enable?.Invoke();
            // A re-enabled Core starts with no target and no target core.
            SetTarget(null);
            SetTargetCore(null);

            InitOutline(RootRenderer);
            // Fade in
            SetRendererFade(0f, 1f, 1.5f);
            BattleManager.OnFinishBattle += OnFinishBattle;

            // The domain-speed event only reports changes, so the current speed is also applied
            // right away after subscribing.
            if (POBTimeSystem.Instance != null)
            {
                POBTimeSystem.Instance.OnDomainSpeedChanged += HandleDomainSpeedChanged;
                float speed = POBTimeSystem.Instance.GetDomainSpeed(Domain);
                HandleDomainSpeedChanged(Domain, speed);
            }

            StartCoroutine(EnableEvent());
        }

        IEnumerator EnableEvent()
        {
            // Waiting one frame lets anything that sets EntityData after enabling, in the same
            // frame, be seen by CheckEffects and by OnCoreEnable listeners.
            yield return null;
            OnCoreEnable?.Invoke(this);
            CheckEffects();
        }

        private void CheckEffects()
        {
            // Only BaseEntityData carries spawn effects. Null or other EntityData types get no
            // spawn particle and no sound.
            if (EntityData is not BaseEntityData baseEntityData) return;
            
            // Falls back to the global spawn particle. Vector3.back shifts the effect one unit
            // along negative z from the root position.
            AssetsSystem.AssetsManager.Spawn(baseEntityData.SpawnEffect ? 
                baseEntityData.SpawnEffect : POBPrefabConfig.Current.SpawnParticle, 
                Root.transform.position + Vector3.back, PoolType.EntityParticles);
            
            if (baseEntityData.SpawnAudioInfo.AudioClip)
            {
                SFXEvent.Trigger(baseEntityData.SpawnAudioInfo);
            }
        }

        /// <summary>
        /// Entity Destroyed (Disabled)
        /// </summary>
        void OnDisable()
        {
            CoreManager.RemoveActiveCore(this);

            // Both branches below do the same work; the diagnostics branch also measures the whole
            // of OnDisableCore inside one outer scope.
            bool diagnosticsEnabled = EndlessCardCountDiagnostics.Enabled;
            EndlessCardCountDiagnosticContext diagnosticContext = diagnosticsEnabled
                ? EndlessCardCountDiagnostics.CaptureRuntimeContext()
                : EndlessCardCountDiagnosticContext.Empty;
            if (!diagnosticsEnabled)
            {
                OnDisableCore(diagnosticContext, false);
                return;
            }

            using EndlessCardCountDiagnostics.DiagnosticScope scope =
                EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.CoreOnDisable,
                    diagnosticContext);
            OnDisableCore(diagnosticContext, true);
        }

        /// <summary>
        /// Runs teardown in a fixed order: stop the fade, clear aggro, raise Disable, leave the
        /// active-entity list, raise OnCoreDisable, unsubscribe, reset local time scale, and
        /// finally raise OnCoreDeath if health is exactly 0. When diagnostics are on, each step is
        /// measured in its own nested scope.
        /// </summary>
        private void OnDisableCore(
            EndlessCardCountDiagnosticContext diagnosticContext,
            bool diagnosticsEnabled)
        {
            // Stops the fade-in tween started in OnEnable, since it would otherwise keep writing
            // to this renderer's property block.
            fadeTween?.Kill();

            if (diagnosticsEnabled)
            {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.CoreOnDisableAggroClear,
                        diagnosticContext);
                // Uses the cached root field directly, so Root must have been resolved during
                // Init.
                AggroManager.Instance.Clear(root.transform, true);
            }
            else
            {
                AggroManager.Instance.Clear(root.transform, true);
            }

            if (diagnosticsEnabled)
            {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.CoreOnDisableDisableEvent,
                        diagnosticContext);
                Disable?.Invoke();
            }
            else
            {
                Disable?.Invoke();
            }

            if (diagnosticsEnabled)
            {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.CoreOnDisableRemoveActiveEntity,
                        diagnosticContext);
                CoreManager.RemoveActiveEntity(this);
            }
            else
            {
                CoreManager.RemoveActiveEntity(this);
            }

            if (diagnosticsEnabled)
            {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.CoreOnDisableStaticEvent,
                        diagnosticContext);
                OnCoreDisable?.Invoke(this);
            }
            else
            {
                OnCoreDisable?.Invoke(this);
            }

            // These unsubscriptions mirror the subscriptions made in OnEnable.
            BattleManager.OnFinishBattle -= OnFinishBattle;
            if (POBTimeSystem.Instance != null)
            {
                POBTimeSystem.Instance.OnDomainSpeedChanged -= HandleDomainSpeedChanged;
            }

            // Resets local time-scale modifiers, passing the same change callback used by Set and
            // Clear, so the effective scale can be recomputed through ApplyEffectiveTimeScale.
            localTimeScaleState.Reset(HandleLocalTimeScaleChanged);
            
            // Check death event
            if (CoreComponents.TryGetValue(typeof(Stats), out CoreComponent out_Stats) &&
                out_Stats is Stats stats && stats.Health.CurrentValue == 0f)
            {
                if (diagnosticsEnabled)
                {
                    using EndlessCardCountDiagnostics.DiagnosticScope scope =
                        EndlessCardCountDiagnostics.MeasureScope(
                            EndlessCardCountDiagnosticRoute.CoreOnDisableDeathEvent,
                            diagnosticContext);
                    OnCoreDeath?.Invoke(this);
                }
                else
                {
                    OnCoreDeath?.Invoke(this);
                }
            }

        }
        #endregion
        
        #region Filtered Events

        void OnFinishBattle()
        {
            // Only Enemy and BossEnemy cores with a Death component already registered are removed
            // when a battle ends.
            if (!ShouldCleanupOnBattleFinish(EntityType)) return;
            if (!CoreComponents.ContainsKey(typeof(Death))) return;
            
            // Kills the entity without its normal death event, so battle-end cleanup is not
            // treated as a kill.
            GetCoreComponent<Death>().DieWithOutDeathEvent();
        }

        internal static bool ShouldCleanupOnBattleFinish(EntityType entityType)
        {
            return entityType == EntityType.Enemy || entityType == EntityType.BossEnemy;
        }

        #endregion

        #region Update

        private Tweener fadeTween;

        /// <summary>
        /// The tween handle is kept in fadeTween, which OnDisableCore kills.
        /// </summary>
        public void SetRendererFade(float start, float end, float duration)
        {
            StartFloatTween(ref fadeTween, RootRenderer, RootPropBlock, ShaderID.Fade,
                start, end, duration, true);
        }

        public void LogicUpdate()
        {
            // Local modifiers advance on unscaled delta time, so their recovery does not depend on
            // Unity's global time scale.
            localTimeScaleState.Tick(Time.unscaledDeltaTime);
            // For example, deltaTime 0.02 at an effective scale of 0.5 adds 0.01.
            DomainTime += Time.deltaTime * EffectiveTimeScale;

            // CoreComponents must not change during this loop, since modifying a Dictionary while
            // enumerating it throws. A lazy GetCoreComponent hit inside a component's update would
            // modify it.
            foreach (var comp in CoreComponents.Values)
                comp.LogicUpdate();
        }

        public void PhysicUpdate()
        {
            foreach (var comp in CoreComponents.Values)
                comp.PhysicUpdate();
        }

        #endregion

        #region Init Core

        public void SetCustomData(object data)
        {
            CustomData = data;
        }

        public void SetHudMode(EntityHudMode hudMode)
        {
            HudMode = hudMode;
        }

        public bool TryGetCustomData<T>(out T data)
        {
            // A null CustomData never matches, so the result is false with data set to default.
            if (CustomData is T castedData)
            {
                data = castedData;
                return true;
            }

            data = default;
            return false;
        }

        public void SetEntityData(EntityData entityData)
        {
            EntityData = entityData;
            // Uses the current EntityType, so calling order with SetEntityType matters only for
            // Destructible. Null data leaves the entity targetable (unless destructible) and
            // damageable.
            IsCombatTargetable = EntityType != EntityType.Destructible &&
                                 (!entityData || !entityData.ExcludeFromCombatTargeting);
            CanReceiveDamage = !entityData || !entityData.IgnoreIncomingDamage;
        }
        
        public void SetPassiveData(PassiveDataSO passiveData)
        {
            PassiveData = passiveData;
        }
        
        public void SetEntityType(EntityType entityType, Transform spawnPoint, bool addActiveEntity)
        {
            EntityType = entityType;
            // The domain changes with the entity type, so the current speed of the new domain is
            // applied right after.
            Domain = ResolveTimeDomain(entityType);
            IsCombatTargetable = entityType != EntityType.Destructible &&
                                 (!EntityData || !EntityData.ExcludeFromCombatTargeting);

            if (POBTimeSystem.Instance != null)
            {
                HandleDomainSpeedChanged(Domain, POBTimeSystem.Instance.GetDomainSpeed(Domain));
            }

            HudMode = EntityHudMode.Auto;
            SpawnPoint = spawnPoint;
            // The layer follows IsFriendly, so Summon, Friendly and Neutral join the player layer.
            Root.layer = LayerMask.NameToLayer(IsFriendly ? "Player" : "NPC");
            SetTarget(null);
            SetTargetCore(null);
            // Only registered components are updated here, with no child search. CollisionSenses
            // masks are rebuilt after the layer change.
            if (CoreComponents.TryGetValue(typeof(DamageReceiver), out CoreComponent out_DamageReceiver) &&
                out_DamageReceiver is DamageReceiver damageReceiver)
            {
                damageReceiver.SetLayer(GetDamageLayer());
            }

            if (CoreComponents.TryGetValue(typeof(CollisionSenses), out CoreComponent out_Collision) &&
                out_Collision is CollisionSenses collisionSenses)
            {
                collisionSenses.InitLayerMasks();
            }

            // When registering, the spawn point and type are recorded in the Registered*
            // properties for CoreManager's use.
            if (addActiveEntity)
            {
                RegisteredSpawnPoint = spawnPoint;
                RegisteredEntityType = entityType;
                CoreManager.AddActiveEntity(this);
            }
        }

        private static TimeDomain ResolveTimeDomain(EntityType entityType)
        {
            // Friendly shares the Summon domain. Enemy, BossEnemy and any type not listed fall
            // into the Enemy domain.
            return entityType switch
            {
                EntityType.Player => TimeDomain.Player,
                EntityType.Friendly => TimeDomain.Summon,
                EntityType.Summon => TimeDomain.Summon,
                EntityType.Neutral => TimeDomain.Neutral,
                EntityType.Destructible => TimeDomain.Environment,
                _ => TimeDomain.Enemy
            };
        }

        /// <summary>
        /// POBLayer enum names double as Unity layer names; friendly entities take the
        /// PlayerDamageable layer.
        /// </summary>
        public int GetDamageLayer() => LayerMask.NameToLayer(IsFriendly ? POBLayer.PlayerDamageable.ToString() : POBLayer.Damageable.ToString());
        public void SetStateType(FSMSystem.StateType type) => CurrentStateType = type;
        
        public void InitOutline(Renderer targetRender)
        {
            // Resets outline thickness from the pickup config and glow color to white, through the
            // shared property block.
            MaterialUtilities.UpdateFloatProperty(targetRender, RootPropBlock, ShaderID.OutlineThickness,
                pickupConfig.OutlineThickness);
            
            MaterialUtilities.UpdateColorProperty(targetRender, RootPropBlock, ShaderID.GlowColor,
                Color.white);
        }
        
        public void SetRootRender(Renderer newRender)
        {
            // The outline on the outgoing renderer is reset before it is replaced.
            if (rootRenderer)
            {
                InitOutline(rootRenderer);
            }
            
            rootRenderer = newRender;

            // If a KnockBackReceiver exists, its super-armor visual refresh takes the place of the
            // plain outline reset on the new renderer.
            if (TryGetCoreComponent(out KnockBackReceiver knockBackReceiver))
            {
                knockBackReceiver.RefreshCurrentSuperArmorVisual();
            }
            else if (rootRenderer)
            {
                InitOutline(rootRenderer);
            }
            
            // Kills any running damage tween, which was tied to the previous renderer.
            DamageTween?.Kill();
        }

        public void HandleDomainSpeedChanged(TimeDomain domain, float newSpeed)
        {
            // Events for other domains are ignored, since every Core receives every domain change.
            if (domain != Domain) return;

            DomainSpeed = newSpeed;
            ApplyEffectiveTimeScale();
        }

        public void SetLocalTimeScaleModifier(object token, float speed)
        {
            // Modifiers are keyed by token, so separate sources can set and clear their own scale
            // independently.
            localTimeScaleState.Set(token, speed, HandleLocalTimeScaleChanged);
        }

        public void ClearLocalTimeScaleModifier(object token, float recoveryDuration = 0f)
        {
            // recoveryDuration is handed to the modifier state along with the token, for a gradual
            // rather than instant return.
            localTimeScaleState.Clear(token, recoveryDuration, HandleLocalTimeScaleChanged);
        }

        private void HandleLocalTimeScaleChanged(float _)
        {
            ApplyEffectiveTimeScale();
        }

        private void ApplyEffectiveTimeScale()
        {
            float previousSpeed = EffectiveTimeScale;
            // For example, DomainSpeed 0.5 and LocalTimeScale 0.4 give 0.2. If that is
            // approximately the previous value, nothing further runs.
            float newSpeed = DomainSpeed * LocalTimeScale;
            if (Mathf.Approximately(previousSpeed, newSpeed)) return;

            EffectiveTimeScale = newSpeed;
            ApplyTimeScale(previousSpeed, newSpeed);
            EffectiveTimeScaleChanged?.Invoke(newSpeed);
        }

        /// <summary>
        /// Apply the effective time scale to the core root (Movement / FSM / Animator / particles).
        /// On pause: save rb velocity/gravity, disable BT and damage trigger, pause Root tweens/particles, Animator speed=0.
        /// On resume: restore gravity, add the saved velocity back, resume everything.
        /// </summary>
        private void ApplyTimeScale(float previousSpeed, float newSpeed)
        {
            // wasPaused describes the new state. For example, a change from 1 to 0 is a transition
            // that freezes everything, while a change from 0.5 to 0.2 is not a transition and only
            // updates the animator and particle speeds.
            bool wasPaused = newSpeed <= 0f;
            bool wasPreviouslyPaused = previousSpeed <= 0f;
            bool transitionChanged = wasPaused != wasPreviouslyPaused;

            if (transitionChanged)
            {
                // 1. Rigidbody2D velocity + gravityScale
                if (CoreComponents.TryGetValue(typeof(Movement), out CoreComponent moveComp) &&
                    moveComp is Movement movement && movement.RB)
                {
                    if (wasPaused)
                    {
                        _savedGravityScale = movement.RB.gravityScale;
                        _savedVelocity = movement.RB.velocity;
                        movement.RB.gravityScale = 0f;
                        movement.RB.velocity = Vector2.zero;
                    }
                    else
                    {
                        movement.RB.gravityScale = _savedGravityScale;
                        // Any velocity applied while paused is added on top of the saved one
                        // rather than replaced.
                        movement.RB.velocity = _savedVelocity + movement.RB.velocity;
                        // Movement re-reads its velocity from the rigidbody, so it does not keep
                        // its pre-resume value.
                        movement.SyncVelocityFromRB();
                    }
                }

                // 2. DOTween pause/resume for Root tweens
                if (wasPaused)
                {
                    // Pauses or plays every DOTween tween whose target or id is the Root
                    // GameObject.
                    DOTween.Pause(Root);
                }
                else
                {
                    DOTween.Play(Root);
                }

                // 3. Behavior Tree pause/resume
                if (_cachedBT != null)
                {
                    var method = wasPaused ? _cachedDisableBT : _cachedEnableBT;
                    method?.Invoke(_cachedBT, null);
                }

                // 4. DamageTrigger pause/resume
                if (DamageTrigger != null)
                {
                    if (wasPaused)
                    {
                        // The current state is captured before disabling, so only a trigger that
                        // was active gets re-enabled.
                        _wasDamageTriggerActive = DamageTrigger.IsActive;
                        DamageTrigger.Disable();
                    }
                    else if (_wasDamageTriggerActive)
                    {
                        DamageTrigger.Enable();
                    }
                }
            }

            // 5. Animator speed
            if (RootAnim)
            {
                // Captures the base speed only if it has never been saved.
                CacheRootAnimSpeed();

                // While the entity stays paused the animator is left alone; it is zeroed only on
                // the transition into pause.
                if (wasPaused && transitionChanged)
                {
                    RootAnim.speed = 0f;
                }
                else if (!wasPaused)
                {
                    RootAnim.speed = GetRootAnimSpeedForTimeScale(newSpeed);
                }
            }

            // 6. ParticleSystem simulation speed / pause
            if (_cachedParticleSystems != null)
            {
                foreach (var ps in _cachedParticleSystems)
                {
                    // Destroyed particle systems compare equal to null in Unity and are skipped.
                    if (ps == null) continue;

                    if (wasPaused)
                    {
                        if (transitionChanged)
                        {
                            ps.Pause();
                        }
                    }
                    else
                    {
                        if (transitionChanged)
                        {
                            ps.Play();
                        }
                        
                        var main = ps.main;
                        // Simulation speed tracks every non-zero scale change, not just
                        // transitions.
                        main.simulationSpeed = newSpeed;
                    }
                }
            }
        }

        public void SetAnimSpeed(float speed = 1f)
        {
            // Clamped to the range -0.8 to 1.5 (for example, 2 becomes 1.5). The saved flag stops
            // CacheRootAnimSpeed from overwriting it later.
            _savedAnimSpeed = Mathf.Clamp(speed, -0.8f, 1.5f);
            _hasSavedAnimSpeed = true;
            RootAnim.speed = EffectiveTimeScale <= 0f
                ? 0f
                : GetRootAnimSpeedForTimeScale(EffectiveTimeScale);
        }

        private float GetRootAnimSpeedForTimeScale(float timeScale)
        {
            // Scaled-time animators multiply the base speed by the scale, so 1.2 at 0.5 gives 0.6.
            // Unscaled-time animators keep the base speed as it is.
            if (!RootAnim || RootAnim.updateMode != AnimatorUpdateMode.UnscaledTime)
            {
                return _savedAnimSpeed * timeScale;
            }

            return _savedAnimSpeed;
        }

        private void CacheRootAnimSpeed()
        {
            if (_hasSavedAnimSpeed || !RootAnim) return;

            _savedAnimSpeed = RootAnim.speed;
            _hasSavedAnimSpeed = true;
        }

        public void SetTarget(Transform target) => CurrentTarget = target;
        
        public void SetTargetCore(Core targetCore) => CurrentTargetCore = targetCore;

        /// <summary>
        /// Checks the runtime table first, then falls back to an imported Weapon, which is cached
        /// as its runtime.
        /// </summary>
        public bool TryGetWeaponRuntime(WeaponType type, out IWeaponRuntime weapon)
        {
            if (weaponRuntimes.TryGetValue(type, out weapon))
            {
                return true;
            }

            if (Weapons.TryGetValue(type, out Weapon importedWeapon))
            {
                weapon = importedWeapon;
                weaponRuntimes[type] = weapon;
                return true;
            }

            weapon = null;
            return false;
        }

        public bool TryGetCurrentTargetDamagePosition(out Vector3 position)
        {
            // The target core's damage position is preferred; then the core found from the target
            // transform; then the raw transform position.
            if (CurrentTargetCore != null)
            {
                position = CurrentTargetCore.DamagePosition;
                return true;
            }

            if (CurrentTarget != null)
            {
                Core targetCore = CurrentTarget.GetCore();
                position = targetCore != null ? targetCore.DamagePosition : CurrentTarget.position;
                return true;
            }

            position = default;
            return false;
        }

        public T GetCoreComponent<T>() where T : CoreComponent
        {
            // Exact-type lookup first; on a miss, searches the children and caches any hit under
            // typeof(T). Otherwise it logs a warning naming the root and returns null.
            if (CoreComponents.TryGetValue(typeof(T), out CoreComponent comp) &&
                comp is T typed)
            {
                return typed;
            }
            
            //Get by children
            typed = GetComponentInChildren<T>();
            if (typed)
            {
                CoreComponents[typeof(T)] = typed;
                return typed;
            }

            Debug.LogWarning($"{typeof(T)} not found on {Root.name}");
            return null;
        }

        public bool TryGetCoreComponent<T>(out T comp) where T : CoreComponent
        {
            // Get by dict
            if (CoreComponents.TryGetValue(typeof(T), out CoreComponent compByDict) &&
                compByDict is T typed)
            {
                comp = typed;
                return true;
            }

            //Get by children
            comp = GetComponentInChildren<T>();
            if (comp)
            {
                CoreComponents[typeof(T)] = comp;
                return true;
            }

            comp = null;
            return false;
        }

        public bool TryGetCoreCapability<T>(out T capability) where T : class
        {
            // Returns the first registered component implementing T, in dictionary enumeration
            // order, with no child search.
            foreach (CoreComponent component in CoreComponents.Values)
            {
                if (component is not T typed)
                {
                    continue;
                }

                capability = typed;
                return true;
            }

            capability = null;
            return false;
        }

        /// <summary>
        /// Must be explicitly register itself
        /// </summary>
        public void AddComponent(CoreComponent component)
        {
            // Stores the component under its runtime type, replacing any earlier component of that
            // exact type.
            CoreComponents[component.GetType()] = component;
        }
        #endregion
    }
} 
