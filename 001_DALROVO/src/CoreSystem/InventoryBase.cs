/*
 * Base for per-core inventories that install item data onto a core: stat modifiers into its Stats,
 * player parameter modifiers into its PlayerInventory's collection, and pooled ability handlers.
 * Everything is stored under a source object compared by reference, so removal must pass the same
 * instance that was used to add. Stat batches and parameter tokens are stacked per (source, item)
 * key, so repeated adds stack and each single removal pops the latest, while RemoveAllFromSource
 * drops every entry for a source. Ability handlers are kept once per ability per source. Init
 * hooks the core's Enable and Disable to HandleInit and HandleReset, and Remove unhooks them.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DALROVO.AbilitySystem;
using DALROVO.ModifierSystem;

namespace DALROVO.CoreSystem
{
	public abstract class InventoryBase
	{
		/// <summary>
		/// Read-only view of installed handlers: source, then ability asset, then handler.
		/// </summary>
		public IReadOnlyDictionary<object, Dictionary<AbilityDataSO, AbilityHandler>> AbilityData => abilityData;
		protected Core core;
		protected Stats stats;

        /// <summary>
        /// Sources are matched by reference identity, so two sources that compare equal by value
        /// still get separate entries.
        /// </summary>
        protected readonly Dictionary<object, Dictionary<AbilityDataSO, AbilityHandler>> abilityData
            = new(ReferenceIdentityComparer.Instance);

        /// <summary>
        /// Index of the keys each source owns, so RemoveAllStatModifiersFromSource can find batches
        /// without knowing which items added them.
        /// </summary>
        private readonly Dictionary<object, HashSet<StatModifierSourceKey>> statModifierKeysBySource
            = new(ReferenceIdentityComparer.Instance);
        /// <summary>
        /// Each list entry is the cloned batch from one AddStatModifiers call, kept so the exact
        /// same instance can be handed back to Stats on removal.
        /// </summary>
        private readonly Dictionary<StatModifierSourceKey, List<Dictionary<StatType, List<StatModifier>>>> statModifierBatchesByKey
            = new();
        private readonly Dictionary<object, HashSet<PlayerParamSourceKey>> playerParamKeysBySource
            = new(ReferenceIdentityComparer.Instance);
        /// <summary>
        /// Each token stands for one AddPlayerParams call and is the source under which the
        /// PlayerParamCollection holds that call's modifiers.
        /// </summary>
        private readonly Dictionary<PlayerParamSourceKey, List<object>> playerParamContributionTokensByKey
            = new();

        protected InventoryBase()
        {
        }

        /// <summary>
        /// Stats is fetched once here and reused. HandleInit is not called here, only when the core
        /// raises Enable. OnInit runs last, so subclasses see core and stats set.
        /// </summary>
        public void Init(Core newCore)
        {
            core = newCore;
            stats = core.GetCoreComponent<Stats>();
			core.Enable += HandleInit;
			core.Disable += HandleReset;
            OnInit();
        }
        protected virtual void OnInit() { }

        /// <summary>
        /// OnRemove runs first, while the core's handlers are still attached.
        /// </summary>
        public void Remove()
        {
            OnRemove();
            core.Enable -= HandleInit;
            core.Disable -= HandleReset;
        }

        protected virtual void OnRemove() { }

        protected virtual void HandleReset() { }

        protected virtual void HandleInit() { }

        /// <summary>
        /// Returns null when the core is missing or has no PlayerInventory; every caller treats
        /// null as nothing to change.
        /// </summary>
        protected virtual PlayerParamCollection GetPlayerParams()
        {
            if (!core)
            {
                return null;
            }

            return core.TryGetCoreComponent(out PlayerInventory playerInventory)
                ? playerInventory.PlayerParams
                : null;
        }

        /// <summary>
        /// May return null, which a using statement accepts.
        /// </summary>
        protected IDisposable BeginPlayerParamChangeBatch()
        {
            return GetPlayerParams()?.BeginChangeBatch();
        }
        protected void AddAbility(POBItemDataSO itemData)
        {
            AddAbility(itemData, itemData);
        }

        protected void AddAbility(POBItemDataSO itemData, object source)
        {
            AddAbility(itemData, source, AbilityInstallReason.Runtime);
        }

        /// <summary>
        /// Steps run in order stat modifiers, player params, abilities. A null or destroyed item
        /// does nothing. The shorter overloads default the source to the item itself and the reason
        /// to Runtime.
        /// </summary>
        protected void AddAbility(
            POBItemDataSO itemData,
            object source,
            AbilityInstallReason installReason)
        {
            if (!itemData) return;

            AddStatModifiers(itemData, source);
            AddPlayerParams(itemData, source);
            AddAbilities(itemData, source, installReason);
        }

        protected void RemoveAbility(POBItemDataSO itemData)
        {
            RemoveAbility(itemData, itemData);
        }

        /// <summary>
        /// Pops one stat batch and one parameter token for this (source, item) pair and removes all
        /// of the item's ability handlers under the source.
        /// </summary>
        protected void RemoveAbility(POBItemDataSO itemData, object source)
        {
            if (!itemData) return;

            RemoveStatModifiers(itemData, source);
            RemovePlayerParams(itemData, source);
            RemoveAbilities(itemData, source);
        }

        /// <summary>
        /// Same as RemoveAbility but leaves ability handlers installed.
        /// </summary>
        protected void RemoveModifierContribution(POBItemDataSO itemData, object source)
        {
            if (!itemData) return;

            RemoveStatModifiers(itemData, source);
            RemovePlayerParams(itemData, source);
        }

        protected void RemoveAllFromSource(POBItemDataSO itemData)
        {
            RemoveAllFromSource(itemData, itemData);
        }

        /// <summary>
        /// Only the source is used; everything stored under it is removed, whichever items added
        /// it.
        /// </summary>
        protected void RemoveAllFromSource(POBItemDataSO itemData, object source)
        {
            if (source == null)
            {
                return;
            }

            RemoveAllStatModifiersFromSource(source);
            RemoveAllPlayerParamsFromSource(source);
            RemoveAbilities(source);
        }

        #region Abilities
        /// <summary>
        /// One pooled handler per non-null ability, skipping abilities already held for this
        /// source, so adding the same item twice from one source does not duplicate handlers though
        /// its stat batches do stack.
        /// </summary>
        protected void AddAbilities(
            POBItemDataSO itemData,
            object source,
            AbilityInstallReason installReason = AbilityInstallReason.Runtime)
        {
            if (itemData.AbilityData.Count <= 0) return;

            if (!abilityData.TryGetValue(source, out var dict))
            {
                dict = new();
                abilityData[source] = dict;
            }

            foreach (var ability in itemData.AbilityData)
            {
                if (ability == null)
                {
                    Debug.LogWarning($"[AbilitySystem] {itemData.name} 引用了一个已删除的 AbilityData，请检查该 SO 配置");
                    continue;
                }

                if (dict.ContainsKey(ability)) continue;

                var handler = AbilityHandler.Pool.Get();
                handler.OnAdd(itemData, core, ability, installReason);
                dict[ability] = handler;
            }
        }

        /// <summary>
        /// Removes only this item's abilities; other abilities under the same source stay, and the
        /// source entry is dropped once it is empty.
        /// </summary>
        protected void RemoveAbilities(POBItemDataSO itemData, object source)
        {
            if (!abilityData.TryGetValue(source, out var dict)) return;

            foreach (var ability in itemData.AbilityData)
            {
                if (ability == null) continue;
                if (dict.TryGetValue(ability, out var handler))
                    handler.OnRemove();
                dict.Remove(ability);
            }

            if (dict.Count == 0)
                abilityData.Remove(source);
        }

        /// <summary>
        /// Calls OnRemove on every handler under the source, then drops the source entry.
        /// </summary>
        protected void RemoveAbilities(object source)
        {
            if (!abilityData.TryGetValue(source, out var dict)) return;

            foreach (var handler in dict.Values)
                handler.OnRemove();

            abilityData.Remove(source);
        }
        #endregion

        #region Modifiers
        /// <summary>
        /// The batch is rebuilt as a new dictionary and lists holding Clone() of each non-null
        /// modifier, so each add gives Stats a distinct instance. If nothing remains after cloning,
        /// nothing is added or tracked. An already tracked key instance is reused so both
        /// dictionaries share one key object. Example: two adds of one item from one source leave a
        /// list of two batches.
        /// </summary>
        private void AddStatModifiers(POBItemDataSO itemData, object source)
        {
            if (stats == null) return;

            var modifiers = CloneStatModifierBatch(itemData.StatModifiers);
            if (!HasStatModifiers(modifiers))
            {
                return;
            }

            var key = new StatModifierSourceKey(source, itemData);
            if (TryGetTrackedStatModifierSourceKey(source, key, out var trackedKey))
            {
                key = trackedKey;
            }

            if (!statModifierBatchesByKey.TryGetValue(key, out var modifierBatches))
            {
                modifierBatches = new List<Dictionary<StatType, List<StatModifier>>>();
                statModifierBatchesByKey[key] = modifierBatches;
            }

            stats.AddStatModifier(modifiers, source);
            modifierBatches.Add(modifiers);
            TrackStatModifierSourceKey(source, key);
        }

        /// <summary>
        /// Removes only the most recent batch and passes that same instance to Stats; after two
        /// adds and one removal, one batch stays and the key stays tracked. A key with a missing or
        /// empty list is just untracked.
        /// </summary>
        private void RemoveStatModifiers(POBItemDataSO itemData, object source)
        {
            var key = new StatModifierSourceKey(source, itemData);
            if (!TryGetTrackedStatModifierSourceKey(source, key, out var trackedKey))
            {
                return;
            }

            if (!statModifierBatchesByKey.TryGetValue(trackedKey, out var modifierBatches) || modifierBatches.Count == 0)
            {
                statModifierBatchesByKey.Remove(trackedKey);
                UntrackStatModifierSourceKey(source, trackedKey);
                return;
            }

            int lastIndex = modifierBatches.Count - 1;
            var modifiers = modifierBatches[lastIndex];
            stats?.RemoveStatModifier(modifiers, source);
            modifierBatches.RemoveAt(lastIndex);
            if (modifierBatches.Count == 0)
            {
                statModifierBatchesByKey.Remove(trackedKey);
                UntrackStatModifierSourceKey(source, trackedKey);
            }
        }

        /// <summary>
        /// Sends every stored batch under every key of this source to Stats, then drops the
        /// source's key set.
        /// </summary>
        private void RemoveAllStatModifiersFromSource(object source)
        {
            if (source == null || !statModifierKeysBySource.TryGetValue(source, out var keys))
            {
                return;
            }

            if (stats != null)
            {
                foreach (var key in keys)
                {
                    if (!statModifierBatchesByKey.TryGetValue(key, out var modifierBatches))
                    {
                        continue;
                    }

                    foreach (var modifiers in modifierBatches)
                    {
                        stats.RemoveStatModifier(modifiers, source);
                    }

                    statModifierBatchesByKey.Remove(key);
                }
            }

            statModifierKeysBySource.Remove(source);
        }
        #endregion

        #region Player Params
        /// <summary>
        /// Skipped when the item has no parameter modifiers or the core has no PlayerInventory, in
        /// which case nothing is tracked.
        /// </summary>
        private void AddPlayerParams(POBItemDataSO itemData, object source)
        {
            var modifiers = itemData.PlayerParamModifiers;
            if (modifiers == null || modifiers.Count <= 0)
            {
                return;
            }

            var playerParams = GetPlayerParams();
            if (playerParams == null)
            {
                return;
            }

            var key = new PlayerParamSourceKey(source, itemData);
            if (TryGetTrackedPlayerParamSourceKey(source, key, out var trackedKey))
            {
                key = trackedKey;
            }

            if (!playerParamContributionTokensByKey.TryGetValue(key, out var contributionTokens))
            {
                contributionTokens = new List<object>();
                playerParamContributionTokensByKey[key] = contributionTokens;
            }

            // A fresh token per call lets a later single removal take back exactly this call's
            // modifiers.
            var contributionToken = new PlayerParamContributionToken();
            playerParams.AddModifiers(contributionToken, itemData.PlayerParamModifiers);
            contributionTokens.Add(contributionToken);
            TrackPlayerParamSourceKey(source, key, itemData.PlayerParamModifiers);
        }

        /// <summary>
        /// Pops the latest token and removes everything the collection holds under it, so stacked
        /// adds are undone one at a time.
        /// </summary>
        private void RemovePlayerParams(POBItemDataSO itemData, object source)
        {
            var key = new PlayerParamSourceKey(source, itemData);
            if (!TryGetTrackedPlayerParamSourceKey(source, key, out var trackedKey))
            {
                return;
            }

            if (!playerParamContributionTokensByKey.TryGetValue(trackedKey, out var contributionTokens)
                || contributionTokens.Count == 0)
            {
                playerParamContributionTokensByKey.Remove(trackedKey);
                UntrackPlayerParamSourceKey(source, trackedKey);
                return;
            }

            int lastIndex = contributionTokens.Count - 1;
            var contributionToken = contributionTokens[lastIndex];
            GetPlayerParams()?.RemoveAllFromSource(contributionToken);
            contributionTokens.RemoveAt(lastIndex);
            if (contributionTokens.Count == 0)
            {
                playerParamContributionTokensByKey.Remove(trackedKey);
                UntrackPlayerParamSourceKey(source, trackedKey);
            }
        }

        private void RemoveAllPlayerParamsFromSource(object source)
        {
            if (source == null || !playerParamKeysBySource.TryGetValue(source, out var keys))
            {
                return;
            }

            var playerParams = GetPlayerParams();
            // All token removals are grouped in one change batch; a null collection gives a null
            // disposable, which using allows.
            using (playerParams?.BeginChangeBatch())
            {
                foreach (var key in keys)
                {
                    if (!playerParamContributionTokensByKey.TryGetValue(key, out var contributionTokens))
                    {
                        continue;
                    }

                    if (playerParams != null)
                    {
                        foreach (var contributionToken in contributionTokens)
                        {
                            playerParams.RemoveAllFromSource(contributionToken);
                        }
                    }

                    playerParamContributionTokensByKey.Remove(key);
                }
            }

            playerParamKeysBySource.Remove(source);
        }

        /// <summary>
        /// Null sources are never tracked.
        /// </summary>
        private void TrackStatModifierSourceKey(object source, StatModifierSourceKey key)
        {
            if (source == null)
            {
                return;
            }

            if (!statModifierKeysBySource.TryGetValue(source, out var keys))
            {
                keys = new HashSet<StatModifierSourceKey>();
                statModifierKeysBySource[source] = keys;
            }

            keys.Add(key);
        }

        private void UntrackStatModifierSourceKey(object source, StatModifierSourceKey key)
        {
            if (source == null || !statModifierKeysBySource.TryGetValue(source, out var keys))
            {
                return;
            }

            keys.Remove(key);
            if (keys.Count == 0)
            {
                statModifierKeysBySource.Remove(source);
            }
        }

        /// <summary>
        /// Scans the source's set and returns the stored instance equal to key, so callers reuse it
        /// instead of the new key they built.
        /// </summary>
        private bool TryGetTrackedStatModifierSourceKey(object source,
            StatModifierSourceKey key,
            out StatModifierSourceKey trackedKey)
        {
            trackedKey = null;
            if (source == null || !statModifierKeysBySource.TryGetValue(source, out var keys))
            {
                return false;
            }

            foreach (var candidate in keys)
            {
                if (!candidate.Equals(key))
                {
                    continue;
                }

                trackedKey = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An empty modifier list untracks the key instead of adding it.
        /// </summary>
        private void TrackPlayerParamSourceKey(object source,
            PlayerParamSourceKey key,
            IReadOnlyCollection<PlayerParamModifier> modifiers)
        {
            if (source == null)
            {
                return;
            }

            if (modifiers == null || modifiers.Count <= 0)
            {
                UntrackPlayerParamSourceKey(source, key);
                return;
            }

            if (!playerParamKeysBySource.TryGetValue(source, out var keys))
            {
                keys = new HashSet<PlayerParamSourceKey>();
                playerParamKeysBySource[source] = keys;
            }

            keys.Add(key);
        }

        private void UntrackPlayerParamSourceKey(object source, PlayerParamSourceKey key)
        {
            if (source == null || !playerParamKeysBySource.TryGetValue(source, out var keys))
            {
                return;
            }

            keys.Remove(key);
            if (keys.Count == 0)
            {
                playerParamKeysBySource.Remove(source);
            }
        }

        private bool TryGetTrackedPlayerParamSourceKey(object source,
            PlayerParamSourceKey key,
            out PlayerParamSourceKey trackedKey)
        {
            trackedKey = null;
            if (source == null || !playerParamKeysBySource.TryGetValue(source, out var keys))
            {
                return false;
            }

            foreach (var candidate in keys)
            {
                if (!candidate.Equals(key))
                {
                    continue;
                }

                trackedKey = candidate;
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Uses the runtime identity hash, ignoring any overridden GetHashCode; null hashes to 0.
        /// </summary>
        private static int GetReferenceHashCode(object obj)
        {
            return obj != null ? RuntimeHelpers.GetHashCode(obj) : 0;
        }

        /// <summary>
        /// Drops null modifiers and lists left empty, so the result is empty when there is nothing
        /// to apply.
        /// </summary>
        private static Dictionary<StatType, List<StatModifier>> CloneStatModifierBatch(
            Dictionary<StatType, List<StatModifier>> modifiers)
        {
            var clone = new Dictionary<StatType, List<StatModifier>>();
            if (modifiers == null || modifiers.Count == 0)
            {
                return clone;
            }

            foreach (var pair in modifiers)
            {
                if (pair.Value == null || pair.Value.Count == 0)
                {
                    continue;
                }

                var modifierClones = new List<StatModifier>();
                foreach (var modifier in pair.Value)
                {
                    if (modifier != null)
                    {
                        modifierClones.Add(modifier.Clone());
                    }
                }

                if (modifierClones.Count > 0)
                {
                    clone[pair.Key] = modifierClones;
                }
            }

            return clone;
        }

        /// <summary>
        /// True when at least one stat type has a non-empty list.
        /// </summary>
        private static bool HasStatModifiers(Dictionary<StatType, List<StatModifier>> modifiers)
        {
            if (modifiers == null || modifiers.Count == 0)
            {
                return false;
            }

            foreach (var pair in modifiers)
            {
                var values = pair.Value;
                if (values != null && values.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares by reference and hashes by identity so dictionaries keyed by source ignore
        /// value equality.
        /// </summary>
        private sealed class ReferenceIdentityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceIdentityComparer Instance = new ReferenceIdentityComparer();

            public bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return GetReferenceHashCode(obj);
            }
        }

        /// <summary>
        /// Equal only when both the source and the item are the same instances; the hash uses
        /// identity hashes of both to match.
        /// </summary>
        private sealed class StatModifierSourceKey : IEquatable<StatModifierSourceKey>
        {
            private readonly object source;
            private readonly POBItemDataSO itemData;

            public StatModifierSourceKey(object source, POBItemDataSO itemData)
            {
                this.source = source;
                this.itemData = itemData;
            }

            public bool Equals(StatModifierSourceKey other)
            {
                return ReferenceEquals(source, other.source)
                       && ReferenceEquals(itemData, other.itemData);
            }

            public override bool Equals(object obj)
            {
                return obj is StatModifierSourceKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(GetReferenceHashCode(source), GetReferenceHashCode(itemData));
            }

        }

        private sealed class PlayerParamSourceKey : IEquatable<PlayerParamSourceKey>
        {
            private readonly object source;
            private readonly POBItemDataSO itemData;

            public PlayerParamSourceKey(object source, POBItemDataSO itemData)
            {
                this.source = source;
                this.itemData = itemData;
            }

            public bool Equals(PlayerParamSourceKey other)
            {
                return ReferenceEquals(source, other.source)
                       && ReferenceEquals(itemData, other.itemData);
            }

            public override bool Equals(object obj)
            {
                return obj is PlayerParamSourceKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(GetReferenceHashCode(source), GetReferenceHashCode(itemData));
            }
        }

        /// <summary>
        /// Has no members; only its identity matters, as a distinct source for one contribution.
        /// </summary>
        private sealed class PlayerParamContributionToken
        {
        }
    }
}
