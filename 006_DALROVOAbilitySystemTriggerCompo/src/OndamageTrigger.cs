/*
 * Turns damage events reported through DamageReceiver.OnDamage into ability triggers, based on how
 * each event relates to the ability's core. HandleDamage picks one role (self, target or source)
 * and takes that role's per-damage-type table. It then either triggers at once or checks type and
 * critical rules before passing the hit to IncrementCounter with the shared counter map.
 * IsDamageFromAbilityOwner decides whether a hit counts as dealt by the owner, optionally
 * including its summons.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Summon;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class OndamageTrigger : TriggerComponent<OndamageTriggerData>
    {
        /// <summary>
        /// Nested map keyed by the effective core and then by damage type. It is handed to
        /// IncrementCounter for each hit that passes the filters.
        /// </summary>
        private readonly Dictionary<Core, Dictionary<DamageType, int>> coreTypeCounters =
            new Dictionary<Core, Dictionary<DamageType, int>>();

        public override void OnAdd()
        {
            DamageReceiver.OnDamage += HandleDamage;
        }

        public override void OnRemove()
        {
            DamageReceiver.OnDamage -= HandleDamage;
        }

        private void HandleDamage(Core target, DamageData damageData)
        {
            // Heals, hits of 0 or less and blocked hits are dropped before any role is chosen.
            if (data.RequireEffectiveDamage)
            {
                if (damageData.DamageType == DamageType.Heal ||
                    damageData.DamageAmount <= 0f ||
                    damageData.IsBlock)
                {
                    return;
                }
            }

            Dictionary<DamageType, DamageTriggerInfo> triggerInfoDic;
            Core effectiveCore = target;
            // Roles are tried in a fixed order, and only the first match runs. With EnableSelf on,
            // damage the owner takes always uses the self table, even when the owner caused it,
            // and never reaches the target or source branch.
            if (data.EnableSelf && target == core)
            {
                triggerInfoDic = data.SelfTrigger;
            }
            else if (data.EnableTarget && IsDamageFromAbilityOwner(damageData.SourceCore))
            {
                triggerInfoDic = data.TargetTrigger;
            }
            else if (data.EnableSource && target == core && damageData.SourceCore != core &&
                     damageData.SourceCore != null)
            {
                triggerInfoDic = data.SourceTrigger;
                effectiveCore = damageData.SourceCore;
            }
            else
            {
                return;
            }

            // An empty table means no filtering: every hit for the chosen role triggers once, with
            // no type, critical or count check.
            if (triggerInfoDic.Count == 0)
            {
                Trigger(effectiveCore, damageData.Source);
                return;
            }

            // Once the table has entries, damage types not listed are ignored.
            if (!triggerInfoDic.TryGetValue(damageData.DamageType, out var infoData)) return;
            if (infoData.RequiredCritical && !damageData.Critical) return;

            IncrementCounter(coreTypeCounters, effectiveCore, damageData.DamageType,
                infoData.RequiredDamageTimes, damageData.Source);
        }

        private bool IsDamageFromAbilityOwner(Core sourceCore)
        {
            // The owner's own damage counts unless OwnedSummonsOnly is set. With OwnedSummonsOnly
            // on and IncludeOwnedSummons off, no hit passes.
            if (sourceCore == core)
            {
                return !data.OwnedSummonsOnly;
            }

            if (!data.IncludeOwnedSummons || sourceCore == null || core == null)
            {
                return false;
            }

            return SummonRuntime.IsOwnedSummon(core, sourceCore);
        }
    }
}
