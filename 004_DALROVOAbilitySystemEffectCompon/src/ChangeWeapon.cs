/*
 * Replaces, rerolls or hands out a weapon on the Core resolved from the effect target, by building
 * a WeaponStatus in one of four modes and then delivering it. ExecuteEffectAsync loads weapon data
 * through the providers and, in some modes, carries affixes or forges over from the weapon the
 * target already holds of that type. The execution token is captured before the first await and
 * rechecked after every await, so an execution that is no longer current stops without delivering.
 * DeliverWeapon then either raises an AddWeaponEvent or spawns a pickup, and IsValidWeaponType
 * gates every mode on the inventory unless ForceAdd is set.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ChangeWeapon : EffectComponent<ChangeWeaponData>
    {
        public override async UniTask ExecuteEffectAsync(Core target)
        {
            if (!TryResolveTarget(target, out Core targetCore))
            {
                return;
            }

            // Captured before any await so that later checks compare against the execution that
            // started this call, not whatever is current after loading.
            AbilityHandler.AbilityExecutionToken executionToken = AbilityHandler.CurrentExecutionToken;

            PlayerInventory inventorySystem = targetCore.GetCoreComponent<PlayerInventory>();
            if (!inventorySystem)
            {
                Debug.LogWarning($"ChangeWeapon skipped: target '{targetCore.name}' has no PlayerInventory.");
                return;
            }

            WeaponStatus status = new WeaponStatus();

            switch (data.Mode)
            {
                case WeaponChangeMode.UseFixedData:
                    {
                        var changeData = await WeaponDataProvider.LoadWeaponAsync(data.ChangeWeaponId);
                        // Without this check a slow load could apply a weapon after a newer
                        // execution of the ability had already replaced this one.
                        if (executionToken != null && !executionToken.IsCurrent) return;
                        if (!changeData) return;
                        if (IsValidWeaponType(changeData.WeaponType, inventorySystem))
                        {
                            List<WeaponForgeDataSO> oldForges = null;
                            int oldForgeCount = 0;
                            // Forges are snapshotted from the old weapon of the same type before
                            // status is rebuilt, with destroyed or null entries filtered out by
                            // the Where.
                            if (data.KeepForges && inventorySystem.WeaponInventory.CurrentStatus.TryGetValue(changeData.WeaponType, out WeaponStatus oldStatus))
                            {
                                oldForges = oldStatus.AppliedForges?
                                    .Where(f => f).ToList();
                                oldForgeCount = oldForges?.Count ?? 0;
                            }

                            // Keeping affixes needs an existing weapon of that type to clone; if
                            // the target has none (possible only with ForceAdd), the whole effect
                            // gives nothing.
                            if (data.KeepAffiexs)
                            {
                                if (!inventorySystem.WeaponInventory.CurrentStatus.TryGetValue(changeData.WeaponType, out WeaponStatus oldWStatus))
                                {
                                    return;
                                }
                                status = oldWStatus.Clone();
                                status.SetData(changeData);
                                await WeaponModDataProvider.EnsureAffixPoolReadyAsync(changeData.WeaponSeries);
                                if (executionToken != null && !executionToken.IsCurrent) return;
                                // The affix pool for the new series must be loaded before
                                // GetRandomAffixes runs, hence the await just above.
                                status.GetRandomAffixes(true);
                            }
                            else
                            {
                                status.SetData(changeData);
                            }

                            // Old forges are set first, then RetainAndReplenishForges is given the
                            // old count so the new weapon ends up with as many forges as before.
                            if (data.KeepForges && oldForges != null)
                            {
                                status.SetForges(oldForges);
                                if (status?.WeaponData)
                                    await WeaponModDataProvider.EnsureForgePoolReadyAsync(status.WeaponData.WeaponSeries);
                                if (executionToken != null && !executionToken.IsCurrent) return;
                                status.RetainAndReplenishForges(oldForgeCount);
                            }
                        }
                    }
                    break;
                case WeaponChangeMode.RandomFromList:
                    if (data.RandomChangeWeaponIds != null && data.RandomChangeWeaponIds.Count > 0)
                    {
                        // Ids without a provider entry, or whose type fails IsValidWeaponType, are
                        // dropped before the roll. Example: ids [a, b, c] where only a and c pass
                        // gives validIds of length 2, and the int Random.Range(0, 2) returns 0 or
                        // 1, picking a or c evenly.
                        var validIds = data.RandomChangeWeaponIds
                            .Where(id => WeaponDataProvider.TryGetEntry(id, out var entry)
                                        && IsValidWeaponType(entry.WeaponType, inventorySystem))
                            .ToArray();
                        if (validIds.Length > 0)
                        {
                            var randomData = await WeaponDataProvider.LoadWeaponAsync(validIds[UnityEngine.Random.Range(0, validIds.Length)]);
                            if (executionToken != null && !executionToken.IsCurrent) return;
                            // When nothing survives or the load fails, status stays the fresh
                            // WeaponStatus and DeliverWeapon's WeaponData check decides whether
                            // anything is delivered.
                            if (randomData)
                            {
                                status.SetData(randomData);
                            }
                        }
                    }
                    break;
                case WeaponChangeMode.RandomAll:
                    // Only the configured types that pass IsValidWeaponType are offered to
                    // GetRandomStatusAsync together with the allowed rarities.
                    var validTypes = data.RandomType.Where(type => IsValidWeaponType(type, inventorySystem)).ToArray();
                    if (validTypes.Length > 0)
                    {
                        status = await WeaponUtility.GetRandomStatusAsync(status, validTypes, data.RandomRarity, false);
                        if (executionToken != null && !executionToken.IsCurrent) return;
                    }
                    break;
                case WeaponChangeMode.RandomSameRarity:
                    if (!IsValidWeaponType(data.Type, inventorySystem))
                    {
                        return;
                    }
                    // This mode rerolls the weapon the target already holds of data.Type at that
                    // weapon's rarity, so it needs an existing status with data.
                    if (!inventorySystem.WeaponInventory.CurrentStatus.TryGetValue(data.Type, out var ostatus) || ostatus?.WeaponData == null)
                    {
                        return;
                    }
                    // Forge count is read from the old weapon before the reroll so the replacement
                    // can be refilled to the same count.
                    int oldForgeCountRSR = ostatus.AppliedForges?.Count ?? 0;
                    // A clone is passed so the reroll does not change the inventory's stored
                    // status.
                    status = await WeaponUtility.GetRandomStatusAsync(ostatus.Clone(), data.Type, ostatus.WeaponData.Rarity, data.KeepAffiexs);
                    if (executionToken != null && !executionToken.IsCurrent) return;

                    if (data.KeepForges)
                    {
                        if (status?.WeaponData)
                            await WeaponModDataProvider.EnsureForgePoolReadyAsync(status.WeaponData.WeaponSeries);
                        if (executionToken != null && !executionToken.IsCurrent) return;
                        status.RetainAndReplenishForges(oldForgeCountRSR);
                    }
                    break;
            }

            // Final check covers modes whose last await was not followed by one, so nothing is
            // delivered for an execution that is no longer current.
            if (executionToken != null && !executionToken.IsCurrent) return;
            DeliverWeapon(targetCore, status);
        }

        private void DeliverWeapon(Core target, WeaponStatus status)
        {
            // Statuses with no weapon data are discarded, which covers every branch that built
            // nothing.
            if (status == null || !status.WeaponData) return;

            switch (data.Delivery)
            {
                case WeaponDeliveryMode.AddToInventory:
                    // A clone is sent so the receiver does not share this status object.
                    SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(target, status.Clone());
                    break;
                case WeaponDeliveryMode.SpawnPickup:
                    // The pickup appears at the ability holder's position, not at the target's.
                    WeaponPickup.SpawnEjectedWeapon(status, core.transform.position, false);
                    break;
            }
        }

        private bool IsValidWeaponType(WeaponType weaponType, PlayerInventory inventorySystem)
        {
            // ForceAdd lets any type through; otherwise the target must already hold a weapon of
            // that type.
            return data.ForceAdd || inventorySystem.WeaponInventory.CurrentStatus.ContainsKey(weaponType);
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Actor, "改武器", "切换、替换或随机给予武器。", "武器切换、添加或掉落会作用到 Effect Target 解析出的 Core。适合形态切换、随机武器玩法、剧情阶段替换和拾取转化。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ChangeWeaponData : EffectComponentData<ChangeWeapon>
    {
        [field: SerializeField]
        public WeaponDeliveryMode Delivery { get; private set; }

        [field: SerializeField, Tooltip("Defines the mode of weapon change.")]
        public WeaponChangeMode Mode { get; private set; }

        [field: SerializeField, SearchableString("GetWeaponIdOptions", typeof(POBUtilities.WeaponIdSelection)), Tooltip("The fixed weapon id to apply when the mode is set to UseFixedData.")]
        public string ChangeWeaponId { get; private set; }

        /// <summary>
        /// True for the two modes that read KeepAffiexs and KeepForges.
        /// </summary>
        private bool showKeep => Mode is WeaponChangeMode.UseFixedData or WeaponChangeMode.RandomSameRarity;

        [field: SerializeField]
        public bool KeepAffiexs { get; private set; }

        [field: SerializeField]
        public bool KeepForges { get; private set; }

        /// <summary>
        /// Read only by RandomSameRarity, to pick which held weapon to reroll.
        /// </summary>
        [field: SerializeField]
        public WeaponType Type { get; private set; }

        [field: SerializeField, Tooltip("武器变化作用到 Effect Target 解析出的 Core。开启后允许添加目标当前没有的武器类型。")]
        public bool ForceAdd { get; private set; }

        [field: SerializeField, SearchableString("GetWeaponIdOptions", typeof(POBUtilities.WeaponIdSelection)), Tooltip("Weapon ids to choose from randomly when the mode is RandomFromList.")]
        public List<string> RandomChangeWeaponIds { get; private set; } = new List<string>();

        [field: SerializeField, Tooltip("List of weapon types to choose from randomly when the mode is RandomAll.")]
        public WeaponType[] RandomType { get; private set; } = new WeaponType[0];

        [field: SerializeField, Tooltip("List of item rarities to consider for random selection when the mode is RandomAll.")]
        public ItemRarity[] RandomRarity { get; private set; } = new ItemRarity[0];
    }
}
