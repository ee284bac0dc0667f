/*
 * Draws purely visual lightning arcs for a projectile. Damage events on the projectile's core that
 * belong to this projectile either spawn pooled arc segments or pulse ones already playing. In
 * chain mode each arc runs from the previous contact to the new target; in anchor mode every arc
 * runs from a source anchor fixed at enable. Each segment is given the current generation and a
 * lease id, and passes them back to HandleSegmentCompleted, so completions from an earlier
 * activation or a reused pooled object are ignored. On disable, segments are released with a hold
 * that tops up the minimum visible time after the first hit. LightningArcVisualData holds the
 * tuning, clamped by its Resolved properties.
 */
using System.Collections.Generic;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// 命中反馈：Segment 池化与生命周期，由首击/链路/回弧驱动。
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class LightningArcVisual : ProjectileComponent<LightningArcVisualData>
    {
        /// <summary>
        /// Segments this component still owns, oldest first; SpawnSegment evicts from index 0 when
        /// the cap is reached.
        /// </summary>
        private readonly List<LightningArcSegment> activeSegments = new List<LightningArcSegment>(8);
        private readonly LightningArcAnchor previousAnchor = new LightningArcAnchor();
        private readonly LightningArcAnchor sourceAnchor = new LightningArcAnchor();
        private IGameplayClock clock;
        private LightningArcSegment tether;
        private Core tetherTarget;
        private Core subscribedCore;
        /// <summary>
        /// Shared by every instance, so each projectile data asset (or component, when there is
        /// none) logs the missing-prefab warning once.
        /// </summary>
        private static readonly HashSet<int> MissingPrefabWarnings = new HashSet<int>();
        /// <summary>
        /// Bumped on both enable and disable; segments keep the value they were played with, so
        /// lease and completion checks from an earlier activation never match.
        /// </summary>
        private int generation;
        /// <summary>
        /// Reset on each enable and pre-incremented, so the first lease is 1 and 0 can mean "no
        /// previous segment".
        /// </summary>
        private int nextLeaseId;
        private bool allowVisuals;
        /// <summary>
        /// Seed base for arc noise, pre-incremented for every endpoint so each contact gets its own
        /// value; generation 3 starts it at 2931.
        /// </summary>
        private int contactSeed;
        /// <summary>
        /// Last chain segment; used to pulse repeat hits and to attach a relay exit when the chain
        /// moves on.
        /// </summary>
        private LightningArcSegment previousSegment;
        /// <summary>
        /// The looping return arc played on repeat hits to one target, if any.
        /// </summary>
        private LightningArcSegment repeatSegment;
        private Core previousTarget;
        /// <summary>
        /// Clock time of the first hit, used by HandleDisable to work out the remaining hold.
        /// </summary>
        private float firstHitTime;
        private bool hasFirstHit;

        protected override void HandleEnable()
        {
            generation++;
            nextLeaseId = 0;
            contactSeed = generation * 977;
            activeSegments.Clear();
            // The clock is cached once and kept across pooled reuse.
            if (clock == null) clock = ProjectileClock;
            sourceAnchor.Clear();
            previousAnchor.Clear();
            // In anchor mode the source endpoint is resolved once here, and every later hit
            // captures it as the arc start.
            if (data != null && data.AnchorEachHitToSource)
            {
                LightningArcEndpoint source = ResolveSource(core, transform.position, data);
                // 跟随来源且不从来源角色起弧时，若发射武器仍在运行，改用武器端作为起点。
                if (data.FollowSource && !data.StartAtSourceCore
                    && core && projectile.SpawnSource is WeaponDataSO
                    && projectile.SpawnWeapon
                    && core.TryGetWeaponRuntime(projectile.SpawnWeapon.WeaponType, out var run)
                    && run.WeaponData == projectile.SpawnWeapon)
                    source = LightningArcEndpoint.FromWeaponSource(core, run, transform.position);
                // Without this branch the anchor stays empty; chain mode uses previousAnchor
                // instead.
                sourceAnchor.Set(source);
            }
            previousSegment = null;
            repeatSegment = null;
            previousTarget = null;
            firstHitTime = 0f;
            hasFirstHit = false;
            tether = null;
            tetherTarget = null;
            // Decided once per activation; when false, HandleDamage ignores every hit until the
            // next enable.
            allowVisuals = CanPlayVisuals();
            // Keeps the core that was registered, so HandleDisable unregisters the same one.
            subscribedCore = core;
            if (subscribedCore)
                ProjectileOnDamageTriggerEvent.Register(subscribedCore, HandleDamage);
        }

        /// <summary>源端解析：可选从来源角色的伤害位置起弧，否则用出生点；
        /// 不跟随来源时取发射快照。</summary>
        internal static LightningArcEndpoint ResolveSource(Core sourceCore, Vector3 spawnPosition,
            LightningArcVisualData visualData)
        {
            // With StartAtSourceCore and a live core the arc starts at the core's damage position;
            // otherwise at the spawn position.
            Vector3 origin = visualData != null && visualData.StartAtSourceCore && sourceCore
                ? sourceCore.DamagePosition
                : spawnPosition;
            // No data, no follow, or no core gives a fixed emission snapshot; otherwise the
            // endpoint tracks the source core.
            if (visualData == null || !visualData.FollowSource || !sourceCore)
                return LightningArcEndpoint.FromEmissionSnapshot(origin);
            return LightningArcEndpoint.FromSource(sourceCore, origin);
        }

        protected override void HandleDisable()
        {
            if (subscribedCore)
                ProjectileOnDamageTriggerEvent.Unregister(subscribedCore, HandleDamage);
            subscribedCore = null;
            allowVisuals = false;
            // Remaining minimum visible time after the first hit: with a 0.5 minimum and a first
            // hit 0.2 s ago the hold is 0.3; after 0.7 s, or with no hit at all, it is 0.
            float hold = hasFirstHit && data != null
                ? Mathf.Max(0f, data.ResolvedMinimumVisibleDuration -
                      Mathf.Max(0f, clock.Now - firstHitTime))
                : 0f;
            // Segments are asked to release with the hold rather than being returned at once;
            // destroyed entries are skipped.
            for (int i = 0; i < activeSegments.Count; i++)
            {
                if (activeSegments[i])
                    activeSegments[i].BeginReleaseWithHold(hold);
            }
            activeSegments.Clear();
            previousAnchor.Clear();
            previousSegment = null;
            repeatSegment = null;
            previousTarget = null;
            hasFirstHit = false;
            firstHitTime = 0f;
            sourceAnchor.Clear();
            tether = null;
            tetherTarget = null;
            // The bump makes completions reported by the released segments fail the generation
            // check.
            generation++;
        }

        private bool CanPlayVisuals()
        {
            // A missing prefab disables visuals for this activation and warns once.
            if (data == null || !data.SegmentPrefab)
            {
                WarnMissingPrefabOnce();
                return false;
            }
            // 玩家视觉强度近乎为 0 时不生成 Segment。
            if (core && core.IsPlayer && SettingPanel.VFXIntensity <= 0.001f)
                return false;
            // Final say goes to the particle limiter for this source and projectile data.
            return ParticleLimiter.ShouldPlay(core, projectile.SpawnSource, projectileDataSo.name, false);
        }

        private void HandleDamage((Core, Projectile, DamageInfo) context)
        {
            // Item1 is the damaged core and Item2 the projectile that dealt the damage; hits from
            // other projectiles or with a missing target are dropped.
            if (!allowVisuals || context.Item2 != projectile || !context.Item1) return;
            if (!hasFirstHit)
            {
                // In chain mode the first hit only sets the anchor at the target and spawns no
                // arc, since there is no earlier contact to start from.
                hasFirstHit = true;
                firstHitTime = clock.Now;
                if (!data.AnchorEachHitToSource)
                {
                    previousAnchor.Set(LightningArcEndpoint.FromContact(context.Item1,
                        data.FollowLiveTargets, context.Item1.DamagePosition, ++contactSeed));
                    previousTarget = context.Item1;

                    // 允许重复命中同一目标时，首击即播放回弧。
                    if (data.RepeatReturnArc
                        && (projectileDataSo.GetComponentData<ChainLightningData>()?.RepeatSameTarget ?? false))
                        PulseReturnArc(context.Item1);

                    return;
                }
            }

            // In chain mode, a repeat hit on the last target either plays the return arc or pulses
            // the previous segment, never adding a new hop.
            if (!data.AnchorEachHitToSource && previousTarget == context.Item1)
            {
                if (data.RepeatReturnArc)
                {
                    PulseReturnArc(context.Item1);
                    return;
                }
                // Checking against its own lease confirms the segment still belongs to this
                // component and generation.
                if (previousSegment && previousSegment.MatchesLease(this, generation, previousSegment.LeaseId))
                {
                    var repeat = projectileDataSo.GetComponentData<ChainLightningData>();
                    // A repeat hop interval is used only when the chain data sets a positive one;
                    // otherwise the pulse gets 0.
                    previousSegment.Pulse(repeat != null && repeat.RepeatHopInterval > 0f
                        ? repeat.ResolvedRepeatHopInterval
                        : 0f);
                }
                return;
            }

            // Any return arc is sent back before a new hop starts.
            if (repeatSegment)
                repeatSegment.ForceReturn();

            LightningArcEndpoint start = data.AnchorEachHitToSource
                ? sourceAnchor.Capture()
                : previousAnchor.Capture();
            // In chain mode a start that is not an emission snapshot is re-aimed toward the new
            // target with a fresh seed, and the earlier segment later gets a relay exit there.
            bool reseed = !data.AnchorEachHitToSource && !start.IsEmission;
            if (reseed)
                start = start.Toward(context.Item1.DamagePosition, ++contactSeed);

            // The end contact uses the start's last position as its reference point.
            LightningArcEndpoint end = LightningArcEndpoint.FromContact(context.Item1,
                data.FollowLiveTargets, start.LastPosition, ++contactSeed);

            // 来源锚定时同一目标只保留一条 Tether，重复命中只做脉冲。
            if (data.AnchorEachHitToSource && tether && tetherTarget == context.Item1)
            {
                tether.Pulse(end);
                return;
            }

            // The previous edge and its lease are captured before spawning, because SpawnSegment
            // may evict it and the pool may hand the same object back; the lease check then
            // detects reuse.
            LightningArcSegment previousEdge = previousSegment;
            int previousEdgeLease = previousEdge ? previousEdge.LeaseId : 0;
            LightningArcSegment segment = SpawnSegment(start, end);

            // 非来源端接力：前段在新起点处衔接出口。
            if (reseed && segment && previousEdge && previousEdge != segment
                && previousEdge.MatchesLease(this, generation, previousEdgeLease))
                previousEdge.SetRelayExit(start);

            // In anchor mode the new segment becomes the tether, so later hits on this target only
            // pulse it.
            if (data.AnchorEachHitToSource)
            {
                tether = segment;
                tetherTarget = context.Item1;
            }
            // The new end becomes the start of the next chain hop.
            previousAnchor.Set(end);
            previousSegment = segment;
            previousTarget = context.Item1;
        }

        private void PulseReturnArc(Core target)
        {
            // A live return arc is pulsed instead of spawning another one.
            if (repeatSegment && repeatSegment.MatchesLease(this, generation, repeatSegment.LeaseId))
            {
                repeatSegment.Pulse();
                return;
            }

            // The return arc starts and ends at the same contact point on the target.
            LightningArcEndpoint point = LightningArcEndpoint.FromContact(target,
                data.FollowLiveTargets, target.DamagePosition, ++contactSeed);
            repeatSegment = SpawnSegment(point, point, true);
        }

        private LightningArcSegment SpawnSegment(LightningArcEndpoint start, LightningArcEndpoint end,
            bool returnToTarget = false)
        {
            // Evicts oldest first until there is room: with a cap of 8 and 8 active, one segment
            // is forced back.
            int max = data.ResolvedMaxVisibleSegments;
            while (activeSegments.Count >= max)
            {
                LightningArcSegment oldest = activeSegments[0];
                activeSegments.RemoveAt(0);
                if (oldest) oldest.ForceReturn();
            }

            // Spawned at the start position; on failure it returns null without using a lease id.
            LightningArcSegment segment = AssetsManager.Spawn(data.SegmentPrefab,
                start.LastPosition, PoolType.PlayerParticles, false);
            if (!segment) return null;

            // The lease is taken only after a successful spawn.
            int lease = ++nextLeaseId;
            activeSegments.Add(segment);
            // The repeat hop interval is passed only to tethers and return arcs; chain hops get 0.
            segment.Play(this, generation, lease, start, end, data,
                data.AnchorEachHitToSource || returnToTarget
                    ? projectileDataSo.GetComponentData<ChainLightningData>()?.ResolvedRepeatHopInterval ?? 0f
                    : 0f,
                clock, projectile, returnToTarget);
            return segment;
        }

        internal void HandleSegmentCompleted(LightningArcSegment segment, int completedGeneration, int leaseId)
        {
            // Completions from a previous activation are ignored.
            if (completedGeneration != generation) return;
            for (int i = activeSegments.Count - 1; i >= 0; i--)
            {
                // Both the reference and the lease must match, since a pooled segment can come
                // back under a new lease; every cached reference to it is then cleared.
                if (activeSegments[i] != segment || activeSegments[i].LeaseId != leaseId) continue;
                activeSegments.RemoveAt(i);
                if (tether == segment) tether = null;
                if (previousSegment == segment) previousSegment = null;
                if (repeatSegment == segment) repeatSegment = null;
                break;
            }
        }

        private void WarnMissingPrefabOnce()
        {
            // Keyed by the data asset's instance id when present, else by this component's.
            int key = projectileDataSo ? projectileDataSo.GetInstanceID() : GetInstanceID();
            if (!MissingPrefabWarnings.Add(key))
                return;
            string label = projectileDataSo ? projectileDataSo.name : name;
            Debug.LogWarning($"[LightningArcVisual] {label} 缺少 LightningArcSegment prefab，已跳过纯视觉电弧。");
        }
    }

    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class LightningArcVisualData : ProjectileComponentData<LightningArcVisual>
    {
        /// <summary>
        /// Upper bounds for the Resolved properties below.
        /// </summary>
        public const int MaxPointCountLimit = 65;
        public const int MaxVisibleSegmentsLimit = 16;

        [field: SerializeField] public LightningArcSegment SegmentPrefab { get; private set; }
        [field: SerializeField] public int PointCount { get; private set; } = 33;
        [field: SerializeField] public float NoiseAmplitudeRatio { get; private set; } = 0.07f;
        [field: SerializeField] public float NoiseRefreshInterval { get; private set; } = 0.035f;
        [field: SerializeField] public float PostReleaseHoldDuration { get; private set; } = 0.12f;
        [field: SerializeField] public float FadeDuration { get; private set; } = 0.28f;
        [field: SerializeField] public float MaxActiveDuration { get; private set; } = 1.5f;
        [field: SerializeField] public int MaxVisibleSegments { get; private set; } = 8;
        [field: SerializeField] public bool FollowSource { get; private set; }
        [field: SerializeField] public bool FollowLiveTargets { get; private set; } = true;
        [field: SerializeField] public bool AnchorEachHitToSource { get; private set; }

        [field: SerializeField, Tooltip("单体重复命中时，从目标甩出再折回的纯视觉电弧；默认关闭。")]
        public bool RepeatReturnArc { get; private set; }

        [field: SerializeField, Tooltip("回击使用不规则几何回环；关闭保留分拍外劈/回击。")]
        public bool GeometricReturnLoop { get; private set; }

        [field: SerializeField, Tooltip("视觉从来源角色身上起弧，与伤害投射物的出生点独立；关闭保持原出生偏移。")]
        public bool StartAtSourceCore { get; private set; }

        [field: SerializeField, Min(0f), Tooltip("首段命中后的最短视觉展示窗口；不足部分仅补到整链共同收尾，不延长伤害。")]
        public float MinimumVisibleDuration { get; private set; }

        /// <summary>
        /// Clamps to 2..65: a PointCount of 1 becomes 2 and 100 becomes 65.
        /// </summary>
        public int ResolvedPointCount => Mathf.Clamp(PointCount, 2, MaxPointCountLimit);
        public float ResolvedNoiseAmplitudeRatio => Mathf.Max(0f, NoiseAmplitudeRatio);
        public float ResolvedNoiseRefreshInterval => Mathf.Max(0f, NoiseRefreshInterval);
        public float ResolvedPostReleaseHoldDuration => Mathf.Max(0f, PostReleaseHoldDuration);
        public float ResolvedFadeDuration => Mathf.Max(0f, FadeDuration);
        /// <summary>
        /// At least 0.01, so the active duration is never zero or negative.
        /// </summary>
        public float ResolvedMaxActiveDuration => Mathf.Max(0.01f, MaxActiveDuration);
        /// <summary>
        /// Clamped to 0..MaxActiveDuration: 3 with a max of 1.5 resolves to 1.5.
        /// </summary>
        public float ResolvedMinimumVisibleDuration => Mathf.Clamp(
            MinimumVisibleDuration, 0f, ResolvedMaxActiveDuration);
        /// <summary>
        /// Clamped to 1..16: 0 becomes 1 and 20 becomes 16.
        /// </summary>
        public int ResolvedMaxVisibleSegments => Mathf.Clamp(
            MaxVisibleSegments, 1, MaxVisibleSegmentsLimit);
    }
}
