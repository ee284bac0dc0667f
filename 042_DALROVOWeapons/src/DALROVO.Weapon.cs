using System;
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using Core = DALROVO.CoreSystem.Core;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Pool;
namespace DALROVO.Weapons
{
    public static class InstantWeaponAttackService
    {
        private static readonly Dictionary<Core, int> ExecutionDepth = new();

        /// <summary>
        /// Clears static state at subsystem registration, so depth counts do not survive between
        /// play sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(loadType: RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            ExecutionDepth.Clear();
        }

        public static bool TryBuildPlan(
            WeaponDataSO weaponData,
            InstantWeaponAttackMode mode,
            int attackNumber,
            int chargeLevel,
            out InstantWeaponAttackPlan plan,
            out string error)
        {
            plan = null;
            if (!weaponData)
            {
                error = "武器数据为空。";
                return false;
            }

            if (attackNumber < 1 || attackNumber > weaponData.NumberOfAttacks)
            {
                error = $"武器 {weaponData.ID} 只有 {weaponData.NumberOfAttacks} 段攻击，配置段数为 {attackNumber}。";
                return false;
            }

            var state = ResolveState(mode);
            if (weaponData.EnableStates == null || !weaponData.EnableStates.Contains(state))
            {
                error = $"武器 {weaponData.ID} 未启用 {state} 攻击状态。";
                return false;
            }

            var counter = attackNumber - 1;
            var hitbox = GetAttackData<ActionHitboxData, HitboxData>(weaponData, state, counter);
            var damage = GetAttackData<DamageOnHitboxActionData, WeaponDamageData>(weaponData, state, counter);
            var ranged = GetAttackData<AttackRangedData, RangedData>(weaponData, state, counter);
            var feedback = GetAttackData<ActionFeedBacksData, FeedBacksData>(weaponData, state, counter);
            var chargeProjectile = GetAttackData<ChargeProjectileSpawnModifierData, ChargeProjectileSpawnModifierStruct>(weaponData, state, counter);
            var directActionCount = hitbox?.HitBox?.Length ?? 0;
            var damageActionCount = damage?.DamageInfos?.Length ?? 0;
            var rangedActionCount = ranged?.InfosArray?.Length ?? 0;
            var feedbackActionCount = GetFeedbackActionCount(feedback);
            // Damage or feedback entries alone are not enough; without a hitbox or projectile
            // action point the segment could never reach a target.
            if (directActionCount == 0 && rangedActionCount == 0)
            {
                error = $"武器 {weaponData.ID} 的 {state} 第 {attackNumber} 段没有 HitBox 或投射物动作点。";
                return false;
            }

            // Normal mode always resolves to level 0; the other modes resolve to at least 1,
            // capped by MaxCharges when that is positive.
            var resolvedChargeLevel = ResolveChargeLevel(weaponData, mode, chargeLevel);
            // The segment runs for as many actions as its longest list among hitboxes, damage
            // entries, projectile actions and during-attack feedbacks. Shorter lists reuse their
            // last entry (feedback wraps around instead), so a segment with 3 hitboxes and 1
            // damage entry deals that one damage on all 3 actions.
            var actionCount = Mathf.Max(Mathf.Max(directActionCount, damageActionCount), Mathf.Max(rangedActionCount, feedbackActionCount));
            plan = new InstantWeaponAttackPlan(
                weaponData,
                state,
                counter,
                resolvedChargeLevel,
                hitbox,
                damage,
                ranged,
                feedback,
                chargeProjectile,
                actionCount);
            error = null;
            return true;
        }

        public static bool TryExecute(
            Core core,
            WeaponDataSO weaponData,
            InstantWeaponAttackMode mode,
            int attackNumber,
            int chargeLevel,
            out string error)
        {
            if (!core)
            {
                error = "攻击发起者 Core 为空。";
                return false;
            }

            if (!TryBuildPlan(weaponData, mode, attackNumber, chargeLevel, out var plan, out error))
            {
                return false;
            }

            Execute(core, plan);
            return true;
        }

        public static bool TryBuildProjectileAttachment(
            WeaponDataSO weaponData,
            InstantWeaponAttackMode mode,
            int attackNumber,
            int chargeLevel,
            out InstantWeaponAttackAttachment attachment,
            out string error)
        {
            attachment = null;
            if (!TryBuildPlan(weaponData, mode, attackNumber, chargeLevel, out var plan, out error))
            {
                return false;
            }

            return TryCreateProjectileAttachment(null, plan, false, out attachment, out error);
        }

        public static bool TryCreateProjectileAttachment(
            Core core,
            WeaponDataSO weaponData,
            InstantWeaponAttackMode mode,
            int attackNumber,
            int chargeLevel,
            out InstantWeaponAttackAttachment attachment,
            out string error)
        {
            attachment = null;
            if (!core)
            {
                error = "攻击发起者 Core 为空。";
                return false;
            }

            if (!TryBuildPlan(weaponData, mode, attackNumber, chargeLevel, out var plan, out error))
            {
                return false;
            }

            return TryCreateProjectileAttachment(core, plan, true, out attachment, out error);
        }

        private static bool TryCreateProjectileAttachment(Core core,
            InstantWeaponAttackPlan plan,
            bool emitActionEvents,
            out InstantWeaponAttackAttachment attachment,
            out string error)
        {
            attachment = null;
            // Passing emitActionEvents as false (the core-less build path) skips the depth counter
            // and action events, so a null core is never used as a dictionary key.
            var runtime = new InstantWeaponAttackRuntime(core, plan);
            var damageInfos = new List<DamageInfo>();
            if (emitActionEvents)
            {
                IncrementExecutionDepth(core);
            }

            try
            {
                CollectAttachmentDamageInfos(core, runtime, plan, emitActionEvents, damageInfos);
            }
            finally
            {
                if (emitActionEvents)
                {
                    DecrementExecutionDepth(core);
                }
            }

            // An empty list can mean the hitbox rectangles were zero-sized, no damage entries were
            // set, or the projectile data has no damage component; all of these fail the same way.
            if (damageInfos.Count == 0)
            {
                error = $"武器 {plan.WeaponData.ID} 的 {plan.State} 第 {plan.AttackNumber} 段没有可附加到技能投射物的伤害。";
                return false;
            }

            attachment = new InstantWeaponAttackAttachment(
                plan.WeaponData,
                plan.State,
                plan.AttackCounter,
                plan.ChargeLevel,
                plan.ActionCount,
                damageInfos);
            error = null;
            return true;
        }

        public static bool TryExecuteMergedDamage(
            Core core,
            Core targetCore,
            WeaponDataSO weaponData,
            InstantWeaponAttackMode mode,
            int attackNumber,
            int chargeLevel,
            out DamageInfo mergedDamageInfo,
            out string error)
        {
            mergedDamageInfo = default;
            if (!core)
            {
                error = "攻击发起者 Core 为空。";
                return false;
            }

            if (!targetCore)
            {
                error = "合并反击目标 Core 为空。";
                return false;
            }

            if (!TryBuildPlan(weaponData, mode, attackNumber, chargeLevel, out var plan, out error))
            {
                return false;
            }

            var runtime = new InstantWeaponAttackRuntime(core, plan);
            var damageInfos = new List<DamageInfo>();
            // The depth stays raised while CheckDamage and the damage event run, so listeners
            // calling IsExecuting see this core as mid-attack; finally keeps the counter balanced
            // on every return and on exceptions.
            IncrementExecutionDepth(core);
            try
            {
                CollectAttachmentDamageInfos(core, runtime, plan, true, damageInfos);
                if (!TryMergeDamageInfos(damageInfos, out mergedDamageInfo, out error))
                {
                    return false;
                }

                // The merged counterattack strikes targetCore directly with a single fresh hit
                // sequence id; no overlap query is made.
                CombatUtilities.CheckDamage(
                    mergedDamageInfo,
                    plan.WeaponData,
                    core,
                    targetCore,
                    runtime,
                    null,
                    IncomingHitOriginKind.Other,
                    IncomingHitSequence.NextId());
                // Boss targets still take the merged damage but skip the on-damage event that
                // other targets raise.
                if (targetCore.EntityType != EntityType.Boss)
                {
                    SubjectEvent<WeaponRuntimeOnDamageEvent, Core, WeaponDamageContext>.Trigger(core, new WeaponDamageContext(core, targetCore, runtime, mergedDamageInfo));
                }

                error = null;
                return true;
            }
            finally
            {
                DecrementExecutionDepth(core);
            }
        }

        public static bool TryMergeDamageInfos(
            IReadOnlyList<DamageInfo> damageInfos,
            out DamageInfo mergedDamageInfo,
            out string error)
        {
            mergedDamageInfo = default;
            if (damageInfos == null || damageInfos.Count == 0)
            {
                error = "所选武器攻击段没有可合并的伤害。";
                return false;
            }

            // Merging is all-or-nothing. Additive quantities are summed and per-hit caps (crit,
            // knockback, life steal, freeze) take the maximum, while the first entry supplies type
            // and every other field. A mismatched type or any Formula aborts the merge with an
            // error and no partial result.
            var first = damageInfos[0];
            var baseDamage = first.BaseDamage;
            var damageVector = first.DamageVector;
            var criticalChance = first.CriticalChance;
            var vectorOnTargetHealth = first.VectorOnTargetHealth;
            var currentHealthPercent = first.CurrentHealthPercent;
            var maxHealthPercent = first.MaxHealthPercent;
            var poiseDamage = first.PoiseDamage;
            var knockbackStrength = first.KnockbackStrength;
            var knockbackDuration = first.KnockBackDuration;
            var bloodEnergyIncrease = first.BloodEnergyIncrease;
            var lifeStealPercent = first.LifeStealPercent;
            var timeFreezeDuration = first.TimeFreezeDuration;
            for (var i = 1; i < damageInfos.Count; i++)
            {
                var next = damageInfos[i];
                if (next.DamageType != first.DamageType)
                {
                    error = $"多段伤害类型不一致（{first.DamageType}/{next.DamageType}），无法无损合并为一次伤害。";
                    return false;
                }

                // A single entry is returned as-is even if it has a Formula, because this check
                // only runs from the second entry on.
                if (first.HasFormula || next.HasFormula)
                {
                    error = "多段伤害包含 Formula，无法无损合并为一次伤害。";
                    return false;
                }

                baseDamage += next.BaseDamage;
                damageVector += next.DamageVector;
                vectorOnTargetHealth += next.VectorOnTargetHealth;
                currentHealthPercent += next.CurrentHealthPercent;
                maxHealthPercent += next.MaxHealthPercent;
                poiseDamage += next.PoiseDamage;
                bloodEnergyIncrease += next.BloodEnergyIncrease;
                criticalChance = Mathf.Max(criticalChance, next.CriticalChance);
                knockbackStrength = Mathf.Max(knockbackStrength, next.KnockbackStrength);
                knockbackDuration = Mathf.Max(knockbackDuration, next.KnockBackDuration);
                lifeStealPercent = Mathf.Max(lifeStealPercent, next.LifeStealPercent);
                timeFreezeDuration = Mathf.Max(timeFreezeDuration, next.TimeFreezeDuration);
            }

            // The merged hit is not tied to any one hitbox rectangle, so its hit box is zeroed.
            mergedDamageInfo = first.WithHitBox(Rect.zero)
                .WithValue(DamageInfoValueType.BaseDamage, baseDamage)
                .WithValue(DamageInfoValueType.DamageVector, damageVector)
                .WithValue(DamageInfoValueType.CriticalChance, criticalChance)
                .WithValue(DamageInfoValueType.VectorOnTargetHealth, vectorOnTargetHealth)
                .WithValue(DamageInfoValueType.CurrentHealthPercent, currentHealthPercent)
                .WithValue(DamageInfoValueType.MaxHealthPercent, maxHealthPercent)
                .WithValue(DamageInfoValueType.PoiseDamage, poiseDamage)
                .WithValue(DamageInfoValueType.KnockbackStrength, knockbackStrength)
                .WithValue(DamageInfoValueType.KnockBackDuration, knockbackDuration)
                .WithValue(DamageInfoValueType.BloodEnergyIncrease, bloodEnergyIncrease)
                .WithValue(DamageInfoValueType.LifeStealPercent, lifeStealPercent)
                .WithValue(DamageInfoValueType.TimeFreezeDuration, timeFreezeDuration);
            error = null;
            return true;
        }

        /// <summary>
        /// True while any instant attack path that raises the depth is running for this core,
        /// including nested calls.
        /// </summary>
        public static bool IsExecuting(Core core) => core && ExecutionDepth.TryGetValue(core, out var depth) && depth > 0;

        /// <summary>
        /// Recognizes instant-attack origin through the runtime itself, the contexts that wrap it,
        /// incoming hit contexts (checked recursively on both source fields), and projectiles
        /// carrying the marker modifier that the runtime adds.
        /// </summary>
        public static bool IsInstantAttackSource(object source)
        {
            return source switch
            {
                InstantWeaponAttackRuntime => true,
                WeaponRuntimeContext context => context.Weapon is InstantWeaponAttackRuntime,
                WeaponDamageContext context => context.Weapon is InstantWeaponAttackRuntime,
                IncomingHitContext hit => IsInstantAttackSource(hit.Source) || IsInstantAttackSource(hit.SourceContext),
                Projectile projectile => projectile.TryGetModifier<InstantWeaponAttackMarker>(out _),
                _ => false
            };
        }

        private static void Execute(Core core, InstantWeaponAttackPlan plan)
        {
            var runtime = new InstantWeaponAttackRuntime(core, plan);
            // Listeners raised during the actions may start further instant attacks on the same
            // core, so depth is counted per core, not kept as a flag.
            IncrementExecutionDepth(core);
            try
            {
                // Facing is resolved once, so every action of the segment shares the same
                // direction even if input changes mid-loop.
                var facing = ResolveFacing(core);
                // Per action the order is action event, then feedback, then direct hits, then
                // projectiles, so listeners reacting to the action event see the updated
                // ActionIndex before any damage lands.
                for (var actionIndex = 0; actionIndex < plan.ActionCount; actionIndex++)
                {
                    runtime.SetActionIndex(actionIndex);
                    SubjectEvent<WeaponRuntimeActionEvent, Core, WeaponRuntimeContext>.Trigger(core, new WeaponRuntimeContext(runtime));
                    PlayActionFeedback(core, plan, actionIndex, facing);
                    ExecuteDirectAction(core, runtime, plan, actionIndex, facing);
                    ExecuteProjectileAction(core, runtime, plan, actionIndex, facing);
                }
            }
            finally
            {
                DecrementExecutionDepth(core);
            }
        }

        private static void ExecuteDirectAction(Core core, InstantWeaponAttackRuntime runtime, InstantWeaponAttackPlan plan, int actionIndex, int facing)
        {
            var hitbox = plan.HitboxData?.HitBox;
            if (hitbox == null || hitbox.Length == 0)
            {
                return;
            }

            if (!core.TryGetCoreComponent(out CollisionSenses collisionSenses))
            {
                return;
            }

            // Indexes past the end of the list clamp to its last entry; a zero-sized rectangle
            // marks an action with no direct hit.
            var localRect = hitbox[Mathf.Min(actionIndex, hitbox.Length - 1)];
            if (localRect.size == Vector2.zero)
            {
                return;
            }

            var worldCenter = VectorUtilities.PosFromOffSet(core.transform.position, localRect.position, facing);
            var angle = core.transform.eulerAngles.z;
            var colliders = PhysicUtilities.OverlapBox(worldCenter, localRect.size, angle, collisionSenses.WhatCanDamage, out var hitCount);
            if (hitCount <= 0)
            {
                return;
            }

            var detectedColliders = CollectionPool<List<Collider2D>, Collider2D>.Get();
            try
            {
                for (var i = 0; i < hitCount; i++)
                {
                    Collider2D collider = colliders[i];
                    // The overlap results may hold destroyed or inactive colliders; these are
                    // filtered out first so the detected event and the hits see the same list.
                    if (!collider || !collider.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    detectedColliders.Add(collider);
                }

                if (detectedColliders.Count == 0)
                {
                    return;
                }

                SubjectEvent<WeaponRuntimeHitBoxDetectedEvent, IWeaponRuntime, WeaponHitBoxContext>.Trigger(runtime, new WeaponHitBoxContext(runtime, detectedColliders));
                var damageInfos = plan.DamageData?.DamageInfos;
                if (damageInfos == null || damageInfos.Length == 0)
                {
                    return;
                }

                var info = damageInfos[Mathf.Min(actionIndex, damageInfos.Length - 1)];
                info = ApplyChargeDamage(plan, info);
                info = WeaponRuntimeEventBridge.ApplyDamageModifiers(runtime, info);
                // One sequence id is shared by every target of this action, grouping them as a
                // single hit.
                var hitSequence = IncomingHitSequence.NextId();
                foreach (Collider2D targetCollider in detectedColliders)
                {
                    var delivery = CombatUtilities.DeliverHit(
                        info,
                        plan.WeaponData,
                        core,
                        targetCollider,
                        runtime,
                        null,
                        IncomingHitOriginKind.DirectWeaponHitbox,
                        hitSequence);
                    // The damage event fires only for hits that were actually applied.
                    if (delivery.Kind == CombatHitDeliveryKind.Applied)
                    {
                        SubjectEvent<WeaponRuntimeOnDamageEvent, Core, WeaponDamageContext>.Trigger(core, new WeaponDamageContext(core, delivery.TargetCore, runtime, info));
                    }
                }
            }
            finally
            {
                CollectionPool<List<Collider2D>, Collider2D>.Release(detectedColliders);
            }
        }

        private static void ExecuteProjectileAction(Core core, InstantWeaponAttackRuntime runtime, InstantWeaponAttackPlan plan, int actionIndex, int facing)
        {
            var actions = plan.RangedData?.InfosArray;
            if (actions == null || actions.Length == 0)
            {
                return;
            }

            var action = actions[Mathf.Min(actionIndex, actions.Length - 1)];
            if (action == null || action.Length == 0)
            {
                return;
            }

            var directions = CollectionPool<List<Vector2>, Vector2>.Get();
            try
            {
                foreach (var spawnInfo in action)
                {
                    CollectProjectileDirections(plan, spawnInfo.direction, directions);
                    foreach (var direction in directions)
                    {
                        // Target position falls back to the attacker when aiming on target is off
                        // or there is no current target, and prefers the target's Root when it has
                        // one.
                        var targetCore = core.CurrentTargetCore;
                        var preciseTargetPosition = spawnInfo.OntargetPosition && targetCore
                            ? targetCore.Root ? targetCore.Root.transform.position : targetCore.transform.position
                            : core.transform.position;
                        POBAssetsUtilities.SpawnProjectile(
                            plan.WeaponData,
                            core,
                            spawnInfo,
                            preciseTargetPosition,
                            direction,
                            facing,
                            0f,
                            null,
                            runtime.Modifiers);
                    }

                    // Cleared per spawn info so each one starts from an empty direction list.
                    directions.Clear();
                }
            }
            finally
            {
                CollectionPool<List<Vector2>, Vector2>.Release(directions);
            }
        }

        private static void CollectDirectAttachmentDamage(
            IWeaponRuntime runtime,
            InstantWeaponAttackPlan plan,
            int actionIndex,
            List<DamageInfo> results)
        {
            var hitbox = plan.HitboxData?.HitBox;
            var damageInfos = plan.DamageData?.DamageInfos;
            if (hitbox == null || hitbox.Length == 0 || damageInfos == null || damageInfos.Length == 0)
            {
                return;
            }

            var localRect = hitbox[Mathf.Min(actionIndex, hitbox.Length - 1)];
            if (localRect.size == Vector2.zero)
            {
                return;
            }

            var info = damageInfos[Mathf.Min(actionIndex, damageInfos.Length - 1)];
            info = ApplyChargeDamage(plan, info);
            info = WeaponRuntimeEventBridge.ApplyDamageModifiers(runtime, info);
            results.Add(info);
        }

        private static void CollectAttachmentDamageInfos(Core core,
            InstantWeaponAttackRuntime runtime,
            InstantWeaponAttackPlan plan,
            bool emitActionEvents,
            List<DamageInfo> results)
        {
            for (var actionIndex = 0; actionIndex < plan.ActionCount; actionIndex++)
            {
                runtime.SetActionIndex(actionIndex);
                if (emitActionEvents)
                {
                    SubjectEvent<WeaponRuntimeActionEvent, Core, WeaponRuntimeContext>.Trigger(core, new WeaponRuntimeContext(runtime));
                }
                CollectDirectAttachmentDamage(runtime, plan, actionIndex, results);
                CollectProjectileAttachmentDamage(plan, actionIndex, results);
            }
        }

        private static void CollectProjectileAttachmentDamage(InstantWeaponAttackPlan plan, int actionIndex, List<DamageInfo> results)
        {
            var actions = plan.RangedData?.InfosArray;
            if (actions == null || actions.Length == 0)
            {
                return;
            }

            var action = actions[Mathf.Min(actionIndex, actions.Length - 1)];
            if (action == null || action.Length == 0)
            {
                return;
            }

            var directions = CollectionPool<List<Vector2>, Vector2>.Get();
            try
            {
                foreach (var spawnInfo in action)
                {
                    CollectProjectileDirections(plan, spawnInfo.direction, directions);
                    for (var directionIndex = 0; directionIndex < directions.Count; directionIndex++)
                    {
                        // Projectile damage is added once for each fan direction, so a 3-way
                        // charge fan contributes three copies of every damage entry.
                        var projectileData = spawnInfo.GetProjectileDataSafe();
                        var damageData = projectileData
                            ? projectileData.GetComponentData<ProjectileDamageData>()
                            : null;
                        if (damageData?.DamageInfos == null)
                        {
                            continue;
                        }

                        for (var damageIndex = 0; damageIndex < damageData.DamageInfos.Count; damageIndex++)
                        {
                            var info = ApplyProjectileDamageModifiers(plan, projectileData, damageData.DamageInfos[damageIndex]);
                            results.Add(info);
                        }
                    }

                    directions.Clear();
                }
            }
            finally
            {
                CollectionPool<List<Vector2>, Vector2>.Release(directions);
            }
        }

        private static DamageInfo ApplyProjectileDamageModifiers(InstantWeaponAttackPlan plan, ProjectileDataSO projectileData, DamageInfo info)
        {
            var statModifier = projectileData.GetComponentData<DamageModifierData>();
            var mod = default(DamageInfoMod);
            statModifier?.StateMods?.TryGetValue(plan.State, out mod);
            // Charge scales projectile stats by (1 + level) only in the Charge state and only when
            // the state mod sets MultiplyCharge. Example: level 2 triples damage vector, crit and
            // knockback.
            var chargeLevel = plan.State == WeaponStateType.Charge && mod.MultiplyCharge ? plan.ChargeLevel : 0;
            var chargeMultiplier = 1 + chargeLevel;

            var damageVector = EvaluateProjectileStat(projectileData, ProjectileStatType.DamageVector, mod.DamageVector);
            var critical = EvaluateProjectileStat(projectileData, ProjectileStatType.CriticalChance, mod.CriticalChance);
            var knockback = EvaluateProjectileStat(projectileData, ProjectileStatType.KnockBackStrength, mod.KnockBackStrength);
            var knockbackDuration = EvaluateProjectileStat(projectileData, ProjectileStatType.KnockBackDuration, mod.KnockBackDuration);

            return info.SetMod(
                damageVector * chargeMultiplier,
                critical * chargeMultiplier,
                knockback * chargeMultiplier,
                knockbackDuration * chargeMultiplier);
        }

        /// <summary>
        /// Builds a throwaway stat from the mod value plus cloned data and global modifiers;
        /// cloning leaves the shared modifier registries untouched.
        /// </summary>
        private static float EvaluateProjectileStat(ProjectileDataSO projectileData, ProjectileStatType statType, float baseValue)
        {
            var stat = new Stat();
            stat.Init(baseValue, false, false, true);

            if (StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.DataStatModifiers.TryGetValue(projectileData, out var dataModifiers)
                && dataModifiers.TryGetValue(statType, out var dataStat))
            {
                foreach (var statModifier in dataStat.StatModifiers)
                {
                    stat.AddModifier(statModifier.Clone(), statModifier.Source);
                }
            }

            if (StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.GlobalModifiers.TryGetValue(statType, out var globalStat))
            {
                foreach (var statModifier in globalStat.StatModifiers)
                {
                    stat.AddModifier(statModifier.Clone(), statModifier.Source);
                }
            }

            return stat.MaxValue;
        }

        private static DamageInfo ApplyChargeDamage(InstantWeaponAttackPlan plan, DamageInfo info)
        {
            if (plan.ChargeLevel < 1)
            {
                return info;
            }

            var charge = plan.WeaponData.GetData<WeaponChargeData>();
            if (charge == null)
            {
                return info;
            }

            var mod = charge.DamageMod;
            // Special and accurate charges scale from the BaseDamage stat and others from
            // DamageVector; in both cases the result is added to DamageVector once per charge
            // level.
            var statType = plan.State == WeaponStateType.SpecialCharge || plan.State == WeaponStateType.AccurateCharge
                ? WeaponStatType.BaseDamage
                : WeaponStatType.DamageVector;
            var additionalDamageVector = EvaluateWeaponStat(plan.WeaponData.ID, statType, info.DamageVector);
            // Example: vector 10 evaluating to 12 at level 2 becomes 10 + 12 × 2 = 34.
            info = info.WithDamageVector(info.DamageVector + additionalDamageVector * plan.ChargeLevel);
            info = info.WithValue(DamageInfoValueType.CriticalChance, info.CriticalChance + mod.CriticalChance * plan.ChargeLevel);
            info = info.WithValue(DamageInfoValueType.KnockbackStrength, info.KnockbackStrength + mod.KnockBackStrength * plan.ChargeLevel);
            info = info.WithValue(DamageInfoValueType.KnockBackDuration, info.KnockBackDuration + mod.KnockBackDuration * plan.ChargeLevel);
            return info;
        }

        private static float EvaluateWeaponStat(string weaponId, WeaponStatType statType, float baseValue)
        {
            var stat = new Stat();
            stat.Init(baseValue, false, false, true);

            if (StatModifierManagerBase<string, WeaponStatType>.DataStatModifiers.TryGetValue(weaponId, out var dataModifiers)
                && dataModifiers.TryGetValue(statType, out var dataStat))
            {
                foreach (var statModifier in dataStat.StatModifiers)
                {
                    stat.AddModifier(statModifier.Clone(), statModifier.Source);
                }
            }

            if (StatModifierManagerBase<string, WeaponStatType>.GlobalModifiers.TryGetValue(statType, out var globalStat))
            {
                foreach (var statModifier in globalStat.StatModifiers)
                {
                    stat.AddModifier(statModifier.Clone(), statModifier.Source);
                }
            }

            return stat.MaxValue;
        }

        private static void CollectProjectileDirections(InstantWeaponAttackPlan plan, Vector2 originalDirection, List<Vector2> directions)
        {
            directions.Clear();
            // Only the Charge state fans out, and only at level 2 or above with charge projectile
            // data; in every other case the single configured direction is passed through
            // unchanged.
            if (plan.State != WeaponStateType.Charge || plan.ChargeLevel <= 1 || plan.ChargeProjectileData == null)
            {
                directions.Add(originalDirection);
                return;
            }

            var angle = VectorUtilities.AngleFromVector2(originalDirection);
            var minAngle = angle - plan.ChargeProjectileData.AngleVariation;
            // Spreads ChargeLevel projectiles evenly across angle ± AngleVariation; dividing by
            // (ChargeLevel - 1) is why the guard above keeps ChargeLevel of 1 or less out.
            // Example: angle 0, variation 30, level 3 gives step 30 and directions at -30, 0 and
            // 30 degrees.
            var step = (angle + plan.ChargeProjectileData.AngleVariation - minAngle) / (plan.ChargeLevel - 1);
            for (var i = 0; i < plan.ChargeLevel; i++)
            {
                directions.Add(VectorUtilities.Vector2FromAngle(minAngle + step * i));
            }
        }

        private static void PlayActionFeedback(Core core, InstantWeaponAttackPlan plan, int actionIndex, int facing)
        {
            var feedbackInfos = plan.FeedbackData?.FeedBackInfos;
            if (feedbackInfos == null || !feedbackInfos.TryGetValue(AttackPhases.DuringAttack, out var actions) || actions == null || actions.Length == 0)
            {
                return;
            }

            // Feedback wraps with modulo rather than clamping, so 2 feedbacks over 3 actions play
            // the first, second, then the first again.
            var feedback = actions[actionIndex % actions.Length].FeedBacks;
            if (feedback.AudioInfo.AudioClip)
            {
                SFXEvent.Trigger(feedback.AudioInfo);
            }

            // Nudged slightly toward the camera along z so the effect draws in front of the
            // character.
            var position = core.transform.position + Vector3.back * 0.1f;
            if (feedback.Particle)
            {
                if (feedback.AsChild)
                {
                    AssetsManager.Spawn(feedback.Particle, core.transform);
                }
                else if (feedback.FlipByDirection)
                {
                    var effect = AssetsManager.Spawn(feedback.Particle, position, feedback.ParticlesOffset, facing);
                    var scale = feedback.Particle.transform.localScale;
                    // The prefab's own scale is mirrored on x for left facing, overriding whatever
                    // scale the spawn applied.
                    scale.x *= facing == 1 ? 1 : -1;
                    effect.transform.localScale = scale;
                }
                else if (feedback.NoRotation)
                {
                    AssetsManager.Spawn(feedback.Particle, position, feedback.ParticlesOffset, facing);
                }
                else
                {
                    AssetsManager.SpawnRandom(feedback.Particle, position, feedback.ParticlesOffset, facing);
                }
            }

            if (feedback.ShakeConfig)
            {
                EffectManager.Shake(feedback.ShakeConfig, core.transform.position, Vector3.right * facing, true);
            }
        }

        private static int ResolveFacing(Core core)
        {
            var facing = 1;
            if (core.TryGetCoreComponent(out Movement movement) && movement.FacingDirection != 0)
            {
                facing = movement.FacingDirection;
            }

            // Horizontal input may override the movement facing; a zero result from either falls
            // back to the previous value, and right (1) is the default.
            var resolvedFacing = AttackFacingResolver.Resolve(POBInputManager.NormInputX, facing, core.transform.position);
            return resolvedFacing != 0 ? resolvedFacing : facing;
        }

        private static int ResolveChargeLevel(WeaponDataSO weaponData, InstantWeaponAttackMode mode, int configuredChargeLevel)
        {
            if (mode == InstantWeaponAttackMode.Normal)
            {
                return 0;
            }

            // A configured level of 0 or below still counts as one charge in a charge mode.
            // Example: configured 5 with MaxCharges 3 yields 3, and with no charge data it yields
            // 5.
            var chargeLevel = Mathf.Max(1, configuredChargeLevel);
            var chargeData = weaponData.GetData<WeaponChargeData>();
            var maxCharges = chargeData?.MaxCharges ?? 0;
            return maxCharges > 0 ? Mathf.Min(chargeLevel, maxCharges) : chargeLevel;
        }

        private static WeaponStateType ResolveState(InstantWeaponAttackMode mode)
        {
            return mode switch
            {
                InstantWeaponAttackMode.Normal => WeaponStateType.Attack,
                InstantWeaponAttackMode.Charge => WeaponStateType.Charge,
                InstantWeaponAttackMode.AccurateCharge => WeaponStateType.AccurateCharge,
                _ => WeaponStateType.Attack,
            };
        }

        private static int GetFeedbackActionCount(FeedBacksData feedbackData)
        {
            return feedbackData?.FeedBackInfos != null
                && feedbackData.FeedBackInfos.TryGetValue(AttackPhases.DuringAttack, out var actions)
                && actions != null
                    ? actions.Length
                    : 0;
        }

        private static TAttackData GetAttackData<TComponentData, TAttackData>(WeaponDataSO weaponData, WeaponStateType state, int attackCounter)
            where TComponentData : WeaponComponentData<TAttackData>
            where TAttackData : AttackData
        {
            var componentData = weaponData.GetData<TComponentData>();
            if (componentData == null)
            {
                return null;
            }

            // A segment with no configured data for this state or counter is treated as absent
            // rather than an error; TryBuildPlan then decides whether anything usable remains.
            try
            {
                return componentData.GetCurrentData(state, attackCounter);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
            catch (NullReferenceException)
            {
                return null;
            }
        }

        private static void IncrementExecutionDepth(Core core)
        {
            // Counts nested entries per core, starting at 1 for a new key.
            ExecutionDepth[core] = ExecutionDepth.TryGetValue(core, out var depth) ? depth + 1 : 1;
        }

        private static void DecrementExecutionDepth(Core core)
        {
            if (!ExecutionDepth.TryGetValue(core, out var depth))
            {
                return;
            }

            // The entry is removed at zero so cores that have finished do not stay in the
            // dictionary.
            if (depth <= 1)
            {
                ExecutionDepth.Remove(core);
                return;
            }

            ExecutionDepth[core] = depth - 1;
        }

        private sealed class InstantWeaponAttackRuntime : IWeaponRuntime
        {
            /// <summary>
            /// Keyed by type, so at most one modifier of each type is kept and adding another
            /// replaces it.
            /// </summary>
            private readonly Dictionary<Type, AttackModifier> modifiers = new();

            public InstantWeaponAttackRuntime(Core core, InstantWeaponAttackPlan plan)
            {
                Core = core;
                WeaponData = plan.WeaponData;
                CurrentState = plan.State;
                CurrentAttackCounter = plan.AttackCounter;
                var state = new WeaponStateModifier();
                state.SetValue(CurrentState);
                AddModifier(state);
                var counter = new AttackCounterModifier();
                counter.SetValue(CurrentAttackCounter);
                AddModifier(counter);
                // A charge modifier is added only for charge modes, since Normal mode always
                // resolves to level 0.
                if (plan.ChargeLevel > 0)
                {
                    var charge = new ChargeModifier();
                    charge.SetValue(plan.ChargeLevel);
                    AddModifier(charge);
                }

                // The marker travels with spawned projectiles through Modifiers, which lets
                // IsInstantAttackSource identify them later.
                AddModifier(new InstantWeaponAttackMarker());
            }

            public Core Core { get; }
            public WeaponDataSO WeaponData { get; }
            public WeaponStateType CurrentState { get; }
            public int CurrentAttackCounter { get; }
            public int ActionIndex { get; private set; }
            /// <summary>
            /// Always active and never broken, since it has no weapon object behind it.
            /// </summary>
            public bool IsActive => true;
            public bool WeaponBreak => false;
            public IEnumerable<AttackModifier> Modifiers => modifiers.Values;

            public void SetActionIndex(int actionIndex)
            {
                ActionIndex = actionIndex;
            }

            public void AddModifier(AttackModifier value)
            {
                if (value != null)
                {
                    modifiers[value.GetType()] = value;
                }
            }

            public bool TryGetModifier<T>(out T modifier) where T : AttackModifier
            {
                modifier = modifiers.TryGetValue(typeof(T), out var m) ? m as T : null;
                return modifier != null;
            }
        }
    }
}
