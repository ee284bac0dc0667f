/*
 * Sends buff events to three receivers: the resolved trigger target, the ability's own core and
 * the player's core. Each receiver gets a fixed buff list and random picks from buff series.
 * OnRemove sends one removal event for spawnName to the core unless the data is marked Persistent.
 */
using System.Collections.Generic;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using JetBrains.Annotations;
using PixelCrushers;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, null, "DALROVO.Runtime")]
    public class BuffAbility : EffectComponent<BuffAbilityData>
    {
        public override void ExecuteEffect(Core target)
        {
            // The target is resolved only when a list aimed at the target has entries. A target
            // that cannot be resolved then cancels all buffs, including the source and player
            // buffs.
            var needsBuffTarget = data.BuffTarget is { Count: > 0 } || data.RandomTarget is { Count: > 0 };
            Core buffTarget = null;
            if (needsBuffTarget && !TryResolveTarget(target, out buffTarget))
            {
                return;
            }

            // If there is no player, or it has no Core, the player lists are skipped and no error
            // is raised.
            var playerCore = Player.Instance ? Player.Instance.Core : null;

            // --------- Buff
            if (data.BuffTarget is { Count: > 0 })
            {
                BuffEvent.Trigger(buffTarget, (spawnName, core, data.BuffTarget));
            }
            if (data.BuffSource is { Count: > 0 })
            {
                BuffEvent.Trigger(core, (spawnName, core, data.BuffSource));
            }
            if (data.BuffPlayer is { Count: > 0 } && playerCore)
            {
                BuffEvent.Trigger(playerCore, (spawnName, core, data.BuffPlayer));
            }
            // --------- 随机系列Buff
            if (data.RandomTarget is { Count: > 0 })
            {
                ApplyRandomSeries(buffTarget, data.RandomTarget);
            }
            if (data.RandomSource is { Count: > 0 })
            {
                ApplyRandomSeries(core, data.RandomSource);
            }
            if (data.RandomPlayer is { Count: > 0 } && playerCore)
            {
                ApplyRandomSeries(playerCore, data.RandomPlayer);
            }
        }

        private void ApplyRandomSeries(Core buffReceiver, List<RandomSeriesEntry> list)
        {
            foreach (var entry in list)
            {
                // A series that is unknown or has no buffs is skipped without a warning.
                if (!POBAssets.BuffBySeries.TryGetValue(entry.Series, out var allBuffs) || allBuffs.Count == 0)
                    continue;

                // For example, a Count of 0 becomes 1, and a Count of 5 for a series of 3 becomes
                // 3.
                int count = Mathf.Clamp(entry.Count, 1, allBuffs.Count);
                // 简单：直接选 Count 个不重复的索引，然后取对应 Buff 的 GUID
                var indices = RandomHelper.SelectRandom(allBuffs.Count, count);

                // 准备字典
                var buffDictionary = new Dictionary<BuffType, BuffAbleInfo>(count);
                foreach (var index in indices)
                {
                    var buff = allBuffs[index];
                    // The entries are keyed by BuffType, so picked buffs that share a type merge
                    // into one entry. Every picked buff gets the same StackInfo.
                    buffDictionary[buff.BuffType] = entry.StackInfo;
                }

                if (buffDictionary.Count > 0)
                {
                    BuffEvent.Trigger(buffReceiver, (spawnName, core, buffDictionary));
                }
            }
        }
        
        public override void OnRemove()
        {
            if (data.Persistent)
            {
                return;
            }
            // A missing ability asset stops the removal, so the buffs are left in place.
            if (!abilityDataSo)
            {
                Debug.LogWarning("abilityDataSo not found");
                return;
            }
            // The removal event is sent only to this ability's own core, using spawnName as the
            // key.
            RemoveBuffEvent.Trigger(core, spawnName);
        }
    }
}
