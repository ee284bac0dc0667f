/*
 * Keeps directional weak points ("vitals") on enemy cores that the owner breaks by hitting them
 * from one world side. Each eligible owner hit arrives through an ordered before-damage relay. Its
 * x positions resolve an incoming side, and a matching active vital is consumed, TriggerImmediate
 * runs, and managed vitals respawn on the opposite side after a delay. Vitals come from two
 * sources: managed states auto-filled from active cores nearest first, and externally injected
 * per-side slots with a fixed lifetime. Static sets let instances sharing one owner core avoid
 * holding the same side of a target and refill one another when a slot frees. DOTween delayed
 * calls drive expiry and respawn, and suppress flags tell deliberate kills apart from link-driven
 * kills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DG.Tweening;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// Configuration such as order, dead zone, delays, slot limits and marker offsets is read from
    /// data throughout.
    /// </summary>
    public class DirectionalVitalTrigger : TriggerComponent<DirectionalVitalTriggerData>
    {
        /// <summary>
        /// Handle returned by the relay registration; disposing it in OnRemove stops hit delivery.
        /// </summary>
        private IDisposable incomingHitSubscription;
        private Death ownerDeath;
        /// <summary>
        /// At most one deferred refill runs at a time; it is started and stopped on the owner core.
        /// </summary>
        private Coroutine pendingRefillCoroutine;
        /// <summary>
        /// Re-entrancy guard: while this instance is handling a hit, further relay calls to it
        /// return immediately.
        /// </summary>
        private bool processingIncomingHit;
        /// <summary>
        /// Set only inside ClearAllVitals so that nothing refills while the dictionaries are being
        /// torn down.
        /// </summary>
        private bool clearingAll;
        /// <summary>
        /// Kept so that OnRemove removes exactly the registry entry this instance added.
        /// </summary>
        private (Core core, AbilityDataSO data)? registryKey;

        /// <summary>
        /// One managed vital per target; the Count is what MaxMarkedTargets limits.
        /// </summary>
        private readonly Dictionary<Core, VitalState> vitalStates = new Dictionary<Core, VitalState>();
        /// <summary>
        /// Two-element arrays indexed by SideIndex (0 = WorldLeft, 1 = WorldRight); an entry is
        /// removed once both elements are null.
        /// </summary>
        private readonly Dictionary<Core, InjectedSlot[]> injectedSlots = new Dictionary<Core, InjectedSlot[]>();
        /// <summary>
        /// Death subscriptions for injected targets, kept so the exact delegate that was added can
        /// be unsubscribed.
        /// </summary>
        private readonly Dictionary<Core, (Death death, Action handler)> injectedDeathBindings = new Dictionary<Core, (Death death, Action handler)>();
        /// <summary>
        /// Scratch collections reused by FillAvailableSlots to dedupe and sort candidates without
        /// allocating on each call.
        /// </summary>
        private readonly HashSet<Core> candidateSet = new HashSet<Core>();
        private readonly List<Core> candidateBuffer = new List<Core>();
        /// <summary>
        /// Used when a target sits inside the dead zone; it flips after each use, so such targets
        /// alternate left, right, left.
        /// </summary>
        private DirectionalVitalSide nextFallbackSide = DirectionalVitalSide.WorldLeft;
        /// <summary>
        /// Shared across all owners; a later OnAdd with the same (core, data) key overwrites the
        /// earlier entry.
        /// </summary>
        private static readonly Dictionary<(Core core, AbilityDataSO data), DirectionalVitalTrigger> InstanceRegistry = new Dictionary<(Core core, AbilityDataSO data), DirectionalVitalTrigger>();
        /// <summary>
        /// Every live instance of every owner; peer logic filters this set by the same owner core.
        /// </summary>
        private static readonly HashSet<DirectionalVitalTrigger> ActiveInstances = new HashSet<DirectionalVitalTrigger>();
        /// <summary>
        /// (source, target) pairs with a pierce break running; every instance ignores hits between
        /// such a pair until it is removed.
        /// </summary>
        private static readonly HashSet<(Core source, Core target)> VitalBreaksInProgress = new HashSet<(Core source, Core target)>();
        private static readonly object VitalPierceResolvedMarker = new object();
        /// <summary>
        /// Marks hit contexts already resolved by a pierce. The first instance that sees a context
        /// does the search, and later instances just return. The weak table lets entries go with
        /// their context.
        /// </summary>
        private static ConditionalWeakTable<IncomingHitContext, object> VitalPierceResolutions = new ConditionalWeakTable<IncomingHitContext, object>();
        /// <summary>
        /// Stops peer refill from recursing: a peer's fill can activate a vital, which clears an
        /// injected slot and notifies peers again; that nested call returns at once.
        /// </summary>
        private static bool peerRefillInProgress;

        /// <summary>
        /// Runs at subsystem registration, so entering play mode without a domain reload starts
        /// with empty static registries.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            InstanceRegistry.Clear();
            ActiveInstances.Clear();
            VitalBreaksInProgress.Clear();
            VitalPierceResolutions = new ConditionalWeakTable<IncomingHitContext, object>();
            peerRefillInProgress = false;
        }

        /// <summary>
        /// Unity's bool conversion on core and abilityData rejects destroyed objects; the out value
        /// is null on failure.
        /// </summary>
        public static bool TryFindInstance(
            Core core,
            AbilityDataSO abilityData,
            out DirectionalVitalTrigger trigger)
        {
            trigger = null;
            return core && abilityData
                && InstanceRegistry.TryGetValue((core, abilityData), out trigger)
                && trigger != null;
        }

        /// <summary>
        /// A peer is another active instance whose owner core is the same object as this one. The
        /// side counts as held if that peer has an active managed vital or an active injected slot
        /// on it.
        /// </summary>
        private bool IsSideHeldByPeer(Core target, DirectionalVitalSide side)
        {
            foreach (var peer in ActiveInstances)
            {
                if (peer == this || peer == null || !ReferenceEquals(peer.core, core)) continue;
                if (peer.IsSideOccupied(target, side)) return true;
            }
            return false;
        }

        private bool IsSideHeldIncludingPeers(Core target, DirectionalVitalSide side)
        {
            return IsSideOccupied(target, side) || IsSideHeldByPeer(target, side);
        }

        /// <summary>
        /// Gives every peer a fill attempt and passes the freeing hit's sequence id. Any vital a
        /// peer activates here is immune to that same hit, so one hit cannot chain through several
        /// vitals. The finally block resets the guard even if a fill throws.
        /// </summary>
        private void NotifyPeersSlotFreed(long blockedHitSequenceId = 0L)
        {
            if (peerRefillInProgress) return;
            peerRefillInProgress = true;
            try
            {
                foreach (var peer in ActiveInstances)
                {
                    if (peer == this || peer == null || !ReferenceEquals(peer.core, core)) continue;
                    peer.FillAvailableSlots(blockedHitSequenceId);
                }
            }
            finally
            {
                peerRefillInProgress = false;
            }
        }

        /// <summary>
        /// Clears the managed vital only when it is active on that exact side, and without refill.
        /// The injected slot on that side is always cleared, which notifies peers.
        /// </summary>
        public void ForceReleaseSide(Core target, DirectionalVitalSide side)
        {
            if (!target || side == DirectionalVitalSide.None) return;
            if (vitalStates.TryGetValue(target, out var state)
                && state.Phase == DirectionalVitalPhase.Active
                && state.Side == side)
            {
                ClearVital(state, refill: false, reparentMarkerToPool: true);
            }

            ClearInjectedSlot(target, side, reparentMarkerToPool: true);
        }

        /// <summary>
        /// Order matters: registration and subscriptions come before the first fill, so vitals
        /// created here are already covered by hit and lifecycle handling.
        /// </summary>
        public override void OnAdd()
        {
            // The warning says TriggerAfterDelay would miss the current damage-modification
            // window; this component always triggers synchronously and ignores it.
            if (data.TriggerAfterDelay > 0f)
                Debug.LogWarning(
                    "[DirectionalVitalTrigger] TriggerAfterDelay 会错过本次伤害修改窗口，本组件固定同步触发并忽略该值。");
            WarnIfAsyncEffectsConfigured();
            if (core && abilityDataSo)
            {
                registryKey = (core, abilityDataSo);
                InstanceRegistry[registryKey.Value] = this;
            }
            ActiveInstances.Add(this);
            incomingHitSubscription = BeforeApplyDamageOrderedRelay.Register(data.Order, HandleIncomingHit);
            Core.OnCoreEnable += HandleCoreEnabled;
            Core.OnCoreDisable += HandleCoreDisabled;

            if (core)
            {
                core.Enable += HandleOwnerEnabled;
                core.Disable += HandleOwnerDisabled;
                if (core.TryGetCoreComponent(out ownerDeath))
                    ownerDeath.OnCoreDeath += HandleOwnerDeath;
            }
            FillAvailableSlots();
        }

        /// <summary>
        /// For each effect not flagged as executing synchronously, reflection looks for a public
        /// instance ExecuteEffectAsync. It warns only when the dependency type itself declares the
        /// method, because an inherited declaration fails the DeclaringType check. The message says
        /// an async effect may make the handler's in-flight guard reject the next break.
        /// </summary>
        private void WarnIfAsyncEffectsConfigured()
        {
            if (!abilityDataSo || abilityDataSo.EffectData == null) return;
            foreach (var rawEffect in abilityDataSo.EffectData.Values)
            {
                if (rawEffect == null) continue;
                if ((rawEffect as IAbilityEffectTimingData)?.ExecutesSynchronously == true) continue;
                var dependencyType = rawEffect.GetDependencyType();
                var method = dependencyType.GetMethod(
                    "ExecuteEffectAsync",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (method?.DeclaringType != dependencyType) continue;
                Debug.LogWarning(
                    $"[DirectionalVitalTrigger] {abilityDataSo.name} 包含异步 Effect {dependencyType.Name}。" +
                    "方向破绽应只组合同步 Effect；否则下一次击破可能被 AbilityHandler 的 in-flight guard 拒绝。请拆到独立 Ability。");
            }
        }

        /// <summary>
        /// Leaving ActiveInstances first means the peer notifications fired by ClearAllVitals below
        /// reach the other instances but never this one.
        /// </summary>
        public override void OnRemove()
        {
            ActiveInstances.Remove(this);
            if (registryKey != null)
            {
                // Removes the registry entry only if it still points here, so a newer instance
                // registered under the same key stays.
                if (InstanceRegistry.TryGetValue(registryKey.Value, out var registered)
                    && ReferenceEquals(registered, this))
                    InstanceRegistry.Remove(registryKey.Value);
                registryKey = null;
            }
            incomingHitSubscription?.Dispose();
            incomingHitSubscription = null;
            Core.OnCoreEnable -= HandleCoreEnabled;
            Core.OnCoreDisable -= HandleCoreDisabled;
            if (core)
            {
                core.Enable -= HandleOwnerEnabled;
                core.Disable -= HandleOwnerDisabled;
            }
            if (ownerDeath)
                ownerDeath.OnCoreDeath -= HandleOwnerDeath;
            ownerDeath = null;
            CancelPendingRefill();
            ClearAllVitals();
            // Resets the guard in case removal happened in the middle of handling a hit.
            processingIncomingHit = false;
        }

        #region 打击识别

        /// <summary>
        /// Skips hits while re-entrant, while a pierce for the same source and target pair is
        /// running, or when ineligible. The incoming side comes from the source and target x
        /// positions, the dead zone and the approach direction. The pierce path runs first, then
        /// this instance's managed vital, then its injected slots.
        /// </summary>
        private void HandleIncomingHit(IncomingHitContext context)
        {
            if (processingIncomingHit)
                return;
            if (IsVitalBreakInProgress(context) || !IsEligibleHit(context))
                return;

            var incomingSide = (DirectionalVitalSideUtility.ResolveIncomingWorldSide(
                context.HitSourcePosition.x,
                context.HitTargetPosition.x,
                data.HitSideDeadZone,
                context.HitApproachDirection));

            // When pierce applies, the hit counts as handled whether or not anything broke, so
            // directional matching is skipped for it.
            if (TryHandleVitalPierceHit(context, incomingSide))
                return;

            processingIncomingHit = true;
            try
            {
                if (vitalStates.TryGetValue(context.TargetCore, out var state)
                    && TryHandleManagedHit(state, context, incomingSide))
                {
                    return;
                }
                TryHandleInjectedHit(context, incomingSide);
            }
            finally
            {
                processingIncomingHit = false;
            }
        }

        /// <summary>
        /// An invalid target clears its vital, with refill, and returns false, so the injected path
        /// still runs and clears its own slots. A break needs an Active phase, a matching non-None
        /// side, no block for this hit, and the gameplay clock at or past BreakableAt. For example,
        /// with ActivationDelay 0.5 and activation at Now = 10, hits before 10.5 are ignored.
        /// </summary>
        private bool TryHandleManagedHit(
            VitalState state,
            IncomingHitContext context,
            DirectionalVitalSide incomingSide)
        {
            if (!IsValidTarget(state.Target))
            {
                ClearVital(state);
                return false;
            }

            if (state.Phase != DirectionalVitalPhase.Active
                || incomingSide == DirectionalVitalSide.None
                || incomingSide != state.Side)
            {
                return false;
            }

            if (IsBlockedForHit(state.BlockedHitSequenceId, context.HitSequenceId))
                return false;
            if (GameplayClock.For(core).Now < state.BreakableAt)
                return false;

            // Returning true keeps the same hit from also consuming an injected slot.
            BreakVital(state, context);
            return true;
        }

        /// <summary>
        /// Side None never matches a slot. The slot is cleared before TriggerImmediate, and the hit
        /// id is passed so that peers refilled from this freeing stay immune to the same hit.
        /// </summary>
        private void TryHandleInjectedHit(IncomingHitContext context, DirectionalVitalSide incomingSide)
        {
            var target = context.TargetCore;
            if (!injectedSlots.TryGetValue(target, out var slots)) return;
            if (!IsValidTarget(target)) { ClearInjectedSlots(target, reparentMarkerToPool: true); return; }
            if (incomingSide == DirectionalVitalSide.None) return;
            var hit = slots[SideIndex(incomingSide)];
            if (hit == null || hit.Phase != DirectionalVitalPhase.Active) return;
            if (IsBlockedForHit(hit.BlockedHitSequenceId, context.HitSequenceId)) return;
            if (GameplayClock.For(core).Now < hit.BreakableAt) return;

            ClearInjectedSlot(target, incomingSide, reparentMarkerToPool: true, context.HitSequenceId);
            TriggerImmediate(target, context);
        }

        /// <summary>
        /// The first instance to see a context marks it, searches every active instance for a
        /// breakable vital and runs the break on the one it finds. Later instances see the mark and
        /// return. Managed candidates are searched before injected ones.
        /// </summary>
        private bool TryHandleVitalPierceHit(
            IncomingHitContext context,
            DirectionalVitalSide incomingSide)
        {
            if (!CanIgnoreDirection(context))
                return false;
            if (VitalPierceResolutions.TryGetValue(context, out _))
                return true;

            VitalPierceResolutions.Add(context, VitalPierceResolvedMarker);
            if (TryFindManagedVitalPierceCandidate(
                    context,
                    incomingSide,
                    out var source,
                    out var state))
            {
                source.ExecuteVitalPierce(context, state, DirectionalVitalSide.None);
            }
            else if (TryFindInjectedVitalPierceCandidate(
                         context,
                         incomingSide,
                         out source,
                         out var injectedSide))
            {
                source.ExecuteVitalPierce(context, null, injectedSide);
            }
            return true;
        }

        /// <summary>
        /// Pass 0 looks for the incoming side and pass 1 for its opposite, or left then right when
        /// the side is None. Within a pass, the first qualifying instance in set enumeration order
        /// wins. For example, an incoming WorldRight hit with only a WorldLeft vital active finds
        /// nothing in pass 0 and selects it in pass 1.
        /// </summary>
        private static bool TryFindManagedVitalPierceCandidate(
            IncomingHitContext context,
            DirectionalVitalSide incomingSide,
            out DirectionalVitalTrigger selected,
            out VitalState state)
        {
            for (var preference = 0; preference < 2; preference++)
            {
                var desiredSide = PreferredBreakSide(incomingSide, preference);
                foreach (var trigger in ActiveInstances)
                {
                    if (!trigger.IsVitalPierceParticipant(context)
                        || !trigger.vitalStates.TryGetValue(context.TargetCore, out state))
                    {
                        continue;
                    }
                    if (state.Phase != DirectionalVitalPhase.Active
                        || state.Side != desiredSide
                        || IsBlockedForHit(state.BlockedHitSequenceId, context.HitSequenceId)
                        || GameplayClock.For(trigger.core).Now < state.BreakableAt)
                    {
                        continue;
                    }
                    selected = trigger;
                    return true;
                }
            }

            selected = null;
            state = null;
            return false;
        }

        /// <summary>
        /// Same two-pass search as the managed one, over injected slots; it also reports which side
        /// matched.
        /// </summary>
        private static bool TryFindInjectedVitalPierceCandidate(
            IncomingHitContext context,
            DirectionalVitalSide incomingSide,
            out DirectionalVitalTrigger selected,
            out DirectionalVitalSide selectedSide)
        {
            for (var preference = 0; preference < 2; preference++)
            {
                var desiredSide = PreferredBreakSide(incomingSide, preference);
                foreach (var trigger in ActiveInstances)
                {
                    if (!trigger.IsVitalPierceParticipant(context)
                        || !trigger.injectedSlots.TryGetValue(context.TargetCore, out var slots))
                    {
                        continue;
                    }
                    var candidate = slots[SideIndex(desiredSide)];
                    if (candidate == null
                        || candidate.Phase != DirectionalVitalPhase.Active
                        || IsBlockedForHit(candidate.BlockedHitSequenceId, context.HitSequenceId)
                        || GameplayClock.For(trigger.core).Now < candidate.BreakableAt)
                    {
                        continue;
                    }
                    selected = trigger;
                    selectedSide = desiredSide;
                    return true;
                }
            }

            selected = null;
            selectedSide = DirectionalVitalSide.None;
            return false;
        }

        /// <summary>
        /// Only instances owned by the hit's source, for which the hit is eligible and direction
        /// may be ignored, take part in a pierce.
        /// </summary>
        private bool IsVitalPierceParticipant(IncomingHitContext context)
        {
            return ReferenceEquals(core, context.SourceCore)
                && IsEligibleHit(context)
                && CanIgnoreDirection(context);
        }

        /// <summary>
        /// If the (owner, target) pair is already being broken, nothing happens. While the pair is
        /// set, every instance ignores hits between that pair, which covers damage raised by
        /// TriggerImmediate. The guard is restored to its previous value rather than false, because
        /// the caller may already hold it.
        /// </summary>
        private void ExecuteVitalPierce(
            IncomingHitContext context,
            VitalState managed,
            DirectionalVitalSide injectedSide)
        {
            var pair = (core, context.TargetCore);
            if (!VitalBreaksInProgress.Add(pair))
            {
                return;
            }

            var wasProcessing = processingIncomingHit;
            processingIncomingHit = true;
            try
            {
                if (managed != null)
                {
                    BreakVital(managed, context);
                }
                else
                {
                    // Passing the hit id means peers refilled by this freeing cannot be broken by
                    // the same hit.
                    ClearInjectedSlot(context.TargetCore, injectedSide, true, context.HitSequenceId);
                    TriggerImmediate(context.TargetCore, context);
                }
            }
            finally
            {
                processingIncomingHit = wasProcessing;
                VitalBreaksInProgress.Remove(pair);
            }
        }

        /// <summary>
        /// Index 0 gives the incoming side and index 1 its opposite; with no incoming side they are
        /// WorldLeft then WorldRight.
        /// </summary>
        private static DirectionalVitalSide PreferredBreakSide(
            DirectionalVitalSide incomingSide,
            int index)
        {
            if (incomingSide == DirectionalVitalSide.None)
            {
                return index == 0
                    ? DirectionalVitalSide.WorldLeft
                    : DirectionalVitalSide.WorldRight;
            }
            return index == 0
                ? incomingSide
                : DirectionalVitalSideUtility.Opposite(incomingSide);
        }

        /// <summary>
        /// Zero means unblocked: a hit with sequence 0 is never blocked. For example, blocked id 42
        /// stops hit 42 but not hit 43.
        /// </summary>
        private static bool IsBlockedForHit(long blockedHitSequenceId, long hitSequenceId)
        {
            return hitSequenceId != 0L && hitSequenceId == blockedHitSequenceId;
        }

        private static bool IsVitalBreakInProgress(IncomingHitContext context)
        {
            return context != null
                && VitalBreaksInProgress.Contains((context.SourceCore, context.TargetCore));
        }

        /// <summary>
        /// Needs the toggle on, the configured buff not equal to the value 504 checked here, a
        /// BuffReceiver on the owner, and a current class skill. The decision then goes to the
        /// utility, with the owner's total stacks of the configured buff.
        /// </summary>
        private bool CanIgnoreDirection(IncomingHitContext context)
        {
            if (!data.EnableIgnoreDirectionForClassSkillBuff
                || (int)data.IgnoreDirectionForClassSkillBuff == 504
                || !core.TryGetCoreComponent(out BuffReceiver buffReceiver)
                || !TryGetCurrentClassSkill(out var currentClassSkill))
            {
                return false;
            }

            var requiredStacks = data.IgnoreDirectionForClassSkillBuff;
            var hasRequiredBuff = buffReceiver.GetTotalStacks(requiredStacks);
            return DirectionalVitalHitSourceUtility.CanIgnoreDirection(
                context,
                currentClassSkill,
                hasRequiredBuff);
        }

        /// <summary>
        /// The owner must be valid and be the hit's source, the context must be unconsumed, and the
        /// target must be valid. AllowAnyOwnerDamage hands the decision to the origin check alone.
        /// Otherwise weapon damage always qualifies, and class skill damage qualifies only when
        /// allowed and matching the current skill.
        /// </summary>
        private bool IsEligibleHit(IncomingHitContext context)
        {
            if (context == null || !core || !IsValidTarget(core)
                || context.Consumed || !ReferenceEquals(context.SourceCore, core)
                || !IsValidTarget(context.TargetCore))
            {
                return false;
            }

            if (data.AllowAnyOwnerDamage)
            {
                return DirectionalVitalHitSourceUtility.IsEligibleOwnerDamageOrigin(context);
            }
            if (IncomingHitDeliveryUtility.IsWeaponDamage(context))
            {
                return true;
            }
            return data.AllowClassSkillDamage
                && TryGetCurrentClassSkill(out var currentClassSkill)
                && DirectionalVitalHitSourceUtility.IsCurrentClassSkillDamage(context, currentClassSkill);
        }

        /// <summary>
        /// Reads the skill from a Player on the owner's root. The return uses Unity's bool
        /// conversion, so a null or destroyed asset gives false.
        /// </summary>
        private bool TryGetCurrentClassSkill(out SkillDataSO currentClassSkill)
        {
            currentClassSkill = null;
            if (!core.Root || !core.Root.TryGetComponent(out Player player))
            {
                return false;
            }

            currentClassSkill = player.SkillState?.SkillHandler.SkillData;
            return currentClassSkill;
        }

        #endregion

        #region 目标生命周期

        /// <summary>
        /// Each owner lifecycle handler first cancels a pending refill so it cannot fire after the
        /// owner changed state.
        /// </summary>
        private void HandleOwnerEnabled() { CancelPendingRefill(); FillAvailableSlots(); }
        private void HandleOwnerDisabled() { CancelPendingRefill(); ClearAllVitals(); }
        private void HandleOwnerDeath() { CancelPendingRefill(); ClearAllVitals(); }

        /// <summary>
        /// The enable event is global: the owner's own enable refills, and any other core is
        /// offered as a new candidate.
        /// </summary>
        private void HandleCoreEnabled(Core enabledCore)
        {
            if (ReferenceEquals(enabledCore, core)) { HandleOwnerEnabled(); return; }
            TryTrackTarget(enabledCore);
        }

        /// <summary>
        /// For another core being disabled, markers are returned without reparenting, and a refill
        /// is deferred rather than run at once.
        /// </summary>
        private void HandleCoreDisabled(Core disabledCore)
        {
            if (ReferenceEquals(disabledCore, core)) { HandleOwnerDisabled(); return; }
            if (disabledCore && vitalStates.TryGetValue(disabledCore, out var state))
                ClearVitalForDisabledTarget(state);
            if (disabledCore) ClearInjectedSlots(disabledCore, reparentMarkerToPool: false);
        }

        private void ClearVitalForDisabledTarget(VitalState state)
        {
            ClearVital(state, refill: false, reparentMarkerToPool: false);
            ScheduleRefillAfterTargetDisable();
        }

        /// <summary>
        /// Requires play mode and an active owner, because Unity coroutines cannot start on an
        /// inactive GameObject; a second request while one is pending is dropped.
        /// </summary>
        private void ScheduleRefillAfterTargetDisable()
        {
            if (pendingRefillCoroutine != null || !Application.isPlaying
                || !core || !core.gameObject.activeInHierarchy)
            {
                return;
            }
            pendingRefillCoroutine = core.StartCoroutine(RefillAfterTargetDisable());
        }

        /// <summary>
        /// Waits one frame. The handle is cleared before filling so that a disable during this fill
        /// can schedule again.
        /// </summary>
        private IEnumerator RefillAfterTargetDisable()
        {
            yield return null;
            pendingRefillCoroutine = null;
            FillAvailableSlots();
        }

        private void CancelPendingRefill()
        {
            if (pendingRefillCoroutine == null) return;
            if (core) core.StopCoroutine(pendingRefillCoroutine);
            pendingRefillCoroutine = null;
        }

        #endregion

        #region 候选

        /// <summary>
        /// Returns early when auto-fill is off, during a full clear, when the owner is invalid, or
        /// at capacity. It collects distinct trackable active cores, sorts them nearest first and
        /// tracks until no slot remains. For example, with MaxMarkedTargets 2, one target tracked,
        /// and candidates A (distance² 4) and B (9), only A is added.
        /// </summary>
        private void FillAvailableSlots(long blockedHitSequenceId = 0L)
        {
            if (data.DisableAutoFill || clearingAll) return;
            if (!core || !IsValidTarget(core) || !HasAvailableSlot()) return;

            candidateSet.Clear(); candidateBuffer.Clear();
            foreach (var target in CoreManager.ActiveCores)
            {
                if (!target) continue;
                if (!candidateSet.Add(target)) continue;
                if (!CanTrackTarget(target)) continue;
                candidateBuffer.Add(target);
            }
            candidateBuffer.Sort(CompareCandidates);
            foreach (var target in candidateBuffer)
            {
                if (!HasAvailableSlot()) break;
                TryTrackTarget(target, blockedHitSequenceId);
            }
            candidateSet.Clear(); candidateBuffer.Clear();
        }

        /// <summary>
        /// Compares squared distances from the owner's DamagePosition; ties fall back to instance
        /// IDs, so the order is deterministic.
        /// </summary>
        private int CompareCandidates(Core left, Core right)
        {
            var owner = core.DamagePosition;
            var leftDistance = (left.DamagePosition - owner).sqrMagnitude;
            var rightDistance = (right.DamagePosition - owner).sqrMagnitude;
            var distance = leftDistance.CompareTo(rightDistance);
            return distance == 0 ? left.GetInstanceID().CompareTo(right.GetInstanceID()) : distance;
        }

        /// <summary>
        /// The block id reaches ActivateVital so that a vital created from a freeing hit is immune
        /// to that hit. If a peer holds the initial side, the opposite side is used only if no peer
        /// holds it and the wall probe keeps it.
        /// </summary>
        private bool TryTrackTarget(Core target, long blockedHitSequenceId = 0L)
        {
            if (data.DisableAutoFill) return false;
            if (!core || !IsValidTarget(core) || !HasAvailableSlot()
                || !CanTrackTarget(target) || vitalStates.ContainsKey(target))
            {
                return false;
            }
            var desiredSide = ResolveInitialSide(target);
            if (desiredSide == DirectionalVitalSide.None) return false;
            if (IsSideHeldByPeer(target, desiredSide))
            {
                var alt = DirectionalVitalSideUtility.Opposite(desiredSide);
                if (IsSideHeldByPeer(target, alt)
                    || ResolveAvailableSide(target, alt) != alt)
                    return false;
                desiredSide = alt;
            }

            var state = new VitalState { Target = target };
            vitalStates.Add(target, state);
            BindTargetDeath(state);
            ActivateVital(state, desiredSide, blockedHitSequenceId);
            return true;
        }

        /// <summary>
        /// Excludes the owner itself and untargetable or invalid cores. An empty or null type list
        /// accepts any entity type, and hostility compares IsFriendly flags.
        /// </summary>
        private bool CanTrackTarget(Core target)
        {
            if (!target || ReferenceEquals(target, core) || !target.IsCombatTargetable || !IsValidTarget(target))
                return false;

            var targetTypes = data.TargetEntityTypes;
            if (targetTypes != null
                && targetTypes.Count > 0
                && !data.TargetEntityTypes.Contains(target.EntityType))
            {
                return false;
            }
            return !data.RequireHostileToOwner || target.IsFriendly != core.IsFriendly;
        }

        /// <summary>
        /// MaxMarkedTargets of zero or less means no limit.
        /// </summary>
        private bool HasAvailableSlot()
        {
            return data.MaxMarkedTargets <= 0 || vitalStates.Count < data.MaxMarkedTargets;
        }

        /// <summary>
        /// Takes the opposite of the side ResolveWorldSide reports for the owner and target x
        /// positions. Inside the dead zone it uses the alternating fallback, and the wall probe may
        /// still move the result.
        /// </summary>
        private DirectionalVitalSide ResolveInitialSide(Core target)
        {
            var worldSide = DirectionalVitalSideUtility.ResolveWorldSide(
                core.DamagePosition.x,
                target.DamagePosition.x,
                data.HitSideDeadZone);
            if (worldSide == DirectionalVitalSide.None)
            {
                worldSide = nextFallbackSide;
                nextFallbackSide = DirectionalVitalSideUtility.Opposite(nextFallbackSide);
            }
            return ResolveAvailableSide(target, DirectionalVitalSideUtility.Opposite(worldSide));
        }

        #endregion

        #region 破绽状态机

        /// <summary>
        /// Stale states are ignored. If peers hold both sides, or the wall probe rejects the
        /// alternative, the state is dropped without refill. This instance's injected slot on the
        /// chosen side is cleared, so it never holds a managed and an injected vital on one side.
        /// </summary>
        private void ActivateVital(
            VitalState state,
            DirectionalVitalSide newSide,
            long blockedHitSequenceId)
        {
            if (!IsCurrentState(state)) return;
            if (IsSideHeldByPeer(state.Target, newSide))
            {
                var alt = DirectionalVitalSideUtility.Opposite(newSide);
                if (IsSideHeldByPeer(state.Target, alt)
                    || ResolveAvailableSide(state.Target, alt) != alt)
                {
                    ClearVital(state, refill: false, reparentMarkerToPool: true);
                    return;
                }
                newSide = alt;
            }
            ClearInjectedSlot(state.Target, newSide, reparentMarkerToPool: true);
            state.Phase = DirectionalVitalPhase.Active;
            state.Side = newSide;
            state.BlockedHitSequenceId = blockedHitSequenceId;
            state.BreakableAt = GameplayClock.For(core).Now + Mathf.Max(0f, data.ActivationDelay);
            ReturnMarker(ref state.Marker);
            state.Marker = SpawnMarker(state.Target, state.Side);
            // The active duration is clamped to at least 0.01, so 0 still schedules a tween. On
            // expiry the vital respawns on the opposite side with no hit block.
            ScheduleStateTween(state, Mathf.Max(0.01f, data.ActiveDuration), () =>
                BeginRespawn(state, DirectionalVitalSideUtility.Opposite(state.Side), 0L));
        }

        /// <summary>
        /// Respawn starts before TriggerImmediate, so the vital is already Respawning and blocked
        /// for this hit when the trigger runs.
        /// </summary>
        private void BreakVital(VitalState state, IncomingHitContext context)
        {
            var target = state.Target;
            var nextSide = DirectionalVitalSideUtility.Opposite(state.Side);
            BeginRespawn(state, nextSide, context.HitSequenceId);
            TriggerImmediate(target, context);
        }

        /// <summary>
        /// Stale states are ignored. The running tween is killed with its callback suppressed, the
        /// marker is returned, and after at least 0.01 the vital respawns on the desired side.
        /// </summary>
        private void BeginRespawn(
            VitalState state,
            DirectionalVitalSide desiredSide,
            long blockedHitSequenceId)
        {
            if (!IsCurrentState(state)) return;
            state.Phase = DirectionalVitalPhase.Respawning;
            state.BlockedHitSequenceId = blockedHitSequenceId;
            KillStateTween(state);
            ReturnMarker(ref state.Marker);
            ScheduleStateTween(state, Mathf.Max(0.01f, data.RespawnDelay), () =>
                RespawnVital(state, desiredSide, blockedHitSequenceId));
        }

        /// <summary>
        /// A state that became stale, left Respawning, lost a valid target or has no usable side is
        /// cleared with refill instead of reactivated.
        /// </summary>
        private void RespawnVital(
            VitalState state,
            DirectionalVitalSide desiredSide,
            long blockedHitSequenceId)
        {
            if (!IsCurrentState(state) || state.Phase != DirectionalVitalPhase.Respawning
                || !IsValidTarget(state.Target))
            {
                ClearVital(state);
                return;
            }

            var availableSide = ResolveAvailableSide(state.Target, desiredSide);
            if (availableSide == DirectionalVitalSide.None)
            {
                ClearVital(state);
                return;
            }
            ActivateVital(state, availableSide, blockedHitSequenceId);
        }

        /// <summary>
        /// Probing is skipped when WallProbeDistance is zero or less or the target has no
        /// CollisionSenses. Otherwise both sides are probed and the utility picks.
        /// </summary>
        private DirectionalVitalSide ResolveAvailableSide(Core target, DirectionalVitalSide desiredSide)
        {
            if (desiredSide == DirectionalVitalSide.None) return DirectionalVitalSide.None;
            if (data.WallProbeDistance <= 0f || !target || !target.TryGetCoreComponent(out CollisionSenses collisionSenses))
                return desiredSide;

            var desiredBlocked = IsSideBlocked(collisionSenses, desiredSide);
            var oppositeSide = DirectionalVitalSideUtility.Opposite(desiredSide);
            var oppositeBlocked = IsSideBlocked(collisionSenses, oppositeSide);
            return DirectionalVitalSideUtility.SelectAvailableSide(desiredSide, desiredBlocked, oppositeBlocked);
        }

        private bool IsSideBlocked(CollisionSenses collisionSenses, DirectionalVitalSide checkSide)
        {
            // Probes from the target horizontally, -1 for WorldLeft and +1 otherwise, against the
            // solid platform layer.
            var direction = checkSide == DirectionalVitalSide.WorldLeft ? -1 : 1;
            return collisionSenses.HorizontalCheck(direction, data.WallProbeDistance, CollisionSenses.SolidPlatformLayer);
        }

        #endregion

        #region 标记

        /// <summary>
        /// Death and handler are stored on the state so that CleanupState unsubscribes the same
        /// delegate.
        /// </summary>
        private void BindTargetDeath(VitalState state)
        {
            if (!state.Target.TryGetCoreComponent(out state.Death)) return;
            state.DeathHandler = () => ClearVital(state);
            state.Death.OnCoreDeath += state.DeathHandler;
        }

        /// <summary>
        /// A stale state is ignored, so clearing twice is harmless. The entry is removed before
        /// cleanup, and refill is skipped during a full clear.
        /// </summary>
        private void ClearVital(VitalState state, bool refill = true, bool reparentMarkerToPool = true)
        {
            if (!IsCurrentState(state)) return;
            vitalStates.Remove(state.Target);
            CleanupState(state, reparentMarkerToPool);
            if (refill && !clearingAll) FillAvailableSlots();
        }

        /// <summary>
        /// Cleanup only kills tweens with their callbacks suppressed and returns markers, so
        /// iterating Values while it runs does not change the dictionary. Injected slots are
        /// cleared even when no managed vitals exist.
        /// </summary>
        private void ClearAllVitals()
        {
            if (vitalStates.Count > 0)
            {
                clearingAll = true;
                foreach (var state in vitalStates.Values) CleanupState(state);
                vitalStates.Clear();
                candidateSet.Clear(); candidateBuffer.Clear();
                clearingAll = false;
            }
            ClearAllInjectedSlots();
        }

        /// <summary>
        /// Resets every field, so a state reference held by a late callback reads as inactive.
        /// </summary>
        private void CleanupState(VitalState state, bool reparentMarkerToPool = true)
        {
            KillStateTween(state);
            ReturnMarker(ref state.Marker, reparentMarkerToPool);
            if (state.Death && state.DeathHandler != null)
                state.Death.OnCoreDeath -= state.DeathHandler;
            state.Death = null; state.DeathHandler = null;
            state.Phase = DirectionalVitalPhase.None; state.Side = DirectionalVitalSide.None;
            state.BlockedHitSequenceId = 0L; state.BreakableAt = 0f;
        }

        /// <summary>
        /// The state counts as current only if it is the object stored for its target; old tween or
        /// death callbacks fail this. The plain reference null check lets a destroyed target still
        /// be looked up and removed.
        /// </summary>
        private bool IsCurrentState(VitalState state)
        {
            return state != null && !ReferenceEquals(state.Target, null) && vitalStates.TryGetValue(state.Target, out var current)
                && ReferenceEquals(current, state);
        }

        #endregion

        #region 外部注入

        public bool CanInjectVital(Core target)
        {
            return core && IsValidTarget(core) && CanTrackTarget(target);
        }

        /// <summary>
        /// Rejects None and untrackable targets before resolving a side.
        /// </summary>
        public bool TryInjectVital(Core target, DirectionalVitalSide preferredSide)
        {
            if (preferredSide == DirectionalVitalSide.None || !CanInjectVital(target)) return false;
            var side = ResolveInjectionSide(target, preferredSide);
            if (side == DirectionalVitalSide.None) return false;
            ActivateInjectedSlot(target, side);
            return true;
        }

        /// <summary>
        /// Uses the preferred side if neither this instance nor a peer holds it, else its opposite,
        /// and gives None if that is held too. If the wall probe moves to a side that is already
        /// held, the result is None.
        /// </summary>
        private DirectionalVitalSide ResolveInjectionSide(Core target, DirectionalVitalSide preferredSide)
        {
            var side = IsSideHeldIncludingPeers(target, preferredSide)
                ? DirectionalVitalSideUtility.Opposite(preferredSide) : preferredSide;
            if (IsSideHeldIncludingPeers(target, side)) return DirectionalVitalSide.None;
            var actual = ResolveAvailableSide(target, side);
            if (actual == DirectionalVitalSide.None) return DirectionalVitalSide.None;
            if (actual != side && IsSideHeldIncludingPeers(target, actual)) return DirectionalVitalSide.None;
            return actual;
        }

        /// <summary>
        /// Counts as occupied when the managed vital is active on that side or the injected slot
        /// there is active.
        /// </summary>
        private bool IsSideOccupied(Core target, DirectionalVitalSide side)
        {
            if (vitalStates.TryGetValue(target, out var state)
                && state.Phase == DirectionalVitalPhase.Active && state.Side == side) return true;
            if (!injectedSlots.TryGetValue(target, out var slots)) return false;
            var slot = slots[SideIndex(side)];
            return slot != null && slot.Phase == DirectionalVitalPhase.Active;
        }

        /// <summary>
        /// The first slot for a target creates the array and binds the target's death. An existing
        /// slot object is reused after its tween and marker are cleared. A lifetime of zero or less
        /// falls back to 8.
        /// </summary>
        private void ActivateInjectedSlot(Core target, DirectionalVitalSide side)
        {
            if (!injectedSlots.TryGetValue(target, out var slots))
            {
                slots = new InjectedSlot[2];
                injectedSlots[target] = slots;
                BindInjectedTargetDeath(target);
            }
            var index = SideIndex(side);
            var slot = slots[index] ?? new InjectedSlot();
            slots[index] = slot;
            KillInjectedTween(slot);
            ReturnMarker(ref slot.Marker);
            slot.Phase = DirectionalVitalPhase.Active;
            slot.BlockedHitSequenceId = 0L;
            slot.BreakableAt = GameplayClock.For(core).Now + Mathf.Max(0f, data.ActivationDelay);
            slot.Marker = SpawnMarker(target, side);
            var duration = data.InjectedVitalLifetime > 0f ? data.InjectedVitalLifetime : 8f;
            ScheduleInjectedExpiry(target, side, slot, duration);
        }

        /// <summary>
        /// On completion the slot is cleared with its marker pooled. The later callback handles the
        /// tween being killed, for example by the link on target disable, and reparents only if the
        /// target is still active. Both callbacks do nothing if the slot now holds a different
        /// tween or a deliberate kill is running.
        /// </summary>
        private void ScheduleInjectedExpiry(
            Core target,
            DirectionalVitalSide side,
            InjectedSlot slot,
            float duration)
        {
            if (!target || !core) return;
            Tween tween = null;
            tween = LocalTimeTweenBinding.DelayedCall(duration, () =>
            {
                if (slot.SuppressTweenKillCallback || slot.StateTween != tween) return;
                slot.StateTween = null;
                ClearInjectedSlot(
                    target,
                    side,
                    reparentMarkerToPool: true);
            }, core, () =>
            {
                if (slot.SuppressTweenKillCallback || slot.StateTween != tween) return;
                slot.StateTween = null;
                var alive = target && target.gameObject.activeInHierarchy;
                ClearInjectedSlot(
                    target,
                    side,
                    reparentMarkerToPool: alive);
            }).SetLink(target.gameObject, LinkBehaviour.KillOnDisable);
            slot.StateTween = tween;
        }

        /// <summary>
        /// Does nothing for side None or an untracked target. When both sides are empty, the array
        /// and death binding go away. Peers are always notified with the given hit id.
        /// </summary>
        private void ClearInjectedSlot(Core target, DirectionalVitalSide side, bool reparentMarkerToPool,
            long blockedHitSequenceId = 0L)
        {
            if (side == DirectionalVitalSide.None || !injectedSlots.TryGetValue(target, out var slots)) return;
            var index = SideIndex(side);
            var slot = slots[index];
            if (slot == null) return;
            KillInjectedTween(slot);
            ReturnMarker(ref slot.Marker, reparentMarkerToPool);
            slots[index] = null;
            if (slots[0] == null && slots[1] == null)
            {
                injectedSlots.Remove(target);
                UnbindInjectedTargetDeath(target);
            }
            NotifyPeersSlotFreed(blockedHitSequenceId);
        }

        private void ClearInjectedSlots(Core target, bool reparentMarkerToPool)
        {
            ClearInjectedSlot(target, DirectionalVitalSide.WorldLeft, reparentMarkerToPool);
            ClearInjectedSlot(target, DirectionalVitalSide.WorldRight, reparentMarkerToPool);
        }

        /// <summary>
        /// Keys are copied because ClearInjectedSlot removes entries from the dictionary.
        /// </summary>
        private void ClearAllInjectedSlots()
        {
            if (injectedSlots.Count == 0) return;
            var targets = new List<Core>(injectedSlots.Keys);
            foreach (var target in targets) ClearInjectedSlots(target, reparentMarkerToPool: true);
        }

        /// <summary>
        /// Binds at most once per target; the handler clears both sides of that target.
        /// </summary>
        private void BindInjectedTargetDeath(Core target)
        {
            if (injectedDeathBindings.ContainsKey(target)
                || !target || !target.TryGetCoreComponent(out Death death))
            {
                return;
            }
            Action handler = () => ClearInjectedSlots(target, true);
            death.OnCoreDeath += handler;
            injectedDeathBindings[target] = (death, handler);
        }

        private void UnbindInjectedTargetDeath(Core target)
        {
            if (!injectedDeathBindings.TryGetValue(target, out var binding)) return;
            if (binding.death) binding.death.OnCoreDeath -= binding.handler;
            injectedDeathBindings.Remove(target);
        }

        /// <summary>
        /// The reference is cleared and the suppress flag set before Kill, so the kill callback
        /// does not clear the slot a second time.
        /// </summary>
        private static void KillInjectedTween(InjectedSlot slot)
        {
            var tween = slot.StateTween;
            slot.StateTween = null;
            if (tween == null) return;
            slot.SuppressTweenKillCallback = true;
            tween.Kill();
            slot.SuppressTweenKillCallback = false;
        }

        /// <summary>
        /// Any side other than WorldLeft, None included, maps to index 1.
        /// </summary>
        private static int SideIndex(DirectionalVitalSide side)
        {
            return side == DirectionalVitalSide.WorldLeft ? 0 : 1;
        }

        #endregion

        #region 表现与工具

        /// <summary>
        /// The marker is parented under the target's root when it has one. A presenter positions
        /// it; without one, a fixed position is computed once. A failed spawn logs a warning and
        /// returns null.
        /// </summary>
        private GameObject SpawnMarker(Core target, DirectionalVitalSide side)
        {
            if (!data.MarkerPrefab || !target) return null;
            var markerParent = target.Root ? target.Root.transform : target.transform;
            var marker = AssetsManager.Spawn(data.MarkerPrefab, markerParent);
            if (!marker)
            {
                Debug.LogWarning($"[DirectionalVitalTrigger] marker spawn failed: {data.MarkerPrefab.name}.");
                return null;
            }
            marker.transform.SetParent(markerParent, true);
            if (marker.TryGetComponent<DirectionalVitalMarkerPresenter>(out var presenter))
                presenter.Configure(target, side, data.MarkerEdgeOffset, data.MarkerVerticalOffset, data.MarkerDepthOffset);
            else
                marker.transform.position = CalculateMarkerPosition(target, side, data.MarkerEdgeOffset, data.MarkerVerticalOffset, data.MarkerDepthOffset);
            return marker;
        }

        /// <summary>
        /// Handles null or destroyed markers, clears any presenter before pooling, and nulls the
        /// caller's field through ref.
        /// </summary>
        private static void ReturnMarker(ref GameObject marker, bool reparentToPool = true)
        {
            if (!marker) { marker = null; return; }
            if (marker.TryGetComponent<DirectionalVitalMarkerPresenter>(out var presenter))
                presenter.Clear();
            AssetsManager.ReturnObjectToPool(marker, reparentToPool, true);
            marker = null;
        }

        /// <summary>
        /// Uses collider bounds when present, otherwise DamagePosition with zero extent. For
        /// example, center (2,1,0), extents.x 0.5, edge 0.25, left, vertical 0.8 and depth 0 give
        /// (1.25, 1.8, 0).
        /// </summary>
        internal static Vector3 CalculateMarkerPosition(Core target, DirectionalVitalSide markerSide,
            float edgeOffset, float verticalOffset, float depthOffset)
        {
            var center = target ? target.DamagePosition : Vector3.zero;
            var extentX = 0f;
            if (target && target.TryGetCoreComponent(out DamageReceiver receiver) && receiver.Coll)
            {
                var bounds = receiver.Coll.bounds;
                center = bounds.center;
                extentX = bounds.extents.x;
            }
            var direction = markerSide == DirectionalVitalSide.WorldLeft ? -1f : 1f;
            return center + new Vector3(direction * (extentX + Mathf.Max(0f, edgeOffset)), verticalOffset, depthOffset);
        }

        /// <summary>
        /// Callbacks act only if the state is still current, still owns this tween and still has
        /// the same target, so stale tweens never act. The link kills the tween when the target's
        /// GameObject is disabled.
        /// </summary>
        private void ScheduleStateTween(VitalState state, float duration, Action callback)
        {
            KillStateTween(state);
            if (!IsCurrentState(state) || !state.Target || !core) return;
            var expectedTarget = state.Target;
            Tween tween = null;
            tween = LocalTimeTweenBinding.DelayedCall(duration, () =>
            {
                if (!IsCurrentState(state) || state.StateTween != tween
                    || !ReferenceEquals(state.Target, expectedTarget)) return;
                state.StateTween = null;
                callback?.Invoke();
            }, core, () => HandleStateTweenKilled(state, tween, expectedTarget))
                .SetLink(expectedTarget.gameObject, LinkBehaviour.KillOnDisable);
            state.StateTween = tween;
        }

        /// <summary>
        /// Deliberate kills are ignored. A destroyed or inactive target is cleared without
        /// reparenting and a refill is deferred. Otherwise the vital is cleared with an immediate
        /// refill.
        /// </summary>
        private void HandleStateTweenKilled(VitalState state, Tween tween, Core expectedTarget)
        {
            if (state.SuppressTweenKillCallback
                || !IsCurrentState(state) || state.StateTween != tween
                || !ReferenceEquals(state.Target, expectedTarget))
            {
                return;
            }
            state.StateTween = null;
            if (!expectedTarget || !expectedTarget.gameObject.activeInHierarchy)
            {
                ClearVitalForDisabledTarget(state);
                return;
            }
            ClearVital(state);
        }

        private static void KillStateTween(VitalState state)
        {
            var tween = state.StateTween;
            state.StateTween = null;
            if (tween == null) return;
            state.SuppressTweenKillCallback = true;
            tween.Kill();
            state.SuppressTweenKillCallback = false;
        }

        /// <summary>
        /// A target is valid when it is active in the hierarchy, not dying, and, if it has Stats,
        /// above zero health.
        /// </summary>
        private static bool IsValidTarget(Core target)
        {
            if (!target || !target.gameObject.activeInHierarchy) return false;
            if (target.TryGetCoreComponent(out Death death) && death.IsDying) return false;
            return !target.TryGetCoreComponent(out Stats stats) || stats.Health.CurrentValue > 0f;
        }

        #endregion

        /// <summary>
        /// Mutable per-target record; the tween and death callbacks keep this reference and check
        /// IsCurrentState before acting.
        /// </summary>
        private sealed class VitalState
        {
            public Core Target;
            public Death Death;
            public Action DeathHandler;
            public DirectionalVitalPhase Phase;
            public DirectionalVitalSide Side;
            public long BlockedHitSequenceId;
            /// <summary>
            /// Time on the owner's GameplayClock before which hits on this vital are ignored.
            /// </summary>
            public float BreakableAt;
            public GameObject Marker;
            public Tween StateTween;
            public bool SuppressTweenKillCallback;
        }

        /// <summary>
        /// Per-side injected record; target and side are given by its dictionary key and array
        /// index.
        /// </summary>
        private sealed class InjectedSlot
        {
            public DirectionalVitalPhase Phase;
            public long BlockedHitSequenceId;
            public float BreakableAt;
            public GameObject Marker;
            public Tween StateTween;
            public bool SuppressTweenKillCallback;
        }
    }
}
