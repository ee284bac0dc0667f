/*
 * Runs a pooled 2D projectile from spawn to despawn. CreateProjectile resets a reused instance for
 * a new shot: it resolves data, source weapon, owner Core and damage layers, installs modifiers
 * and abilities, restores physics, sprite and scale state, then registers the projectile. Disable
 * tears this down once and returns the object to the pool. Each frame Update advances a projectile
 * clock scaled by the time system's Projectile domain speed times token-keyed local modifiers.
 * Scale comes either from one legacy ratio or from token-keyed requests split into visual, hitbox
 * and parry channels, re-evaluated every frame and combined into the sprite scale and
 * DynamicScaleChanged.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Utilities.Notifiers;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// 彈道控制器，負責處理與彈道相關的操作。
    /// 單純處理彈道的生成、移動與擊中邏輯，具體行為需搭配子類別實現。
    /// </summary>
    [RequireComponent(typeof(ParryComponent))]
    public class Projectile : MonoBehaviour, ILocalTimeScalable
    {
        public object SpawnSource { get; private set; }

        public WeaponDataSO SpawnWeapon { get; private set; }

        public ProjectileDataSO ProjectileData { get; private set; }

        public LayerMask WhatCanDamage { get; private set; }

        public bool CanDamage { get; private set; }

        public bool isDisable { get; private set; }

        public ProjectileDisableReason LastDisableReason { get; private set; }

        public bool IsStuck { get; private set; }

        public Rigidbody2D RB { get; private set; }

        public SpriteRenderer SR { get; private set; }

        public MaterialPropertyBlock PropertyBlock { get; private set; }

        public Core Core { get; private set; }

        /// <summary>
        /// Incremented on every CreateProjectile call, so a value stored earlier differs from the
        /// current one once this instance has been respawned.
        /// </summary>
        public int SpawnGeneration { get; private set; }

        public long HitSequenceId { get; private set; }

        /// <summary>
        /// Rebuilt on every access; it is the union of the Damageable and PlayerDamageable layers
        /// and is used when the data sets HitAll.
        /// </summary>
        private static LayerMask AllLayer => LayerMask.GetMask(POBLayer.Damageable.ToString(),
            POBLayer.PlayerDamageable.ToString());

        public float LocalTimeScale => localTimeScaleState.Scale;

        /// <summary>
        /// Projectile domain speed multiplied by LocalTimeScale; it is recomputed only through
        /// ApplyEffectiveTimeScale, which fires EffectiveTimeScaleChanged only when the value
        /// actually changes.
        /// </summary>
        public float EffectiveTimeScale { get; private set; } = 1f;
        public float DynamicScaleRatio { get; private set; } = 1f;
        /// <summary>
        /// Sum of scaled frame deltas since the last spawn; it stops advancing while the projectile
        /// is disabled.
        /// </summary>
        public float DomainTime { get; private set; }
        public ProjectileDynamicScaleTargets DynamicScaleTargets { get; private set; }
        public ParryComponent ParryComponent { get; private set; }

        public event Action<float> EffectiveTimeScaleChanged;
        public event Action<float> DynamicScaleChanged;

        private CollisionSenses collisionSenses;
        private Tweener deSpawnTween;
        private const string DespawnDataKey = "DespawnData";
        private const string DespawnTimePropertyName = "DespawnTime";
        /// <summary>
        /// Smallest lifetime any scale request may use, and the fallback when a request has no
        /// positive duration; it is also passed to ClampScale for the legacy ratio.
        /// </summary>
        private const float DefaultDynamicScaleLifetimeDuration = 0.01f;

        private Vector3 initPos;
        /// <summary>
        /// Cleared on every spawn; the shown code only clears it.
        /// </summary>
        public readonly List<Transform> DamageList = new();
        /// <summary>
        /// Components added from the data's dependencies, keyed by type; the same dictionary is
        /// handed to both the add and disable helpers so they act on the same set.
        /// </summary>
        private Dictionary<Type, Behaviour> activeComponents = new();
        /// <summary>
        /// Holds at most one modifier per concrete type; adding another of the same type replaces
        /// it.
        /// </summary>
        private Dictionary<Type, AttackModifier> modifiers = new();
        private readonly TimeScaleModifierState localTimeScaleState = new();
        /// <summary>
        /// The legacy single-slot request, set by SetDynamicScale; it is independent of the token
        /// stacks and multiplies with them.
        /// </summary>
        private float legacyDynamicScaleRatio = 1f;
        private bool legacyDynamicScaleOffset = true;
        private readonly DynamicScaleTokenStack visualDynamicScaleTokens = new();
        private readonly DynamicScaleTokenStack hitboxDynamicScaleTokens = new();
        private readonly DynamicScaleTokenStack parryDynamicScaleTokens = new();
        /// <summary>
        /// One live request per token, each re-evaluated every frame until it is cleared by token
        /// or by a full reset.
        /// </summary>
        private readonly Dictionary<DynamicScaleToken, ProjectileDynamicScaleRequestState> dynamicScaleRequests = new();
        private bool visualDynamicScaleOffset = true;
        private bool hitboxDynamicScaleOffset = true;
        private bool parryDynamicScaleOffset = true;
        /// <summary>
        /// Sprite scale captured at spawn; the dynamic and transient scales are multiplied onto
        /// this base rather than onto the current scale.
        /// </summary>
        private Vector3 baseVisualScale = Vector3.one;
        private float dynamicVisualScale = 1f;
        private Vector3 transientVisualScale = Vector3.one;
        private bool subscribedToTimeSystem;
        private ProjectileDynamicScaleTargets legacyDynamicScaleTargets;

        private readonly List<AbilityHandler> handlers = new();

        private void Awake()
        {
            // These references are cached once per object, not per spawn, so they must exist on
            // the prefab itself.
            RB = GetComponent<Rigidbody2D>();
            SR = GetComponentInChildren<SpriteRenderer>();
            // The handlers are registered for the object's whole life and only removed in
            // OnDestroy, so they keep working across pool reuse.
            SubjectEvent<ProjectileStuckEvent, Projectile>.Register(this, HandleStuck);
            SubjectEvent<ProjectileCanDamageEvent, Projectile, bool>.Register(this, HandleCanDamage);
            ParryComponent = GetComponent<ParryComponent>();
            PropertyBlock = new MaterialPropertyBlock();
        }

        public bool HasManualLaunchDirection { get; private set; }

        public void CreateProjectile(object spawnSource, ProjectileSpawnInfo info, Core core,
            ProjectileDataSO overrideData = null,
            IEnumerable<AttackModifier> initialModifiers = null,
            WeaponDataSO spawnWeaponOverride = null,
            bool hasManualLaunchDirection = false)
        {
            HasManualLaunchDirection = hasManualLaunchDirection;
            // Drops hits still queued against this object from its previous use before the new
            // spawn starts.
            HitboxUpdater.RemovePendingHits(this);
            SpawnGeneration++;
            HitSequenceId = IncomingHitSequence.NextId();
            // An explicit override wins; otherwise the data comes from the spawn info.
            var data = overrideData ? overrideData : info.GetProjectileDataSafe();
            // SpawnSource falls back to the data asset when no source is given, and this is set
            // before the null check below.
            SpawnSource = spawnSource ?? data;

            // Without data the method returns here, so none of the reset, registration or
            // subscription below happens.
            if (!data)
            {
                Debug.LogWarning("data null!");
                return;
            }

            activeComponents.DisableDependenciesToGO();
            ProjectileData = data;
            // A reused instance may still be attached to an earlier Core; detaching first keeps
            // Disable from being registered twice.
            if (Core)
            {
                Core.Disable -= Disable;
            }
            if (spawnWeaponOverride)
            {
                SpawnWeapon = spawnWeaponOverride;
            }
            else
            {
                // Without an override the weapon is read from the source: a weapon asset directly,
                // a shadow attack through its WeaponData, anything else leaves it null.
                switch (spawnSource)
                {
                    case WeaponDataSO weapon:
                        SpawnWeapon = weapon;
                        break;
                    case ShadowAttackContext shadowAttack:
                        SpawnWeapon = shadowAttack.WeaponData;
                        break;
                    default:
                        SpawnWeapon = null;
                        break;
                }
            }
            Core = core;
            // When ForceSpawnAfterDeath is set the projectile is not tied to the owner's Disable
            // event and outlives it.
            if (!info.ForceSpawnAfterDeath)
            {
                Core.Disable += Disable;
            }

            collisionSenses = core.GetCoreComponent<CollisionSenses>();
            // HitAlly takes precedence over HitAll; with neither set, the owner's CollisionSenses
            // mask is used.
            if (data.HitAlly)
            {
                WhatCanDamage = collisionSenses.WhatIsAlly;
            }
            else if (data.HitAll)
            {
                WhatCanDamage = AllLayer;
            }
            else
            {
                WhatCanDamage = collisionSenses.WhatCanDamage;
            }

            // Modifiers are in place before abilities are installed, and the physics, sprite and
            // scale reset happens after the abilities are added.
            InitModifiers(initialModifiers);

            AddAbilities(data);
            InitProjectile();

            SubscribeToTimeSystem();

            // Dependency components are added last, after all projectile state is reset and the
            // time scale is applied.
            gameObject.AddDependenciesToGO(data.AllDependencies, activeComponents);

            ProjectileRegistry.Register(this);
        }

        private void InitProjectile()
        {
            // Interpolation is turned off and the position snapped to z = 0 so the spawn point is
            // taken as given.
            RB.interpolation = RigidbodyInterpolation2D.None;
            initPos.Set(transform.position.x, transform.position.y, 0);
            transform.position = initPos;

            DamageList.Clear();
            isDisable = false;
            LastDisableReason = ProjectileDisableReason.Unknown;
            CanDamage = true;
            IsStuck = false;
            DomainTime = 0f;
            // Local time modifiers from the previous use are dropped, then the effective scale is
            // recomputed against the current domain speed.
            localTimeScaleState.Reset(HandleLocalTimeScaleChanged);
            ApplyEffectiveTimeScale();
            RB.gravityScale = 0f;
            RB.bodyType = RigidbodyType2D.Dynamic;

            SR.UpdateColorProperty(PropertyBlock, ShaderID.GlowColor, Color.white);
            SR.UpdateFloatProperty(PropertyBlock, ShaderID.Fade, 1f);
            SR.sprite = null;
            SR.transform.rotation = transform.rotation;
            // The sprite scale is set to one before ResetProjectileScaleState, so the captured
            // base scale is always Vector3.one at spawn.
            SR.transform.localScale = Vector3.one;
            // Each spawn gets a random local z offset between 0.5 and 1.5 for its sprite.
            SR.transform.localPosition = Vector3.forward * UnityEngine.Random.Range(0.5f, 1.5f);
            ResetProjectileScaleState();
        }

        private void InitModifiers(IEnumerable<AttackModifier> initialModifiers)
        {
            // The first pass lets ProjectileSpawnEvent listeners see the caller's modifiers.
            // Because AddModifier keys by type, the second pass makes the caller's modifiers
            // replace any listener-added ones of the same type.
            modifiers.Clear();
            AddModifiers(initialModifiers);
            SubjectEvent<ProjectileSpawnEvent, Core, Projectile>.Trigger(Core, this);
            AddModifiers(initialModifiers);
        }

        private void AddModifiers(IEnumerable<AttackModifier> modifiersToAdd)
        {
            if (modifiersToAdd == null) return;

            foreach (var modifier in modifiersToAdd)
            {
                if (modifier == null) continue;
                AddModifier(modifier);
            }
        }

        private void OnDestroy()
        {
            UnsubscribeFromTimeSystem();
            SubjectEvent<ProjectileStuckEvent, Projectile>.Unregister(this, HandleStuck);
            SubjectEvent<ProjectileCanDamageEvent, Projectile, bool>.Unregister(this, HandleCanDamage);
        }

        private void Update()
        {
            // The local time state ticks on unscaled time and before the disabled check, so
            // modifier recovery still progresses regardless of game time scale or disable state.
            localTimeScaleState.Tick(Time.unscaledDeltaTime);
            if (isDisable) return;

            // Example: deltaTime 0.016 with EffectiveTimeScale 0.5 adds 0.008 to DomainTime and
            // advances the scale requests by the same amount.
            float projectileDeltaTime = Time.deltaTime * EffectiveTimeScale;
            DomainTime += projectileDeltaTime;
            UpdateDynamicScaleRequests(projectileDeltaTime);
        }

        public void Disable()
        {
            // Used as the Core.Disable handler and the fade completion callback, so both paths
            // record the Unknown reason.
            Disable(ProjectileDisableReason.Unknown);
        }

        public void Disable(ProjectileDisableReason reason)
        {
            // Repeated calls do nothing after the first one, as do calls outside play mode or on a
            // destroyed object.
            if (isDisable || !Application.isPlaying ||
                !gameObject) return;

            isDisable = true;
            LastDisableReason = reason;
            HitboxUpdater.RemovePendingHits(this);
            // Unhooks from the owner before anything else can trigger Disable again.
            if (Core)
            {
                Core.Disable -= Disable;
            }

            UnsubscribeFromTimeSystem();
            activeComponents.DisableDependenciesToGO();

            CanDamage = false;
            ProjectileRegistry.Unregister(this);
            // The disable event fires while Core is still set and before abilities are removed;
            // the object goes back to the pool last.
            SubjectEvent<ProjectileDisableEvent, Core, Projectile>.Trigger(Core, this);
            RemoveAbilities();
            ParryComponent.Disable();
            AssetsManager.ReturnObjectToPool(gameObject);
        }

        public void FadeDisable()
        {
            // Tweens the shader Fade value from 1 to 0 over the data's DissloveDuration and then
            // calls the parameterless Disable; the tween handle is kept in deSpawnTween.
            MaterialUtilities.StartFloatTween(ref deSpawnTween, SR,
                PropertyBlock,
                ShaderID.Fade,
                1f,
                0,
                ProjectileData.DissloveDuration).OnComplete(Disable);
        }

        public void AddModifier(AttackModifier value)
        {
            modifiers[value.GetType()] = value;
        }

        /// <summary>
        /// The lookup uses typeof(T) exactly, so a modifier stored under a derived type is not
        /// found when T is its base type.
        /// </summary>
        public bool TryGetModifier<T>(out T modifier) where T : AttackModifier
        {
            if (modifiers.TryGetValue(typeof(T), out var value))
            {
                if (value is T tModifier)
                {
                    modifier = tModifier;
                    return true;
                }
            }

            modifier = default;
            return false;
        }

        private void AddAbilities(ProjectileDataSO dataSo)
        {
            // Each ability gets a handler from the shared pool; the static CurrentOwner points to
            // this projectile only during OnAdd and is cleared even if OnAdd throws. A handler
            // whose OnAdd throws is not added to the handlers list.
            foreach (var data in dataSo.AbilityData)
            {
                var abilityHandler = AbilityHandler.Pool.Get();
                AbilityHandler.CurrentOwner = this;
                try
                {
                    abilityHandler.OnAdd(SpawnSource, Core, data, AbilityInstallReason.Runtime);
                }
                finally
                {
                    AbilityHandler.CurrentOwner = null;
                }
                handlers.Add(abilityHandler);
            }
        }

        /// <summary>
        /// Calls OnRemove on every handler installed for this spawn, then forgets them.
        /// </summary>
        private void RemoveAbilities()
        {
            foreach (var handler in handlers)
            {
                handler.OnRemove();
            }

            handlers.Clear();
        }

        private void HandleCanDamage(bool value)
        {
            CanDamage = value;
        }

        private void HandleStuck()
        {
            IsStuck = true;
        }

        public bool TryGetDynamicScale(ProjectileDynamicScaleTargets target, out float ratio, out bool scaleOffset)
        {
            // The legacy check uses a bitwise test, so a combined target can match it; the
            // receiver lookup only matches a single Visual, Hitbox or Parry value.
            bool hasLegacyRequest = (legacyDynamicScaleTargets & target) != 0;
            bool hasReceiverRequest = TryGetReceiverScale(target, out float receiverScale, out bool receiverScaleOffset);

            if (!hasLegacyRequest && !hasReceiverRequest)
            {
                ratio = 1f;
                scaleOffset = true;
                return false;
            }

            // Both sources multiply. Example: a legacy ratio of 2 on Visual and a visual receiver
            // scale of 0.5 give 1. The offset flag comes from the receiver when it has one.
            ratio = (hasLegacyRequest ? legacyDynamicScaleRatio : 1f) * (hasReceiverRequest ? receiverScale : 1f);
            scaleOffset = hasReceiverRequest ? receiverScaleOffset : legacyDynamicScaleOffset;
            return true;
        }

        public void SetDynamicScale(float ratio, ProjectileDynamicScaleTargets targets, bool scaleOffset)
        {
            // Replaces the single legacy request outright; it is not stacked with earlier legacy
            // calls.
            legacyDynamicScaleRatio =
                ProjectileDynamicScaleUtility.ClampScale(ratio, DefaultDynamicScaleLifetimeDuration);
            legacyDynamicScaleTargets = targets;
            legacyDynamicScaleOffset = scaleOffset;
            RecomputeDynamicScaleState();
        }

        public void ApplyDynamicScale(DynamicScaleRequest request)
        {
            // A new state restarts elapsed time and takes the current position as the origin for
            // distance-driven profiles; re-applying the same token replaces its previous state.
            var state = new ProjectileDynamicScaleRequestState(
                request,
                transform.position,
                ResolveDynamicScaleLifetimeDuration(request));
            dynamicScaleRequests[request.Token] = state;
            // Evaluated with zero elapsed time so the starting scale takes effect immediately
            // instead of on the next Update.
            ApplyDynamicScaleRequest(request, state.Evaluate(this, 0));
            RecomputeDynamicScaleState();
        }

        private void ApplyDynamicScaleRequest(DynamicScaleRequest request, float scale)
        {
            // A request writes the same scale into every channel it names, each under its own
            // channel-specific token; the offset flag of a channel is taken from whichever request
            // wrote it last.
            if ((request.Channels & DynamicScaleChannel.ProjectileVisual) != 0)
            {
                visualDynamicScaleTokens.Set(
                    WithChannel(request.Token, DynamicScaleChannel.ProjectileVisual), scale);
                visualDynamicScaleOffset = request.ScaleOffset;
            }

            if ((request.Channels & DynamicScaleChannel.ProjectileHitbox) != 0)
            {
                hitboxDynamicScaleTokens.Set(
                    WithChannel(request.Token, DynamicScaleChannel.ProjectileHitbox), scale);
                hitboxDynamicScaleOffset = request.ScaleOffset;
            }

            if ((request.Channels & DynamicScaleChannel.Parry) != 0)
            {
                parryDynamicScaleTokens.Set(
                    WithChannel(request.Token, DynamicScaleChannel.Parry), scale);
                parryDynamicScaleOffset = request.ScaleOffset;
            }
        }

        public void ClearDynamicScale(DynamicScaleToken token)
        {
            bool changed = false;
            // Removing the request state alone does not count as a change; the recompute runs only
            // if a token was actually removed from a stack.
            dynamicScaleRequests.Remove(token);
            changed |= visualDynamicScaleTokens.Clear(
                WithChannel(token, DynamicScaleChannel.ProjectileVisual));
            changed |= hitboxDynamicScaleTokens.Clear(
                WithChannel(token, DynamicScaleChannel.ProjectileHitbox));
            changed |= parryDynamicScaleTokens.Clear(
                WithChannel(token, DynamicScaleChannel.Parry));
            // When a channel has no tokens left its offset flag returns to the default true.
            if (visualDynamicScaleTokens.Count == 0) visualDynamicScaleOffset = true;
            if (hitboxDynamicScaleTokens.Count == 0) hitboxDynamicScaleOffset = true;
            if (parryDynamicScaleTokens.Count == 0) parryDynamicScaleOffset = true;
            if (changed) RecomputeDynamicScaleState();
        }

        /// <summary>
        /// Resets both the legacy slot and every token request, and always recomputes.
        /// </summary>
        public void ClearDynamicScale()
        {
            legacyDynamicScaleRatio = 1f;
            legacyDynamicScaleTargets = ProjectileDynamicScaleTargets.None;
            legacyDynamicScaleOffset = true;
            dynamicScaleRequests.Clear();
            ClearReceiverDynamicScaleTokens();
            RecomputeDynamicScaleState();
        }

        /// <summary>
        /// The transient scale is multiplied on top of the base and dynamic scales, and it is not
        /// touched by the dynamic scale requests.
        /// </summary>
        public void SetTransientVisualScale(Vector3 scale)
        {
            transientVisualScale = scale;
            ApplyProjectileVisualScale();
        }

        public void ClearTransientVisualScale()
        {
            transientVisualScale = Vector3.one;
            ApplyProjectileVisualScale();
        }

        private void ResetProjectileScaleState()
        {
            legacyDynamicScaleRatio = 1f;
            legacyDynamicScaleTargets = ProjectileDynamicScaleTargets.None;
            legacyDynamicScaleOffset = true;
            dynamicScaleRequests.Clear();
            ClearReceiverDynamicScaleTokens();
            dynamicVisualScale = 1f;
            transientVisualScale = Vector3.one;
            baseVisualScale = SR ? SR.transform.localScale : Vector3.one;
            // Forced so DynamicScaleChanged fires on every spawn even when the ratio and targets
            // match the previous use.
            RecomputeDynamicScaleState(true);
        }

        private void ApplyProjectileVisualScale()
        {
            if (!SR) return;

            // Component-wise product. Example: base (1,1,1), dynamic 1.5 and transient (2,1,1)
            // give (3,1.5,1.5).
            Vector3 dynamicScale = Vector3.one * dynamicVisualScale;
            SR.transform.localScale = Vector3.Scale(
                Vector3.Scale(baseVisualScale, dynamicScale),
                transientVisualScale);
        }

        private void RecomputeDynamicScaleState(bool forceChanged = false)
        {
            float previousRatio = DynamicScaleRatio;
            var previousTargets = DynamicScaleTargets;
            // Targets are the legacy targets plus each channel that currently holds at least one
            // token.
            DynamicScaleTargets = legacyDynamicScaleTargets;
            if (visualDynamicScaleTokens.Count > 0)
                DynamicScaleTargets |= ProjectileDynamicScaleTargets.Visual;
            if (hitboxDynamicScaleTokens.Count > 0)
                DynamicScaleTargets |= ProjectileDynamicScaleTargets.Hitbox;
            if (parryDynamicScaleTokens.Count > 0)
                DynamicScaleTargets |= ProjectileDynamicScaleTargets.Parry;

            dynamicVisualScale = TryGetDynamicScale(
                ProjectileDynamicScaleTargets.Visual,
                out float visualScale,
                out _)
                ? visualScale
                : 1f;
            DynamicScaleRatio = ResolveDisplayDynamicScaleRatio();
            ApplyProjectileVisualScale();

            // Listeners are notified only when forced, when the display ratio changes beyond
            // Mathf.Approximately, or when the target set changes.
            if (forceChanged ||
                !Mathf.Approximately(previousRatio, DynamicScaleRatio) ||
                previousTargets != DynamicScaleTargets)
            {
                DynamicScaleChanged?.Invoke(DynamicScaleRatio);
            }
        }

        /// <summary>
        /// The reported ratio prefers visual over hitbox over parry; for example, with only a
        /// hitbox request of 0.8 it is 0.8.
        /// </summary>
        private float ResolveDisplayDynamicScaleRatio()
        {
            if (TryGetDynamicScale(ProjectileDynamicScaleTargets.Visual, out float visual, out _))
                return visual;
            if (TryGetDynamicScale(ProjectileDynamicScaleTargets.Hitbox, out float hitbox, out _))
                return hitbox;
            if (TryGetDynamicScale(ProjectileDynamicScaleTargets.Parry, out float parry, out _))
                return parry;
            return 1f;
        }

        private bool TryGetReceiverScale(
            ProjectileDynamicScaleTargets target,
            out float scale,
            out bool scaleOffset)
        {
            DynamicScaleTokenStack tokens;
            switch (target)
            {
                case ProjectileDynamicScaleTargets.Visual:
                    tokens = visualDynamicScaleTokens;
                    scaleOffset = visualDynamicScaleOffset;
                    break;
                case ProjectileDynamicScaleTargets.Hitbox:
                    tokens = hitboxDynamicScaleTokens;
                    scaleOffset = hitboxDynamicScaleOffset;
                    break;
                case ProjectileDynamicScaleTargets.Parry:
                    tokens = parryDynamicScaleTokens;
                    scaleOffset = parryDynamicScaleOffset;
                    break;
                default:
                    scale = 1f;
                    scaleOffset = true;
                    return false;
            }

            // A channel with no tokens reports no request, so its stored offset flag is not used.
            if (tokens.Count == 0)
            {
                scale = 1f;
                scaleOffset = true;
                return false;
            }

            scale = tokens.EffectiveScale;
            return true;
        }

        private void ClearReceiverDynamicScaleTokens()
        {
            visualDynamicScaleTokens.ClearAll();
            hitboxDynamicScaleTokens.ClearAll();
            parryDynamicScaleTokens.ClearAll();
            visualDynamicScaleOffset = true;
            hitboxDynamicScaleOffset = true;
            parryDynamicScaleOffset = true;
        }

        /// <summary>
        /// Splits one request token into one token per channel, so clearing a token must also clear
        /// each channel variant.
        /// </summary>
        private static DynamicScaleToken WithChannel(
            DynamicScaleToken token,
            DynamicScaleChannel channel)
        {
            return new DynamicScaleToken(
                token.SourceOwner,
                token.SourceComponent,
                token.ReceiverScope,
                channel);
        }

        private void UpdateDynamicScaleRequests(float projectileDeltaTime)
        {
            if (dynamicScaleRequests.Count == 0) return;

            // Every live request is advanced with the projectile's scaled delta each frame;
            // requests are not removed here, even after their profile has finished.
            foreach (var state in dynamicScaleRequests.Values)
            {
                ApplyDynamicScaleRequest(state.Request, state.Evaluate(this, projectileDeltaTime));
            }

            RecomputeDynamicScaleState();
        }

        private float ResolveDynamicScaleLifetimeDuration(DynamicScaleRequest request)
        {
            // A lifetime-driven profile uses the despawn time from the data when one can be found;
            // otherwise the profile Duration is used if positive, else 0.01.
            if (request.Profile is
                {
                    DriverMode: DynamicScaleDriverMode.ProjectileLifetime
                } &&
                TryResolveProjectileDespawnTime(out float despawnTime))
            {
                return despawnTime;
            }

            return request.Profile is { Duration: > 0 }
                ? request.Profile.Duration
                : DefaultDynamicScaleLifetimeDuration;
        }

        private bool TryResolveProjectileDespawnTime(out float despawnTime)
        {
            despawnTime = 0;
            // DespawnTime is read by reflection from the DespawnData entry, and only a float
            // property, public or not, is accepted. A missing entry, a missing or non-float
            // property, or a value of zero or less all return false.
            if (!ProjectileData ||
                ProjectileData.ComponentData == null ||
                !ProjectileData.ComponentData.TryGetValue(DespawnDataKey, out var componentData) ||
                componentData == null)
            {
                return false;
            }

            var property = componentData.GetType().GetProperty(
                DespawnTimePropertyName,
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);
            if (property == null || property.PropertyType != typeof(float))
            {
                return false;
            }

            despawnTime = (float)property.GetValue(componentData);
            return despawnTime > 0;
        }

        private sealed class ProjectileDynamicScaleRequestState
        {
            private readonly Vector3 origin;
            private readonly float lifetimeDuration;
            private float elapsedTime;

            public DynamicScaleRequest Request { get; }

            public ProjectileDynamicScaleRequestState(
                DynamicScaleRequest request,
                Vector3 origin,
                float lifetimeDuration)
            {
                Request = request;
                this.origin = origin;
                // The lifetime is raised to at least 0.01 so the lifetime division below never
                // divides by zero.
                this.lifetimeDuration = Mathf.Max(
                    DefaultDynamicScaleLifetimeDuration,
                    lifetimeDuration);
            }

            public float Evaluate(Projectile projectile, float projectileDeltaTime)
            {
                var profile = Request.Profile;
                if (profile == null) return 1f;

                float normalizedTime;

                switch (profile.DriverMode)
                {
                    // Uses the straight-line distance from the origin, not the path length.
                    // Example: 3 units from the origin with Distance 6 gives 0.5. No clamping
                    // happens before profile.Evaluate.
                    case DynamicScaleDriverMode.TraveledDistance:
                        normalizedTime = profile.Distance > 0
                            ? Vector3.Distance(origin, projectile.transform.position) / profile.Distance
                            : 1f;
                        break;
                    // Example: 1 second elapsed with a lifetime of 4 gives 0.25.
                    case DynamicScaleDriverMode.ProjectileLifetime:
                        elapsedTime += projectileDeltaTime;
                        normalizedTime = elapsedTime / lifetimeDuration;
                        break;
                    case DynamicScaleDriverMode.Time:
                    default:
                        elapsedTime += projectileDeltaTime;
                        // A profile with no positive Duration jumps straight to 1.
                        normalizedTime = profile.Duration > 0 ? elapsedTime / profile.Duration : 1f;
                        break;
                }

                return profile.Evaluate(normalizedTime);
            }
        }

        public void SetLocalTimeScaleModifier(object token, float speed)
        {
            // Local speed modifiers are keyed by token; changes go through
            // HandleLocalTimeScaleChanged to refresh EffectiveTimeScale.
            localTimeScaleState.Set(token, speed, HandleLocalTimeScaleChanged);
        }

        public void ClearLocalTimeScaleModifier(object token, float recoveryDuration = 0f)
        {
            // A nonzero recoveryDuration lets the state return over time as Update ticks it on
            // unscaled time.
            localTimeScaleState.Clear(token, recoveryDuration, HandleLocalTimeScaleChanged);
        }

        private void HandleLocalTimeScaleChanged(float _)
        {
            ApplyEffectiveTimeScale();
        }

        private void SubscribeToTimeSystem()
        {
            // The flag prevents a second subscription across respawns; with no time system
            // instance nothing is subscribed.
            if (subscribedToTimeSystem ||
                PersistentSingleton<POBTimeSystem>.Instance == null) return;
            PersistentSingleton<POBTimeSystem>.Instance.OnDomainSpeedChanged += HandleDomainSpeedChanged;
            subscribedToTimeSystem = true;
            ApplyEffectiveTimeScale();
        }

        private void UnsubscribeFromTimeSystem()
        {
            if (!subscribedToTimeSystem ||
                PersistentSingleton<POBTimeSystem>.Instance == null) return;
            PersistentSingleton<POBTimeSystem>.Instance.OnDomainSpeedChanged -= HandleDomainSpeedChanged;
            subscribedToTimeSystem = false;
        }

        private void HandleDomainSpeedChanged(TimeDomain domain, float _)
        {
            // Speed changes in other time domains are ignored.
            if (domain != TimeDomain.Projectile) return;
            ApplyEffectiveTimeScale();
        }

        private void ApplyEffectiveTimeScale()
        {
            // The domain speed is 1 when no time system exists. Example: domain 0.5 and local 2
            // give 1, and no event fires if the scale was already 1.
            float finalSpeed = (PersistentSingleton<POBTimeSystem>.Instance != null
                ? PersistentSingleton<POBTimeSystem>.Instance.GetDomainSpeed(
                    TimeDomain.Projectile)
                : 1f) * LocalTimeScale;

            if (Mathf.Approximately(EffectiveTimeScale, finalSpeed)) return;
            EffectiveTimeScale = finalSpeed;
            EffectiveTimeScaleChanged?.Invoke(finalSpeed);
        }
    }
}
