/*
 * Turns hitbox detections into hits on every active collider. It also raises the weapon's
 * on-damage events for hits that reach a core. Each detection frame takes one incoming-hit
 * sequence id that all its hits share. Damage info goes through the runtime damage modifiers
 * first. Only in the execute state does it also pass through a registered execute-damage stat. The
 * same modified info feeds shadow attack replays. Enable registers the stat and subscribes to
 * hitbox detection, and disable reverses both.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Weapons
{
    public class DamageOnHitboxAction : WeaponComponent<DamageOnHitboxActionData, WeaponDamageData>, IShadowAttackReplayContributor
    {
        private readonly Stat executeDamageVector = new();
        /// <summary>
        /// Clamps to the last damage info, so an actionIndex of 5 with three infos uses index 2.
        /// </summary>
        private int index => Mathf.Min(actionIndex, currentAttackData.DamageInfos.Length - 1);

        protected override void HandleEnable()
        {
            StatModifierManagerBase<string, WeaponStatType>.RegisterStat(weaponData.ID,
              WeaponStatType.ExecuteDamageVector,
              executeDamageVector,0);

            WeaponHitBoxDetectedEvent.Register(weapon, HandleDetected);
        }

        protected override void HandleDisable()
        {
            StatModifierManagerBase<string, WeaponStatType>.UnregisterStat(weaponData.ID, WeaponStatType.ExecuteDamageVector, executeDamageVector);

            WeaponHitBoxDetectedEvent.Unregister(weapon, HandleDetected);
        }
        
        private void HandleDetected(List<Collider2D> hits)
        {
            if (currentAttackData.DamageInfos.Length == 0)
                return;

            // Chain all damages from this hitbox frame under the same incoming-hit sequenceId.
            long sequenceId = IncomingHitSequence.NextId();

            foreach (var c in hits)
            {
                // Inactive colliders in the list are skipped and receive no hit.
                if (c.gameObject.activeInHierarchy)
                {
                    // Recomputed for each collider, so the stat is reseeded before every hit.
                    var dmgInfo = GetModifiedDamageInfo();
                    var result = CombatUtilities.DeliverHit(
                        dmgInfo,
                        weaponData,
                        core,
                        c,
                        hitOrigin: IncomingHitOriginKind.DirectWeaponHitbox,
                        hitSequenceId: sequenceId);

                    // Only fire OnDamage when damage was actually dealt.
                    if (result.Kind == CombatHitDeliveryKind.CoreDamage)
                    {
                        var targetCore = result.TargetCore;
                        // Both the tuple event and the context event fire with the same target and
                        // damage info.
                        WeaponOnDamageEvent.Trigger(core, (targetCore, weapon, dmgInfo));
                        WeaponRuntimeOnDamageEvent.Trigger(
                            core,
                            new WeaponDamageContext(core, targetCore, weapon, dmgInfo));
                    }
                }
            }
        }

        DamageInfo GetModifiedDamageInfo()
        {
            // Runtime modifiers apply in every state. The execute stat below is added only while
            // the weapon is executing.
            var data = WeaponRuntimeEventBridge.ApplyDamageModifiers(weapon, currentAttackData.DamageInfos[index]);

            if (weapon.CurrentState != WeaponStateType.execute)
                return data;

            // Seeding the stat with the already-modified vector means execute modifiers stack on
            // top of the runtime ones.
            executeDamageVector.Init(data.DamageVector);

            return data.WithDamageVector(executeDamageVector.MaxValue);
        }

        public void ContributeShadowAttackReplay(ShadowAttackReplayBuilder builder)
        {
            // With no attack data or no damage infos, the builder gets no direct damage.
            if (currentAttackData?.DamageInfos == null || currentAttackData.DamageInfos.Length == 0)
                return;

            var dmgInfo = GetModifiedDamageInfo();
            // One entry is added, taken from the current action's index and weapon state.
            builder.AddDirectDamageInfos(new[] { dmgInfo });
        }
    }
}
