/*
 * Runs a single attack of an entity's weapon and relays its animation events as C# events that
 * weapon components and the owner's state machine listen to. SetCore must run before Enter,
 * because it caches the owner's core components and subscribes to time-scale changes and
 * projectile spawns; SetData swaps the weapon data and the dependency components added to this
 * GameObject. Enter resolves the attack state and combo counter and starts the animator; Exit
 * restores the renderer, advances the counter and clears modifiers. Modifiers collected during an
 * attack are copied onto projectiles the core spawns, and component state can be snapshotted,
 * restored or recorded for shadow replay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Weapons
{
    [RequireComponent(typeof(DALROVO.CoreSystem.ParryComponent))]
    public class Weapon : MonoBehaviour, IWeaponAttackRuntime, IWeaponRuntime
    {
        public event Action OnEnter;
        public event Action OnExit;
        public event Action OnHoldInputRelease;
        public event Action Finished;
        public event Action<bool> FlipActiveChanged;
        public event Action InterruptEnabled;
        public event Action<AttackPhases> AttackPhaseEntered;
        public event Action DashInterruptEnabled;
        public event Action AttackAction;

        [field: SerializeField] public WeaponAnimationEventHandler AnimationEventHandler { get; private set; }

        [field: SerializeField] public SpriteRenderer BaseSpriteRenderer { get; private set; }
        [field: SerializeField] public SpriteRenderer WeaponSpriteRenderer { get; private set; }
        [field: SerializeField] public SpriteRenderer OptionalSpriteRenderer { get; private set; }

        [field: SerializeField] public Animator Anim { get; private set; }

        [field: SerializeField] public DALROVO.CoreSystem.ParryComponent ParryComponent { get; private set; }
        [field: SerializeField] public UnityEngine.Light WeaponLight { get; private set; }

        /// <summary>
        /// Combo window: if more than this much owner time passes between the last attack's
        /// interrupt point (AttackExitTime) and the next Enter, the counter restarts at 0.
        /// </summary>
        [field: SerializeField] public float AttackCounterResetCooldown { get; private set; } = 0.2f;
        /// <summary>
        /// How long a timed state such as chargeExtra survives: measured from stateStartTime to the
        /// next Enter.
        /// </summary>
        [field: SerializeField] public float StateResetCoolDown { get; private set; } = 0.5f;
        public DALROVO.CoreSystem.Core Core { get; private set; }
        /// <summary>
        /// Fetched from the core on every access; all times this class compares come from this
        /// owner clock, not from Unity time.
        /// </summary>
        public DALROVO.CoreSystem.IGameplayClock OwnerClock => DALROVO.CoreSystem.GameplayClock.For(Core);
        public float OwnerTime => OwnerClock.Now;
        public DALROVO.CoreSystem.KnockBackReceiver KnockBackReceiver { get; private set; }
        public DALROVO.CoreSystem.DamageReceiver DamageReceiver { get; private set; }
        public DALROVO.CoreSystem.Movement Movement { get; private set; }
        public DALROVO.CoreSystem.Stats Stats { get; private set; }
        public DALROVO.CoreSystem.PoiseDamageReceiver PoiseDamageReceiver { get; private set; }
        public DALROVO.CoreSystem.CollisionSenses CollisionSenses { get; private set; }
        public DALROVO.CoreSystem.WeaponStatus WeaponStatus { get; private set; }
        public WeaponDataSO WeaponData => WeaponStatus?.WeaponData;
        public WeaponStateType CurrentState { get; private set; }
        /// <summary>
        /// Starts at 1 so the first attack may become aerial; Exit and CheckAerial set it to 0, and
        /// only the ActiveAerialAttack animation callback sets it back to 1.
        /// </summary>
        private int aerialAttackTime = 1;
        public bool WeaponBreak { get; private set; }

        public bool FacingInputActive { get; private set; } = true;
        public int CurrentAttackCounter
        {
            get => currentAttackCounter;
            // Wraps to 0 at NumberOfAttacks: with 3 attacks, incrementing 2 gives 3, which is
            // stored as 0. With no WeaponData the lifted comparison is false and the value is
            // stored unchanged.
            private set => currentAttackCounter = value >= WeaponData?.NumberOfAttacks ? 0 : value;
        }
        public int ActionIndex { get; private set; }
        public float AttackExitTime { get; private set; }
        private float stateStartTime;
        public bool IsActive { get; private set; }


        private int currentAttackCounter;
        /// <summary>
        /// Behaviours added for the current WeaponData's dependencies, keyed by type; SetData
        /// disables them and the snapshot methods iterate them.
        /// </summary>
        private Dictionary<Type, Behaviour> activeComponents = new Dictionary<Type, Behaviour>();

        /// <summary>
        /// The core the projectile forwarder is registered on, tracked separately from Core so it
        /// can still be unregistered after Core changes.
        /// </summary>
        private DALROVO.CoreSystem.Core projectileSpawnEventCore;

        private bool holdInput;
        private readonly AttackCounterModifier attackCounterModifier = new AttackCounterModifier();
        /// <summary>
        /// Identifies this weapon's dodge claim on DamageReceiver, so clearing it removes only the
        /// dodge this weapon set.
        /// </summary>
        private readonly object weaponStateDodgeToken = new object();
        private readonly ShadowAttackAnimationRecorder shadowAttackAnimationRecorder = new ShadowAttackAnimationRecorder();
        /// <summary>
        /// Speed requested through SetAnimSpeed, kept before the core's time scale is multiplied in
        /// so it can be reapplied when the scale changes.
        /// </summary>
        private float authoredAnimSpeed = 1f;
        public bool HoldInput
        {
            get => holdInput; set
            {
                // Repeated writes of the same value do nothing, so OnHoldInputRelease fires only
                // on a true-to-false transition.
                if (holdInput == value)
                {
                    return;
                }

                holdInput = value;

                if (!value)
                    OnHoldInputRelease?.Invoke();
            }
        }
        /// <summary>
        /// Keyed by concrete type, so adding a second modifier of the same type replaces the first;
        /// emptied on every Exit.
        /// </summary>
        private Dictionary<Type, AttackModifier> modifiers = new Dictionary<Type, AttackModifier>();

        private void Start()
        {
            WeaponLight.gameObject.SetActive(false);

            AnimationEventHandler.OnFinish += HandleFinish;
            AnimationEventHandler.OnSetFlipActive += HandleFlipActive;
            AnimationEventHandler.OnEnableInterrupt += HandleEnableInterrupt;
            AnimationEventHandler.OnEnterAttackPhase += HandleEnterAttackPhase;
            AnimationEventHandler.OnEnableDashInterrupt += HandleDashInterrupt;
            AnimationEventHandler.OnAttackAction += HandleAction;
            AnimationEventHandler.OnFinishAttackAction += HandleFinishAttackAction;
            // Does nothing if SetCore has not run yet (Core is null) or the forwarder is already
            // on the current core.
            RegisterProjectileSpawnForwarder();

        }
        private void OnDestroy()
        {
            // Closes any recording still open if the weapon is destroyed mid-attack.
            shadowAttackAnimationRecorder.Complete(this);
            AnimationEventHandler.OnFinishAttackAction -= HandleFinishAttackAction;
            AnimationEventHandler.OnAttackAction -= HandleAction;
            AnimationEventHandler.OnEnableDashInterrupt -= HandleDashInterrupt;
            AnimationEventHandler.OnEnterAttackPhase -= HandleEnterAttackPhase;
            AnimationEventHandler.OnEnableInterrupt -= HandleEnableInterrupt;
            AnimationEventHandler.OnSetFlipActive -= HandleFlipActive;
            AnimationEventHandler.OnFinish -= HandleFinish;
            UnregisterCoreTimeScale();
            UnregisterProjectileSpawnForwarder();
        }

        public void SetCore(DALROVO.CoreSystem.Core core)
        {
            // Subscriptions are only dropped when the core actually changes; the register methods
            // below then skip or remove duplicates for the same core.
            if (Core != core)
            {
                UnregisterCoreTimeScale();
                UnregisterProjectileSpawnForwarder();
            }

            Core = core;
            Movement = core.GetCoreComponent<DALROVO.CoreSystem.Movement>();
            DamageReceiver = core.GetCoreComponent<DALROVO.CoreSystem.DamageReceiver>();
            KnockBackReceiver = core.GetCoreComponent<DALROVO.CoreSystem.KnockBackReceiver>();
            Stats = core.GetCoreComponent<DALROVO.CoreSystem.Stats>();
            PoiseDamageReceiver = core.GetCoreComponent<DALROVO.CoreSystem.PoiseDamageReceiver>();
            CollisionSenses = core.GetCoreComponent<DALROVO.CoreSystem.CollisionSenses>();
            core.InitOutline(WeaponSpriteRenderer);
            core.InitOutline(BaseSpriteRenderer);
            // Remembered so Exit can give the core back the root renderer that Enter replaces with
            // BaseSpriteRenderer.
            originalRender = core.RootRenderer;
            RegisterCoreTimeScale();
            RegisterProjectileSpawnForwarder();
            ApplyAnimSpeed();
        }

        private void RegisterCoreTimeScale()
        {
            if (Core == null)
            {
                return;
            }

            // Removing before adding keeps exactly one subscription when SetCore is called
            // repeatedly with the same core.
            Core.EffectiveTimeScaleChanged -= HandleCoreEffectiveTimeScaleChanged;
            Core.EffectiveTimeScaleChanged += HandleCoreEffectiveTimeScaleChanged;
        }

        private void UnregisterCoreTimeScale()
        {
            if (Core == null)
            {
                return;
            }

            Core.EffectiveTimeScaleChanged -= HandleCoreEffectiveTimeScaleChanged;
        }

        private void HandleCoreEffectiveTimeScaleChanged(float _)
        {
            ApplyAnimSpeed();
        }

        void RegisterProjectileSpawnForwarder()
        {
            if (Core == null || projectileSpawnEventCore == Core)
            {
                return;
            }

            UnregisterProjectileSpawnForwarder();
            SubjectEvent<ProjectileSpawnEvent, DALROVO.CoreSystem.Core, DALROVO.Projectiles.Projectile>
                .Register(Core, SendModifiersToProjectiles);
            projectileSpawnEventCore = Core;
        }

        void UnregisterProjectileSpawnForwarder()
        {
            // The object cast tests for a real null reference rather than Unity's overloaded null,
            // so a destroyed core that is still referenced is unregistered too.
            if ((object)projectileSpawnEventCore == null)
            {
                return;
            }

            SubjectEvent<ProjectileSpawnEvent, DALROVO.CoreSystem.Core, DALROVO.Projectiles.Projectile>
                .Unregister(projectileSpawnEventCore, SendModifiersToProjectiles);
            projectileSpawnEventCore = null;
        }

        public void SetData(DALROVO.CoreSystem.WeaponStatus data)
        {
            // Old dependencies are disabled first; if the new data is null the method stops there,
            // leaving no components enabled and the animator controller unchanged.
            ExtensionMethods.DisableDependenciesToGO(activeComponents);
            WeaponStatus = data;
            if (!WeaponData)
            {
                return;
            }
            ExtensionMethods.AddDependenciesToGO(gameObject, WeaponData.AllDependencies, activeComponents);
            Anim.runtimeAnimatorController = WeaponData.AnimatorController;
            WeaponBreak = false;
        }

        /// <summary>
        /// Providers with a null or empty key are skipped; if two providers share a key, the later
        /// one in iteration order overwrites the earlier.
        /// </summary>
        public WeaponRuntimeSnapshot CaptureRuntimeSnapshot()
        {
            var snapshots = new Dictionary<string, object>();
            foreach (var component in activeComponents.Values)
            {
                if (component is not IWeaponRuntimeSnapshotProvider provider)
                {
                    continue;
                }

                var key = provider.SnapshotKey;
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                snapshots[key] = provider.CaptureRuntimeSnapshot();
            }

            return new WeaponRuntimeSnapshot(WeaponData, snapshots);
        }

        /// <summary>
        /// Collects replay data from contributing components plus the recorded animation; returns
        /// false when there is no weapon data or the built snapshot has no sprite and no direct or
        /// projectile replay, though snapshot may be non-null then.
        /// </summary>
        public bool TryCaptureAttackReplaySnapshot(out WeaponAttackReplaySnapshot snapshot)
        {
            snapshot = null;
            if (!WeaponData)
            {
                return false;
            }

            var builder = new ShadowAttackReplayBuilder();
            foreach (var component in activeComponents.Values)
            {
                if (component is IShadowAttackReplayContributor contributor)
                {
                    contributor.ContributeShadowAttackReplay(builder);
                }
            }

            builder.SetAnimationSequence(shadowAttackAnimationRecorder.CurrentSequence);
            builder.SetActionWindow(shadowAttackAnimationRecorder.CurrentActionWindow);

            snapshot = builder.Build(this);
            return snapshot.BaseSprite
                || snapshot.WeaponSprite
                || snapshot.OptionalSprite
                || snapshot.HasDirectReplay
                || snapshot.HasProjectileReplay;
        }

        public void RestoreRuntimeSnapshot(WeaponRuntimeSnapshot snapshot)
        {
            // A snapshot taken for different weapon data is ignored; components whose key has no
            // entry are left as they are.
            if (snapshot == null || snapshot.WeaponData != WeaponData)
            {
                return;
            }

            foreach (var component in activeComponents.Values)
            {
                if (component is not IWeaponRuntimeSnapshotProvider provider)
                {
                    continue;
                }

                if (snapshot.TryGetSnapshot(provider.SnapshotKey, out var componentSnapshot))
                {
                    provider.RestoreRuntimeSnapshot(componentSnapshot);
                }
            }
        }

        public void SetAnimSpeed(float speed)
        {
            authoredAnimSpeed = speed;
            ApplyAnimSpeed();
        }

        void ApplyAnimSpeed()
        {
            if (!Anim)
            {
                return;
            }

            // Example: authored speed 1.5 with time scale 0.5 gives 0.75; a negative scale is
            // clamped to 0, freezing the animation, and without a core the scale counts as 1.
            float timeScale = Core ? Core.EffectiveTimeScale : 1f;
            Anim.speed = authoredAnimSpeed * Mathf.Max(0f, timeScale);
        }

        private Renderer originalRender;
        /// <summary>
        /// Order matters: the state is resolved and the counter possibly reset before the animator
        /// parameters and counter modifier are set, so both see final values. Needs SetCore and
        /// SetData first.
        /// </summary>
        public void Enter()
        {
            ActionIndex = 0;
            FacingInputActive = true;
            BaseSpriteRenderer.gameObject.SetActive(true);
            Core.SetRootRender(BaseSpriteRenderer);
            OptionalSpriteRenderer.enabled = false;
            IsActive = true;

            //设置攻击是否加成
            CheckCurrentAttackState();
            // Runs after CheckCurrentAttackState but before the counter is written to the animator
            // and modifier.
            CheckIfResetAttackCounter();


            // 设置动画状态
            Anim.SetBool("active", true);
            Anim.SetInteger("counter", CurrentAttackCounter);
            // The same modifier instance is reused every attack; it is re-added here because Exit
            // clears all modifiers.
            attackCounterModifier.SetValue(CurrentAttackCounter);
            AddModifier(attackCounterModifier);
            shadowAttackAnimationRecorder.Begin(this);
            OnEnter?.Invoke();
        }

        /// <summary>
        /// Reverses Enter, then advances the combo so the next Enter plays the next attack unless
        /// the combo window has run out.
        /// </summary>
        public void Exit()
        {
            shadowAttackAnimationRecorder.Complete(this);
            Core.SetRootRender(originalRender);
            BaseSpriteRenderer.gameObject.SetActive(false);
            IsActive = false;
            DamageReceiver.ClearOwnedDodge(weaponStateDodgeToken);
            // The setter wraps the counter back to 0 after the last attack.
            CurrentAttackCounter++;
            aerialAttackTime = 0;
            modifiers.Clear();
            OnExit?.Invoke();
            // Runs after OnExit: a finished charge becomes chargeExtra and accurate becomes
            // accurateExtra, each stamping stateStartTime so it lasts StateResetCoolDown.
            CheckExtra();
        }

        private void Update()
        {
            CheckInput();
        }

        private void LateUpdate()
        {
            shadowAttackAnimationRecorder.Sample(this);
        }

        private void CheckInput()
        {
            if (!IsActive)
            {
                return;
            }
            // Polled every frame while active, reading the input slot indexed by this weapon's
            // type.
            HoldInput = POBInputManager.AttackInputs[(int)WeaponData.WeaponType].IsHeld;
        }
        public void AddModifier(AttackModifier value)
        {
            modifiers[value.GetType()] = value;
        }


        public bool TryGetModifier<T>(out T modifier) where T : AttackModifier
        {
            // Lookup is by exact type T, so a modifier stored under a subclass type is not found
            // when asking for its base type.
            if (modifiers.TryGetValue(typeof(T), out var m))
            {
                modifier = m as T;
                return true;
            }
            modifier = null;
            return false;
        }

        void SendModifiersToProjectiles(DALROVO.Projectiles.Projectile projectile)
        {
            // Projectiles marked as instant weapon attacks do not receive this weapon's modifiers.
            if (projectile.TryGetModifier<InstantWeaponAttackMarker>(out var instantAttack))
            {
                return;
            }

            foreach (var m in modifiers.Values)
            {
                projectile.AddModifier(m);
            }
        }

        private void HandleAction()
        {
            shadowAttackAnimationRecorder.MarkActionEvent(this);

            AttackAction?.Invoke();
            SubjectEvent<WeaponActionEvent, DALROVO.CoreSystem.Core, Weapon>
                .Trigger(Core, this);
            SubjectEvent<WeaponRuntimeActionEvent, DALROVO.CoreSystem.Core, WeaponRuntimeContext>
                .Trigger(Core, new WeaponRuntimeContext(this));
            // ActionIndex advances one frame later, so listeners of this action's events still
            // read the index of the current action.
            StartCoroutine(IncreaseActionIndex());
        }

        private void HandleFinishAttackAction()
        {
            shadowAttackAnimationRecorder.MarkActionEnd(this);
        }

        IEnumerator IncreaseActionIndex()
        {
            yield return null;
            ActionIndex++;
        }

        private void CheckIfResetAttackCounter()
        {
            // Example: cooldown 0.2 with the last interrupt at 5.0: entering at 5.15 keeps the
            // combo, entering at 5.3 resets it to 0.
            if (OwnerTime > AttackCounterResetCooldown + AttackExitTime)
            {
                CurrentAttackCounter = 0;
            }
        }   
        private void CheckCurrentAttackState()
        {
            // Each branch reverts the state to normal once StateResetCoolDown has passed since
            // stateStartTime. Example with 0.5: chargeExtra stamped at 10.0 survives an Enter at
            // 10.3 but becomes normal at 10.6. States that are never stamped have stateStartTime 0
            // and so revert once owner time passes 0.5.
            if (CurrentState == WeaponStateType.chargeExtra)
            {
                if (OwnerTime > StateResetCoolDown + stateStartTime)
                {
                    SetAttackState(WeaponStateType.normal);
                }
            }
            else
            {
                if (OwnerTime > StateResetCoolDown + stateStartTime)
                {
                    SetAttackState(WeaponStateType.normal);
                }
            }

            // Clearing the stamp makes a timed state last only into the first Enter after it was
            // set.
            stateStartTime = 0;

            // Vertical velocity is zeroed at the start of every attack, before the aerial check.
            Movement.SetVelocityY(0f);
            CheckAerial();
            // Only the execute state keeps the owned dodge on for this attack; every other state
            // removes it.
            if (CurrentState == WeaponStateType.execute)
            {
                DamageReceiver.SetOwnedDodge(weaponStateDodgeToken, true);
            }
            else
            {
                DamageReceiver.ClearOwnedDodge(weaponStateDodgeToken);
            }
            // The animator trigger is named after the resolved state enum.
            Anim.SetTrigger(CurrentState.ToString());
        }

        private void CheckAerial()
        {
            // Becomes aerial only if the weapon enables it, the attack is not an execute, an
            // aerial attack is available, and the owner is off the ground; the allowance is used
            // up either way.
            if (WeaponData.EnableStates.Contains(WeaponStateType.aerial) &&
                CurrentState != WeaponStateType.execute &&
                aerialAttackTime > 0 && !CollisionSenses.Ground)
            {
                SetAttackState(WeaponStateType.aerial);
            }
            aerialAttackTime = 0;
        }

        private void CheckExtra()
        {
            if (CurrentState == WeaponStateType.charge)
            {
                SetAttackState(WeaponStateType.chargeExtra);
            }

            if (CurrentState == WeaponStateType.accurate)
            {
                SetAttackState(WeaponStateType.accurateExtra);
            }
        }
        /// <summary>
        /// States not enabled in WeaponData are ignored; execute and the two extra states record
        /// their start time for the reset check in CheckCurrentAttackState.
        /// </summary>
        public void SetAttackState(WeaponStateType state)
        {
            if (!WeaponData.EnableStates.Contains(state)) return;
            switch (state)
            {
                case WeaponStateType.execute:
                case WeaponStateType.chargeExtra:
                case WeaponStateType.accurateExtra:
                    {
                        stateStartTime = OwnerTime;
                        break;
                    }
            }
            CurrentState = state;
        }

        void HandleFinish() => Finished?.Invoke();

        void HandleFlipActive(bool value) => FlipActiveChanged?.Invoke(value);

        void HandleEnterAttackPhase(AttackPhases phase) => AttackPhaseEntered?.Invoke(phase);

        void HandleDashInterrupt()
        {
            DashInterruptEnabled?.Invoke();
        }

        void HandleEnableInterrupt()
        {
            // The interrupt point marks the attack's exit time, which starts the combo window
            // checked on the next Enter.
            SetExitTime();
            InterruptEnabled?.Invoke();
        }

        private void SetExitTime()
        {
            AttackExitTime = OwnerTime;
        }


        #region Animation Callbacks Methods
        /// <summary>
        /// Methods in this region are meant to be called from animation events.
        /// </summary>
        public void ActiveAerialAttack()
        {
            aerialAttackTime = 1;
        }

        public void SetHoldInput(bool value)
        {
            HoldInput = value;
        }

        public void SetBreak(bool value)
        {
            WeaponBreak = value;
        }

        public void SetFacingInputActive(bool value) => FacingInputActive = value;


        #endregion


    }
}
