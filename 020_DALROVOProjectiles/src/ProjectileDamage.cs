/*
 * Turns projectile hit events into damage: each detection filters the hit colliders, builds damage
 * values from projectile stat modifiers, applies the configured and any weapon-attached damage to
 * each target, and then decides whether the projectile continues, is retained by a recall, or is
 * disabled. A static cooldown table, shared by all instances and cleared on room exit, throttles
 * continuous damage per owner, target, data asset, source and damage slot. DealRecallDamage is a
 * separate entry point for a recalling projectile's return hit, and ResolveDamageSource supplies
 * attribution for every damage call.
 */
using System.Collections.Generic;
using System;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.Weapons;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileDamage : ProjectileComponent<ProjectileDamageData>
    {
        /// <summary>
        /// Stat holders registered with the modifier base values in SetMod and unregistered on
        /// disable; they carry projectile modifiers for damage, critical chance and knockback.
        /// </summary>
        private readonly Stat vector = new Stat();
        private readonly Stat critical = new Stat();
        private readonly Stat strength = new Stat();
        private readonly Stat duration = new Stat();

        /// <summary>
        /// Ready times keyed by ContinuousDamageCooldownKey; being static, separate projectiles
        /// with the same owner, data and source share one cooldown per target and damage slot.
        /// </summary>
        private static readonly Dictionary<ContinuousDamageCooldownKey, float> continuousDamageCooldowns = new();

        /// <summary>
        /// Runs at subsystem registration so the table starts empty each play session; removing the
        /// handler before adding it keeps a single room-exit subscription.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ClearContinuousDamageCooldowns()
        {
            continuousDamageCooldowns.Clear();
            POBSceneManager.OnExitRoom -= ClearContinuousDamageCooldowns;
            POBSceneManager.OnExitRoom += ClearContinuousDamageCooldowns;
        }

        protected override void HandleBeforeEnable()
        {
            SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Register(projectile, HandleDetected);
        }

        protected override void HandleDisable()
        {
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(projectileDataSo,
                ProjectileStatType.DamageVector, vector);
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(projectileDataSo,
                ProjectileStatType.Critical, critical);
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(projectileDataSo,
                ProjectileStatType.KnockBackStrength, strength);
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(projectileDataSo,
                ProjectileStatType.KnockBackDuration, duration);
            SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Unregister(projectile,
                HandleDetected);
        }

        /// <summary>
        /// Recall and ricochet flags and the spawn generation are read once up front, so later
        /// checks can tell whether damage callbacks disabled or reused the projectile.
        /// </summary>
        private void HandleDetected(ProjectileHitContext hitContext)
        {
            if (!projectile.CanDamage) return;

            RecallableProjectile recall = GetComponent<RecallableProjectile>();
            bool usesRecallTarget = recall && recall.isActiveAndEnabled;
            int spawnGeneration = projectile.SpawnGeneration;
            // With ricochet data on a non-continuous projectile, a Core already damaged through
            // any of its transforms is skipped, not only the same transform.
            bool concreteShieldBlockedDamage = !data.Continues
                && projectileDataSo.GetComponentData<ProjectileRicochetModifierData>() != null;

            for (int i = 0; i < hitContext.Count; i++)
            {
                RaycastHit2D hit = hitContext.Hits[i];
                if (!LayerMaskUtilities.IsLayerInLayerMask(hit, projectile.WhatCanDamage)) continue;
                // Continuous projectiles never add to this list, so they can hit the same target
                // again on later detections.
                if (projectile.DamageList.Contains(hit.transform)) continue;

                DamageInfoMod mod = SubjectFuncEvent<ModProjectileDamage, Projectile, DamageInfoMod>.Trigger(projectile).GetValueOrDefault();
                Core hitCore = PhysicUtilities.GetCore(hit);
                if (!hitCore) continue;
                if ((concreteShieldBlockedDamage || usesRecallTarget)
                    && ProjectileChainHistory.ContainsCore(projectile.DamageList, hitCore)) continue;

                for (int damageIndex = 0; damageIndex < data.DamageInfos.Count; damageIndex++)
                {
                    DamageInfo info = data.DamageInfos[damageIndex];
                    DamageInfo modifiedInfo = SetMod(info, mod);
                    // Checked per damage slot, so a slot on cooldown is skipped while the other
                    // slots still apply.
                    if (ShouldSkipSharedContinuousDamage(hitCore, damageIndex))
                        continue;

                    object damageSource = ResolveDamageSource();
                    object damageSourceContext = ResolveDamageSourceContext();
                    // A zero-size hitbox damages the detected Core directly; otherwise an area
                    // check runs at the hit transform's position.
                    if (modifiedInfo.HitBox.size == Vector2.zero)
                        CombatUtilities.CheckDamage(modifiedInfo, damageSource, core, hitCore, damageSourceContext,
                                hitOrigin: IncomingHitOriginKind.Projectile,
                                hitSequenceId: projectile.HitSequenceId,
                                hitSourcePosition: hit.centroid,
                                hitApproachDirection: hitContext.ApproachDirection);
                    else
                        CombatUtilities.CheckHitsAndDamage(modifiedInfo, damageSource, core, hit.transform.position, damageSourceContext,
                                hitOrigin: IncomingHitOriginKind.Projectile,
                                hitSequenceId: projectile.HitSequenceId,
                                hitSourcePosition: hit.centroid,
                                hitApproachDirection: hitContext.ApproachDirection);
                    // Only the first damage slot raises the on-damage ability events, and never
                    // for destructibles, so they fire once per target.
                    if (damageIndex == 0 && hitCore.EntityType != DALROVO.EntityType.Destructible)
                        CheckAbility(hitCore, modifiedInfo);
                }

                // Attached weapon damage is passed as configured, without SetMod; its cooldown
                // slots are numbered after the projectile's own, so with three own slots they use
                // 3, 4 and onward.
                if (projectile.TryGetModifier(out InstantWeaponAttackAttachmentModifier weaponDamageModifier))
                {
                    IReadOnlyList<DamageInfo> attachedDamage = weaponDamageModifier.ModifierValue?.DamageInfos;
                    if (attachedDamage != null && attachedDamage.Count > 0)
                    {
                        for (int attachedIndex = 0; attachedIndex < attachedDamage.Count; attachedIndex++)
                        {
                            if (ShouldSkipSharedContinuousDamage(hitCore, data.DamageInfos.Count + attachedIndex))
                                continue;
                            DamageInfo info = attachedDamage[attachedIndex];
                            object damageSource = ResolveDamageSource();
                            object damageSourceContext = ResolveDamageSourceContext();
                            if (info.HitBox.size == Vector2.zero)
                                CombatUtilities.CheckDamage(info, damageSource, core, hitCore, damageSourceContext,
                                        hitOrigin: IncomingHitOriginKind.Projectile,
                                        hitSequenceId: projectile.HitSequenceId,
                                        hitSourcePosition: hit.centroid,
                                        hitApproachDirection: hitContext.ApproachDirection);
                            else
                                CombatUtilities.CheckHitsAndDamage(info, damageSource, core, hit.transform.position, damageSourceContext,
                                        hitOrigin: IncomingHitOriginKind.Projectile,
                                        hitSequenceId: projectile.HitSequenceId,
                                        hitSourcePosition: hit.centroid,
                                        hitApproachDirection: hitContext.ApproachDirection);
                        }
                    }
                }

                // Damage callbacks may have disabled the projectile, respawned it under a new
                // generation or ended the outbound phase; any of these stops processing and also
                // skips the DespawnAfterHits step.
                if (usesRecallTarget)
                {
                    if (projectile.isDisable
                        || projectile.SpawnGeneration != spawnGeneration
                        || recall.Phase != ProjectileRecallPhase.Outbound)
                        return;
                }

                // Continuous damage neither records the target nor consumes penetration.
                if (data.Continues) continue;
                projectile.DamageList.Add(hit.transform);
                // A recalling projectile stops at the first target that retains it; if retention
                // is refused it moves on to the next hit.
                if (usesRecallTarget)
                {
                    if (!recall.RetainOnTarget(hitCore, hit.point))
                        continue;
                    break;
                }
                // Only an explicit true keeps the projectile flying; false or no answer disables
                // it and drops the remaining hits.
                bool? shouldPenetrateHit =
                    SubjectFuncEvent<CanProjectilePenetration, Projectile, bool>.Trigger(projectile);
                if (shouldPenetrateHit is not true)
                {
                    projectile.Disable();
                    break;
                }
            }

            // Reached whenever the loop finishes or breaks, even if no hit passed the filters;
            // early returns from the recall checks skip it.
            if (data.DespawnAfterHits)
                projectile.Disable();
        }

        /// <summary>
        /// Delivers return damage to the single target selected by <see cref="RecallableProjectile"/>.
        /// The return pass deliberately does not consume outgoing penetration budget.
        /// </summary>
        public void DealRecallDamage(Core target, Vector3 position, Vector2 direction)
        {
            if (!isActiveAndEnabled || projectile.isDisable || !target || !target.isActiveAndEnabled) return;
            DamageInfoMod mod = SubjectFuncEvent<ModProjectileDamage, Projectile, DamageInfoMod>.Trigger(projectile).GetValueOrDefault();
            int spawnGeneration = projectile.SpawnGeneration;
            long sequenceId = IncomingHitSequence.NextId(); // Return never shares the outgoing sequence.

            for (int i = 0; i < data.DamageInfos.Count; i++)
            {
                DamageInfo info = SetMod(data.DamageInfos[i], mod);
                // Every slot damages the target directly, ignoring hitbox size and the shared
                // continuous cooldown, and nothing is added to DamageList.
                CombatUtilities.CheckDamage(info, ResolveDamageSource(), core, target, ResolveDamageSourceContext(),
                    hitOrigin: IncomingHitOriginKind.Projectile,
                    hitSequenceId: sequenceId,
                    hitSourcePosition: position,
                    hitApproachDirection: direction);
                // Checked after damage and again after the ability events, because either can
                // disable or reuse the projectile mid-loop.
                if (projectile.isDisable || projectile.SpawnGeneration != spawnGeneration) return;
                if (i == 0 && target.EntityType != DALROVO.EntityType.Destructible)
                    CheckAbility(target, info);
                if (projectile.isDisable || projectile.SpawnGeneration != spawnGeneration) return;
            }

            if (projectile.TryGetModifier(out InstantWeaponAttackAttachmentModifier weaponDamageModifier))
            {
                IReadOnlyList<DamageInfo> attachedDamage = weaponDamageModifier.ModifierValue?.DamageInfos;
                if (attachedDamage != null && attachedDamage.Count > 0)
                    foreach (DamageInfo info in attachedDamage)
                    {
                        CombatUtilities.CheckDamage(info, ResolveDamageSource(), core, target, ResolveDamageSourceContext(),
                            hitOrigin: IncomingHitOriginKind.Projectile,
                            hitSequenceId: sequenceId,
                            hitSourcePosition: position,
                            hitApproachDirection: direction);
                        if (projectile.isDisable || projectile.SpawnGeneration != spawnGeneration) return;
                    }
            }
        }

        /// <summary>
        /// Applies only to continuous damage with sharing on. A slot is skipped while now is before
        /// its ready time; otherwise the ready time moves forward. Example: with a 0.2 cooldown, a
        /// hit at 1.0 sets 1.2, a projectile with the same key at 1.1 is skipped, one at 1.2 deals
        /// damage.
        /// </summary>
        private bool ShouldSkipSharedContinuousDamage(Core targetCore, int damageIndex)
        {
            if (!data.Continues || !data.ShareContinuousDamageCooldown || !targetCore) return false;

            ContinuousDamageCooldownKey key = new ContinuousDamageCooldownKey(
                core,
                targetCore,
                projectileDataSo,
                ResolveDamageSource(),
                damageIndex);
            float now = GameplayClock.For(TimeDomain.Projectile).Now;
            if (continuousDamageCooldowns.TryGetValue(key, out float readyTime) && now < readyTime)
                return true;

            continuousDamageCooldowns[key] = now + ResolveSharedContinuousCooldown();
            return false;
        }

        /// <summary>
        /// Takes the first positive value among the explicit cooldown and the hitbox check
        /// duration, and otherwise the projectile fixed step.
        /// </summary>
        private float ResolveSharedContinuousCooldown()
        {
            if (data.SharedContinuousCooldown > 0f) return data.SharedContinuousCooldown;
            HitboxData hitboxData = projectileDataSo
                ? projectileDataSo.GetComponentData<HitboxData>()
                : null;
            if (hitboxData != null && hitboxData.CheckDuration > 0f) return hitboxData.CheckDuration;
            return ProjectileFixedDeltaTime;
        }

        private void CheckAbility(Core targetCore, DamageInfo modifiedInfo)
        {
            SubjectEvent<ProjectileOnDamageEvent, Projectile>.Trigger(projectile);
            SubjectEvent<ProjectileOnDamageTriggerEvent, Core, (Core, Projectile, DamageInfo)>.Trigger(core,
                (targetCore, projectile, modifiedInfo));
        }

        /// <summary>
        /// Registers the four stats with the modifier's base values, then scales each result by one
        /// plus ChargeVector and adds DrawVector to the damage vector only. Example: vector 10,
        /// ChargeVector 1, DrawVector 5 gives 10 × 2 + 5 = 25.
        /// </summary>
        private DamageInfo SetMod(DamageInfo info, DamageInfoMod mod)
        {
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(projectileDataSo,
                ProjectileStatType.DamageVector, vector, mod.DamageVector);
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(projectileDataSo,
                ProjectileStatType.Critical, critical, mod.CriticalChance);
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(projectileDataSo,
                ProjectileStatType.KnockBackStrength, strength, mod.KnockBackStrength);
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(projectileDataSo,
                ProjectileStatType.KnockBackDuration, duration, mod.KnockBackDuration);

            int multiplier = 1 + mod.ChargeVector;
            info.SetMod(vector.MaxValue * multiplier + mod.DrawVector, critical.MaxValue * multiplier,
                strength.MaxValue * multiplier, duration.MaxValue * multiplier);
            return info;
        }

        /// <summary>
        /// Returns the actual object responsible for the projectile, not the temporary projectile instance.
        /// </summary>
        private object ResolveDamageSource()
        {
            // Weapon data from an attack attachment comes first, then a shadow attack context, and
            // only then the spawn source.
            if (projectile.TryGetModifier(out InstantWeaponAttackAttachmentModifier weaponAttachmentModifier) &&
                (bool)weaponAttachmentModifier.ModifierValue?.WeaponData)
                return weaponAttachmentModifier.ModifierValue.WeaponData;

            return projectile.TryGetModifier(out ShadowAttackContextModifier shadowContextModifier)
                ? shadowContextModifier.ModifierValue
                : projectile.SpawnSource;
        }

        /// <summary>
        /// Preserves the live projectile as the event-local context while <see cref="ResolveDamageSource"/> supplies attribution.
        /// </summary>
        private object ResolveDamageSourceContext() => projectile;

        /// <summary>
        /// Leaves out the projectile instance, which is what lets separate projectiles share one
        /// cooldown.
        /// </summary>
        private readonly struct ContinuousDamageCooldownKey : IEquatable<ContinuousDamageCooldownKey>
        {
            private readonly Core ownerCore;
            private readonly Core targetCore;
            private readonly ProjectileDataSO projectileData;
            private readonly object spawnSource;
            private readonly int damageIndex;

            public ContinuousDamageCooldownKey(Core ownerCore, Core targetCore, ProjectileDataSO projectileData,
                object spawnSource, int damageIndex)
            {
                this.ownerCore = ownerCore;
                this.targetCore = targetCore;
                this.projectileData = projectileData;
                this.spawnSource = spawnSource;
                this.damageIndex = damageIndex;
            }

            /// <summary>
            /// Unity objects compare with their overloaded ==; the source uses object equality
            /// because it may be any type.
            /// </summary>
            public bool Equals(ContinuousDamageCooldownKey other)
            {
                return ownerCore == other.ownerCore
                       && targetCore == other.targetCore
                       && projectileData == other.projectileData
                       && Equals(spawnSource, other.spawnSource)
                       && damageIndex == other.damageIndex;
            }

            public override bool Equals(object obj)
            {
                return obj is ContinuousDamageCooldownKey key && Equals(key);
            }

            /// <summary>
            /// Combines the parts with the 17 and 31 scheme; missing or destroyed Unity objects and
            /// a null source contribute 0.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = 17;
                hash = hash * 31 + (ownerCore ? ownerCore.GetInstanceID() : 0);
                hash = hash * 31 + (targetCore ? targetCore.GetInstanceID() : 0);
                hash = hash * 31 + (projectileData ? projectileData.GetInstanceID() : 0);
                hash = hash * 31 + (spawnSource?.GetHashCode() ?? 0);
                hash = hash * 31 + damageIndex;
                return hash;
            }
        }
    }
}
