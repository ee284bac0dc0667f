/*
 * Holds one weapon's runtime state on top of a shared WeaponDataSO: random affix instances, an
 * enhancement level with randomly rolled stat modifiers, applied forges, extra abilities, a
 * weekly-tower flag and the last mutation reason. Affixes and forges are drawn from
 * WeaponModDataProvider's loaded pools for the weapon's series. Each draw keeps only entries
 * compatible with the current WeaponData, skips ones already held, and uses RngUtility.AffixRng.
 * Enhancement rolls use weaponConfig.EnhanceStatRules with RngUtility.EnhancementRng. SetData must
 * come first, because the selection, rolling and text methods return empty, null or nothing while
 * WeaponData is unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DALROVO.ItemData;
using DALROVO.POBUtilities;
using DALROVO.Weapons;
using UnityEngine;
using StatTypeCatalog = global::StatType;
namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Marked Serializable so Unity can store the SerializeField members, including the
    /// auto-property backing fields exposed through the field: target.
    /// </summary>
    [Serializable]
    public class WeaponStatus
    {
        #region Properties and Data
        /// <summary>武器 ID（用于保存/读取，优先取 weaponData.ID）</summary>
        [SerializeField] private string weaponId;

        /// <summary>
        /// A shared asset reference. Clone and the copy constructor pass the same reference along
        /// instead of duplicating it.
        /// </summary>
        [field: SerializeField] public WeaponDataSO WeaponData { get; private set; }
        [field: SerializeField] public List<AffixInstance> RuntimeRandomAffixes { get; private set; }
        /// <summary>
        /// Sets both the affix cap through weaponConfig.GetMaxAffixCount and the level passed to
        /// WeaponData display and info text.
        /// </summary>
        [field: SerializeField] public int EnhancementLevel { get; private set; }
        [field: SerializeField] public bool WeeklyTowerOnly { get; private set; }
        [field: SerializeField] public List<WeaponForgeDataSO> AppliedForges { get; private set; }
        /// <summary>临时额外技能。</summary>
        [field: SerializeField] public List<POBItemDataSO> ExtraAbilities { get; private set; }
        /// <summary>武器最近一次变更原因。</summary>
        public WeaponMutationReason MutationReason { get; private set; }
        /// <summary>
        /// Has no SerializeField, and Unity's serializer does not handle Dictionary, so these rolls
        /// live only in memory. Each key is a stat type, and every roll adds one modifier to that
        /// stat's list.
        /// </summary>
        public Dictionary<StatTypeCatalog, List<ModifierSystem.StatModifier>> EnhanceMods { get; private set; } = new Dictionary<StatTypeCatalog, List<ModifierSystem.StatModifier>>();
        /// <summary>
        /// The getter has a side effect: if the stored ID is blank and WeaponData exists, it writes
        /// WeaponData.ID into weaponId and returns it. With no WeaponData, it returns the stored
        /// value, which may be null or blank.
        /// </summary>
        public string WeaponId => string.IsNullOrWhiteSpace(weaponId) && WeaponData ? weaponId = WeaponData.ID : weaponId;

        /// <summary>
        /// Read anew on every access. It supplies the per-rarity AffixesRange and the
        /// AffixesRarityWeight used when rolling affixes.
        /// </summary>
        private static SelectorConfig selectorConfig => ConfigInitSingleton<SelectorConfig>.Current;
        /// <summary>武器相关配置（增幅池等），通过统一入口获取。</summary>
        private static WeaponConfig weaponConfig => POBAssets.WeaponConfig;
        #endregion

        #region Constructors and Clone

        /// <summary>
        /// EnhanceMods already comes from its property initializer, so only the three lists need
        /// creating here. WeaponData stays null until SetData is called.
        /// </summary>
        public WeaponStatus()
        {
            RuntimeRandomAffixes = new List<AffixInstance>();
            AppliedForges = new List<WeaponForgeDataSO>();
            ExtraAbilities = new List<POBItemDataSO>();
        }

        /// <summary>
        /// 克隆：ScriptableObject 引用共享，列表与词条实例重新创建。
        /// </summary>
        public WeaponStatus Clone()
        {
            return new WeaponStatus(this);
        }

        /// <summary>
        /// A null source gives an empty status with no WeaponData or ID, matching a freshly
        /// constructed instance.
        /// </summary>
        public WeaponStatus(WeaponStatus weaponStatus)
        {
            if (weaponStatus == null)
            {
                RuntimeRandomAffixes = new List<AffixInstance>();
                EnhancementLevel = 0;
                EnhanceMods = new Dictionary<StatTypeCatalog, List<ModifierSystem.StatModifier>>();
                AppliedForges = new List<WeaponForgeDataSO>();
                ExtraAbilities = new List<POBItemDataSO>();
                return;
            }
            WeaponData = weaponStatus.WeaponData;
            // Reads the WeaponId property rather than the field, so a blank source ID is filled
            // from the source's WeaponData, and that value is also written back into the source.
            weaponId = weaponStatus.WeaponId;
            // Entries that evaluate false are dropped. Each remaining affix is rebuilt from its
            // Data alone, so the copy holds new instances built on the same affix assets.
            RuntimeRandomAffixes = weaponStatus.RuntimeRandomAffixes?.Where(a => a).Select(a => new AffixInstance(a.Data)).ToList() ?? new List<AffixInstance>();
            EnhancementLevel = weaponStatus.EnhancementLevel;
            WeeklyTowerOnly = weaponStatus.WeeklyTowerOnly;
            // The new list still points at the same forge assets, but adding or removing forges on
            // the copy leaves the source's list unchanged.
            AppliedForges = weaponStatus.AppliedForges?.Where(f => f).ToList() ?? new List<WeaponForgeDataSO>();
            ExtraAbilities = weaponStatus.ExtraAbilities?.Where(a => a != null).ToList() ?? new List<POBItemDataSO>();

            // Builds a new dictionary and a new list per stat, so later rolls on the copy do not
            // add to the source's lists.
            if (weaponStatus.EnhanceMods != null)
            {
                EnhanceMods = new Dictionary<StatTypeCatalog, List<ModifierSystem.StatModifier>>();
                foreach (var kvp in weaponStatus.EnhanceMods)
                {
                    EnhanceMods[kvp.Key] = new List<ModifierSystem.StatModifier>(kvp.Value);
                }
            }
            else
            {
                EnhanceMods = new Dictionary<StatTypeCatalog, List<ModifierSystem.StatModifier>>();
            }
            MutationReason = weaponStatus.MutationReason;
        }
        #endregion

        #region weapon data & affix set
        /// <summary>
        /// Passing null clears WeaponData but keeps the previous weaponId, because the ID is only
        /// overwritten when the asset exists.
        /// </summary>
        public void SetData(WeaponDataSO weaponData)
        {
            WeaponData = weaponData;
            if (weaponData) weaponId = weaponData.ID;
        }

        /// <summary>将该武器限制为只能在每周塔中使用。</summary>
        public void RestrictToWeeklyTower()
        {
            WeeklyTowerOnly = true;
        }

        /// <summary>读档恢复时仅从 JSON 设置武器 ID，避免在 ScriptableObject 反序列化阶段读取 weaponData.ID 导致空引用。</summary>
        internal void SetWeaponIdForRestore(string id)
        {
            // A blank ID is ignored and the current value is kept.
            if (!string.IsNullOrWhiteSpace(id)) weaponId = id;
        }

        public void SetMutationReason(WeaponMutationReason reason)
        {
            MutationReason = reason;
        }

        public void SetExtraAbilities(IEnumerable<POBItemDataSO> abilities)
        {
            // Null entries are removed, and a null argument becomes an empty list.
            ExtraAbilities = abilities?.Where(a => a != null).ToList() ?? new List<POBItemDataSO>();
        }

        public void ResetEnhancement()
        {
            EnhancementLevel = 0;
            // Clearing the dictionary rather than replacing it leaves the same instance in place.
            EnhanceMods.Clear();
            // AppliedForges 不在此重置
        }

        /// <summary>
        /// Raises the level first and then rolls one stat per added level, so level 3 makes three
        /// AddRandomEnhanceStat calls. A roll can bail out, for example with no WeaponData or no
        /// candidates, and the level still rises. A level of zero or less changes the number
        /// without rolling anything.
        /// </summary>
        public void AddEnhancementLevel(int level = 1)
        {
            EnhancementLevel += level;
            for (var i = 0; i < level; i++)
            {
                AddRandomEnhanceStat();
            }
        }

        /// <summary>
        /// Sets only the number and leaves EnhanceMods untouched, so the level and the count of
        /// rolled modifiers can differ afterward.
        /// </summary>
        public void SetEnhancementLevel(int enhancementLevel)
        {
            EnhancementLevel = enhancementLevel;
        }
        #endregion

        #region forges 方法

        /// <summary>向武器添加一个锻造激素</summary>
        public void AddForge(WeaponForgeDataSO forge)
        {
            if (AppliedForges == null) AppliedForges = new List<WeaponForgeDataSO>();
            // Appends without checking for null, duplicates, compatibility or a count limit.
            AppliedForges.Add(forge);
        }

        /// <summary>从所有 Loaded 锻造 SO 中随机选取指定数量（排除已有）</summary>
        public List<WeaponForgeDataSO> SelectForges(int count)
        {
            // Samples without replacement, removing each pick from the pool, so the result never
            // repeats and is shorter than count when the pool runs out. For example, 3 candidates
            // and count 5 give 3 forges.
            var rng = RngUtility.AffixRng;
            if (!WeaponData) return new List<WeaponForgeDataSO>();
            var existingForges = AppliedForges ?? new List<WeaponForgeDataSO>();
            // Except removes forges already applied and also collapses duplicates within the
            // provider's list.
            var availableForges = WeaponModDataProvider.GetLoadedForgesForSeries(WeaponData.WeaponSeries)
                .Where(f => f && IsCompatibleWithCurrentWeaponSeries(f))
                .Except(existingForges).ToList();
            var selected = new List<WeaponForgeDataSO>();

            for (var i = 0; i < count; i++)
            {
                if (availableForges.Count == 0) break;
                var index = rng.Next(availableForges.Count);
                selected.Add(availableForges[index]);
                availableForges.RemoveAt(index);
            }
            return selected;
        }

        /// <summary>直接设置武器锻造激素列表（从存档恢复）</summary>
        public void SetForges(List<WeaponForgeDataSO> forges)
        {
            // Drops entries that evaluate false, and a null argument becomes an empty list.
            AppliedForges = forges?.Where(f => f).ToList() ?? new List<WeaponForgeDataSO>();
        }

        /// <summary>保留兼容的锻造激素，重新生成补足至原始数量</summary>
        public void RetainAndReplenishForges(int originalCount)
        {
            if (AppliedForges == null) AppliedForges = new List<WeaponForgeDataSO>();
            // Only entries that evaluate true and fail the series check are removed. The rest,
            // including ones that evaluate false, still count toward the total.
            AppliedForges.RemoveAll(f => f && !IsCompatibleWithCurrentWeaponSeries(f));

            // 补足至原始数量
            var remaining = originalCount - AppliedForges.Count;
            // For example, originalCount 4 with one incompatible forge removed leaves 3, so one
            // new forge is requested. SelectForges may return none if the pool is exhausted.
            if (remaining > 0)
            {
                var forges = SelectForges(remaining);
                AppliedForges.AddRange(forges);
            }
        }

        /// <summary>检查是否还有可用锻造激素</summary>
        public bool HasAvailableForges()
        {
            if (!WeaponData) return false;
            var existingIDs = AppliedForges?.Where(forge => forge)
                .Select(forge => forge.ID);
            existingIDs ??= Enumerable.Empty<string>();
            // Passes the IDs of held forges to the provider, which decides whether any candidate
            // remains for this series.
            return WeaponModDataProvider.HasForgeCandidate(WeaponData.WeaponSeries, existingIDs);
        }

        #endregion

        #region affixes 方法

        /// <summary>直接设置词条实例列表（从存档恢复）</summary>
        public void SetAffixes(List<AffixInstance> affixes)
        {
            // Keeps the given instances as they are, apart from dropping those that evaluate
            // false.
            RuntimeRandomAffixes = affixes?.Where(a => a).ToList() ?? new List<AffixInstance>();
        }

        public void SetAffixes(List<AffixesDataSO> affixes)
        {
            // Wraps each affix asset that evaluates true in a new AffixInstance.
            RuntimeRandomAffixes = affixes?.Where(a => a).Select(a => new AffixInstance(a)).ToList() ?? new List<AffixInstance>();
        }

        /// <summary>向武器添加一个词条（保存为词条实例）</summary>
        public void AddAffix(AffixesDataSO affix)
        {
            // Unlike AddAffixes, this ignores the slot cap and does not check for duplicates or
            // compatibility.
            if (!affix) return;
            if (RuntimeRandomAffixes == null) RuntimeRandomAffixes = new List<AffixInstance>();
            RuntimeRandomAffixes.Add(new AffixInstance(affix));
        }

        /// <summary>向武器添加最多 count 个随机词条（不超过剩余词条槽位）</summary>
        public void AddAffixes(int count)
        {
            if (RuntimeRandomAffixes == null) RuntimeRandomAffixes = new List<AffixInstance>();
            // Caps the request by the free slots. For example, a max of 4 with 3 held and count 2
            // adds at most 1. Without a resolvable max, no slots are free and nothing is added.
            var toAdd = Mathf.Min(count, GetRemainingAffixSlots());
            if (toAdd <= 0) return;
            var list = SelectAffixes(toAdd);
            RuntimeRandomAffixes.AddRange(list.Select(a => new AffixInstance(a)));
        }

        /// <summary>按当前等级的词条上限裁剪词条数量。</summary>
        public void TrimAffixesToMax()
        {
            if (RuntimeRandomAffixes == null) RuntimeRandomAffixes = new List<AffixInstance>();
            if (!TryGetMaxAffixCount(out var max)) return;
            // Drops entries that evaluate false, then keeps the first max entries in list order.
            // If the max cannot be resolved, the list is left unchanged.
            RuntimeRandomAffixes = RuntimeRandomAffixes.Where(a => a).Take(max).ToList();
        }

        private int GetRemainingAffixSlots()
        {
            if (!TryGetMaxAffixCount(out var max)) return 0;
            // Clamped at zero, so a weapon holding more affixes than its cap reports no free slots
            // instead of a negative number.
            return Mathf.Max(0, max - RuntimeRandomAffixes.Count);
        }

        private bool TryGetMaxAffixCount(out int max)
        {
            max = 0;
            if (!WeaponData || weaponConfig == null) return false;
            if (selectorConfig?.AffixesRange == null) return false;
            // Requires an AffixesRange entry for the rarity as a gate, even though the max itself
            // comes from weaponConfig using the rarity and the current enhancement level.
            if (!selectorConfig.AffixesRange.ContainsKey(WeaponData.Rarity)) return false;
            max = weaponConfig.GetMaxAffixCount(WeaponData.Rarity, EnhancementLevel);
            return true;
        }

        public List<AffixesDataSO> SelectAffixes(int count)
        {
            var rng = RngUtility.AffixRng;
            if (!WeaponData) return new List<AffixesDataSO>();
            // Expects RuntimeRandomAffixes to be non-null. The callers in this class create it
            // before calling.
            var existingAffixes = RuntimeRandomAffixes.Where(a => a).Select(a => a.Data).ToList();
            var availableAffixes = WeaponModDataProvider.GetLoadedAffixesForSeries(WeaponData.WeaponSeries)
                .Except(existingAffixes).ToList();
            var selected = new List<AffixesDataSO>();

            for (var i = 0; i < count; i++)
            {
                if (availableAffixes.Count == 0) break;

                // Each pass rolls a rarity by weight, then picks uniformly among remaining affixes
                // of that rarity that fit the weapon. If that rarity has no candidates, the pass
                // is used up without a pick, so count 2 can return one or zero affixes even when
                // the pool is not empty.
                var selectedRarity = RandomHelper.SelectRarity(
                    selectorConfig.AffixesRarityWeight,
                    rng);

                var candidates = availableAffixes
                    .Where(a => a && a.Rarity == selectedRarity && IsCompatibleWithCurrentWeaponSeries(a))
                    .ToList();

                if (candidates.Count == 0) continue;

                var index = rng.Next(candidates.Count);
                var affix = candidates[index];

                if (affix)
                {
                    selected.Add(affix);
                    // Removing the pick from the pool prevents the same affix being chosen twice
                    // in one call.
                    availableAffixes.Remove(affix);
                }
            }
            return selected;
        }

        /// <summary>
        /// Rerolls affixes. With keepAffixes false, every current affix is discarded. With true,
        /// incompatible affixes and forges are removed and the list is trimmed to the cap. Then the
        /// method tops the list up toward a rolled total.
        /// </summary>
        public void GetRandomAffixes(bool keepAffixes)
        {
            if (!WeaponData)
            {
                Debug.LogWarning("Weapon null");
                return;
            }

            var rng = RngUtility.AffixRng;

            if (RuntimeRandomAffixes == null) RuntimeRandomAffixes = new List<AffixInstance>();
            if (!keepAffixes) RuntimeRandomAffixes.Clear();
            else
            {
                // Removes incompatible forges as well as incompatible affixes.
                FilterRetainedEffectsByWeaponSeries();
                TrimAffixesToMax();
            }

            // Indexes AffixesRange directly, so the rarity must have an entry. TryGetMaxAffixCount
            // checks for one first, but this line does not.
            var range = selectorConfig.AffixesRange[WeaponData.Rarity];
            // Rolls a target total through RandomHelper.NextInt with an upper bound of Max + 1 and
            // subtracts what is already held. For example, a target of 3 with 2 kept affixes asks
            // for 1 more. A target below the kept count adds nothing and removes nothing.
            var toAdd = RandomHelper.NextInt(rng, range.Min, range.Max + 1) - RuntimeRandomAffixes.Count;
            if (toAdd > 0)
            {
                var list = SelectAffixes(toAdd);
                RuntimeRandomAffixes.AddRange(list.Select(a => new AffixInstance(a)));
            }
        }

        private void FilterRetainedEffectsByWeaponSeries()
        {
            // Entries that evaluate false are not removed by this filter.
            RuntimeRandomAffixes.RemoveAll(a => a && !IsCompatibleWithCurrentWeaponSeries(a.Data));
            AppliedForges?.RemoveAll(f => f && !IsCompatibleWithCurrentWeaponSeries(f));
        }

        public bool IsCompatibleWithCurrentWeaponSeries(AffixesDataSO affix)
        {
            // False when either object is missing. Otherwise the affix's AppliesToWeapon decides.
            return affix && WeaponData && affix.AppliesToWeapon(WeaponData);
        }

        public bool IsCompatibleWithCurrentWeaponSeries(WeaponForgeDataSO forge)
        {
            // Same rule as the affix overload, applied to forges.
            return forge && WeaponData && forge.AppliesToWeapon(WeaponData);
        }

        /// <summary>从基于EnhanceStatRule的唯一修改池中随机添加一个强化属性</summary>
        private void AddRandomEnhanceStat()
        {
            if (!WeaponData)
            {
                Debug.LogWarning("AddRandomEnhanceStat: WeaponData is null");
                return;
            }

            var rules = weaponConfig.EnhanceStatRules;
            if (rules == null || rules.Count == 0) return;

            // 武器系列 -> 强化属性过滤
            HashSet<StatTypeCatalog> allowedStats = null;
            // The series filter applies only when this series has a non-empty stat set. Otherwise
            // every rule is eligible.
            if (weaponConfig.SeriesEnhanceFilter != null &&
                weaponConfig.SeriesEnhanceFilter.TryGetValue(WeaponData.WeaponSeries, out var seriesStats) &&
                seriesStats != null && seriesStats.Count > 0)
            {
                allowedStats = new HashSet<StatTypeCatalog>(seriesStats);
            }

            // 过滤有效候选
            var candidates = new List<EnhanceStatRule>();
            foreach (var rule in rules)
            {
                // Rules with zero or negative weight can never be picked.
                if (rule == null || rule.Weight <= 0) continue;
                if (allowedStats == null || allowedStats.Contains(rule.StatType))
                {
                    candidates.Add(rule);
                }
            }

            if (candidates.Count == 0)
            {
                Debug.LogWarning("AddRandomEnhanceStat: no valid EnhanceStatRule candidates.");
                return;
            }

            // 按权重随机选择一个规则
            var rng = RngUtility.EnhancementRng;
            // Picks one rule in proportion to its Weight from the filtered candidates.
            var selectedRule = RandomHelper.SelectRandom(candidates, r => r.Weight, rng);
            if (selectedRule == null) return;

            // 从规则指定的值区间随机生成数值
            var min = selectedRule.ValueRange.Min;
            var max = selectedRule.ValueRange.Max + 1; // Next 是左闭右开
            // After the +1, this is true only when Max is below Min. For example, a range of 5 to
            // 10 becomes Next(5, 11), which yields 5 through 10.
            if (min >= max)
            {
                Debug.LogWarning($"EnhanceStatRule {selectedRule.StatType} ValueRange invalid: [{min},{max})");
                return;
            }

            var rawValue = rng.Next(min, max);
            // Percentage rules are scaled down, so a raw roll of 15 is stored as 0.15.
            var value = selectedRule.IsPercentage ? rawValue / 100f : rawValue;

            // 写入运行时修改器
            if (!EnhanceMods.TryGetValue(selectedRule.StatType, out var modList))
            {
                // A stat's list is created on its first roll.
                modList = new List<ModifierSystem.StatModifier>();
                EnhanceMods[selectedRule.StatType] = modList;
            }
            // Repeated rolls of the same stat stack as separate modifiers rather than merging into
            // one.
            modList.Add(new ModifierSystem.StatModifier(value, selectedRule.ModType));
        }


        #endregion

        public string GetWeaponDisplayName()
        {
            // Returns null rather than an empty string when no weapon is set. The other text
            // methods do the same.
            if (!WeaponData) return null;
            return WeaponData.GetDisplayName(EnhancementLevel);
        }

        /// <summary>获取武器属性文本；mod=true 时不含词条；includeName=true 为「名称 + 等级 属性文本」，columns 与 UI 属性列数一致；includeForges 控制是否包含锻造激素文本</summary>
        public string GetWeaponStatusText(bool mod = false, bool includeDescription = true, bool includeName = true, bool includeForges = true, int columns = 1)
        {
            if (!WeaponData) return null;
            // The base info is appended as-is. Affix and forge lines follow it through AppendLine,
            // so each of those ends with a newline.
            var statusText = WeaponData.GetInfo(EnhancementLevel, EnhanceMods, true, includeDescription, includeName, columns);
            var sb = new System.Text.StringBuilder();
            sb.Append(statusText);

            // mod only suppresses affix lines. Whether forge lines appear depends on includeForges
            // alone.
            if (!mod)
            {
                // 属性词条独立成行
                if (RuntimeRandomAffixes != null && RuntimeRandomAffixes.Count > 0)
                {
                    foreach (var a in RuntimeRandomAffixes.Where(a => a))
                        sb.AppendLine(LocalizationUtilities.GetAffixesText(a.Data));
                }
            }

            // 锻造激素独立成行
            if (includeForges && AppliedForges != null && AppliedForges.Count > 0)
            {
                foreach (var forge in AppliedForges.Where(f => f))
                {
                    var forgeText = forge.GetForgeText(true);
                    // Forges whose text is empty add no blank line.
                    if (!string.IsNullOrEmpty(forgeText)) sb.AppendLine(forgeText);
                }
            }

            return sb.ToString();
        }

        public string GetWeaponDescriptionText()
        {
            if (!WeaponData) return null;
            return WeaponData.GetDescription();
        }

        /// <summary>
        /// 获取武器基础文本（WeaponDataSO 自身的属性与强化修正，不含词条与锻造激素）
        /// </summary>
        public string GetWeaponBaseText()
        {
            if (!WeaponData) return null;
            // Uses fixed options, including two columns, and never adds affix or forge lines.
            return WeaponData.GetInfo(EnhancementLevel, EnhanceMods, false, true, true, 2);
        }

        public Dictionary<global::ResourceType, int> FinalTransformPrice(Core core)
        {
            // Uses WeaponData without a null check, so a weapon must be set before calling.
            return ExtensionMethods.CalculatePrice(core, WeaponData.TransformResources, false, true);
        }

        public Dictionary<global::ResourceType, int> FinalUpgradePrice(Core core)
        {
            // Same pricing call as the transform price, fed with the weapon's upgrade resources
            // instead.
            return ExtensionMethods.CalculatePrice(core, WeaponData.UpgradeResources, false, true);
        }
    }
}
