/*
 * Converts a weapon's runtime state to and from a save record that holds only IDs and a few
 * numbers. ToSerializable copies the weapon ID, enhancement level and weekly-tower flag, collects
 * the IDs of affixes, forges and extra abilities, and flattens the per-stat enhancement modifiers
 * into one list of records. FromSerializable resolves the weapon asset first, then restores
 * affixes, enhancement modifiers, forges and extra abilities. If the ID is empty or the weapon
 * cannot be resolved, it returns a status with at most the ID and tower flag set, and IDs that no
 * longer resolve are dropped silently.
 */
using System.Linq;
using DALROVO.ModifierSystem;
using DALROVO.Weapons;
using DALROVO.ItemData;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    public static class WeaponStatusSerialization
    {
        /// <summary>
        /// 将运行时 WeaponStatus 导出为可序列化形态（只存 ID + 副本标记，不存 SO）。
        /// </summary>
        public static SerializableWeaponDataStatus ToSerializable(WeaponStatus status)
        {
            var data = new SerializableWeaponDataStatus
            {
                WeaponID         = status?.WeaponId,
                EnhancementLevel = status.EnhancementLevel,
                WeeklyTowerOnly  = status.WeeklyTowerOnly,
            };

            if (status.RuntimeRandomAffixes != null)
            {
                foreach (var affix in status.RuntimeRandomAffixes)
                {
                    // Null entries in each collection are skipped, so the saved lists hold only
                    // IDs of present assets.
                    if (affix) data.AffixesIDs.Add(affix.Data.ID);
                }
            }

            if (status.EnhanceMods != null)
            {
                foreach (var (stat, mods) in status.EnhanceMods)
                {
                    if (mods == null) continue;
                    foreach (var mod in mods)
                    {
                        if (mod == null) continue;
                        // Each modifier becomes a record carrying its own stat type, which
                        // flattens the dictionary of lists into one list.
                        data.EnhanceMods.Add(new SerializableStatModifier(stat, mod.ModType, mod.Value, mod.Order));
                    }
                }
            }

            if (status.AppliedForges != null)
            {
                foreach (var forge in status.AppliedForges)
                {
                    if (forge) data.ForgeIDs.Add(forge.ID);
                }
            }

            if (status.ExtraAbilities != null)
            {
                foreach (var a in status.ExtraAbilities)
                {
                    if (a) data.ExtraAbilityIDs.Add(a.ID);
                }
            }

            return data;
        }

        /// <summary>
        /// 根据可序列化档案恢复运行时 WeaponStatus。WeaponDataSO 依次从已载入的武器 provider、
        /// WeaponConfig 中查找；词缀 / 锻造按 ID 从已载入的 Mod provider 里解析。
        /// </summary>
        public static WeaponStatus FromSerializable(SerializableWeaponDataStatus data)
            => FromSerializable(data, null);

        /// <summary>
        /// <paramref name="resolvedWeapon"/> 非空时直接使用它构造，跳过武器 SO 解析。
        /// </summary>
        internal static WeaponStatus FromSerializable(SerializableWeaponDataStatus data,
            WeaponDataSO resolvedWeapon)
        {
            var status = new WeaponStatus();
            // A missing record or an empty ID yields a bare new WeaponStatus rather than null.
            if (data == null || string.IsNullOrEmpty(data.WeaponID)) return status;

            // The ID and tower restriction are applied before resolution, so they are kept even if
            // the weapon asset is not found.
            status.SetWeaponIdForRestore(data.WeaponID);
            if (data.WeeklyTowerOnly) status.RestrictToWeeklyTower();

            // ── 武器本体：provider → WeaponConfig ──
            var weapon = resolvedWeapon;
            // Resolution order is a caller-supplied asset, then the loaded weapon provider, then
            // WeaponConfig.AllWeaponData; a lookup that succeeds with a null asset also falls
            // through.
            if (!weapon && (!WeaponDataProvider.TryGetLoaded(data.WeaponID, out weapon) || !weapon))
            {
                var cfg = POBAssets.WeaponConfig;
                if (cfg == null || !cfg.AllWeaponData.TryGetValue(data.WeaponID, out weapon) || !weapon)
                {
                    return status; // 武器没解析出来就不再继续恢复
                }
            }

            // SetData runs before the enhancement level and affixes are applied.
            status.SetData(weapon);
            status.SetEnhancementLevel(data.EnhancementLevel);

            // ── 词缀：按 ID 在已载入词条包里查 ──
            var affixes = new System.Collections.Generic.List<global::DALROVO.ItemData.AffixesDataSO>();
            if (data.AffixesIDs != null)
            {
                foreach (var id in data.AffixesIDs.Where(id => !string.IsNullOrEmpty(id)))
                {
                    WeaponModDataProvider.TryGetLoadedAffix(id, out var affix);
                    if (affix) affixes.Add(affix);
                }
            }
            // SetAffixes runs even with an empty list, whereas forges are set only when the save
            // holds IDs, and extra abilities only when at least one ID resolves.
            status.SetAffixes(affixes);

            // truncate to current cap in case save was stored with a larger slot count.
            status.TrimAffixesToMax();

            // ── 强化加成：直接灌回 EnhanceMods ──
            if (data.EnhanceMods is { Count: > 0 })
            {
                foreach (var smod in data.EnhanceMods)
                {
                    // Records are regrouped by stat type, appending to the list for that stat and
                    // creating it on first use; two records for one stat and one for another give
                    // lists of two and one.
                    if (!status.EnhanceMods.TryGetValue(smod.StatType, out var mods))
                    {
                        mods = new System.Collections.Generic.List<StatModifier>();
                        status.EnhanceMods[smod.StatType] = mods;
                    }
                    // The saved Order is passed back explicitly, so the restored modifier keeps
                    // its saved ordering.
                    var mod = new StatModifier(smod.Value, smod.ModType, smod.Order);
                    mods.Add(mod);
                }
            }

            // ── 锻造：同样按 ID 在已载入词条包里查 ──
            if (data.ForgeIDs is { Count: > 0 })
            {
                var forges = new System.Collections.Generic.List<WeaponForgeDataSO>();
                foreach (var id in data.ForgeIDs.Where(id => !string.IsNullOrEmpty(id)))
                {
                    WeaponModDataProvider.TryGetLoadedForge(id, out var forge);
                    if (forge) forges.Add(forge);
                }
                status.SetForges(forges);
            }

            // ── 附加技能：按 ID 取物品数据 ──
            if (data.ExtraAbilityIDs is { Count: > 0 })
            {
                var extras = new System.Collections.Generic.List<POBItemDataSO>();
                foreach (var id in data.ExtraAbilityIDs.Where(id => !string.IsNullOrEmpty(id)))
                {
                    var itemData = POBAssetsUtilities.GetItemData<POBItemDataSO>(id);
                    if (itemData) extras.Add(itemData);
                }

                // Extra abilities are applied only when at least one ID resolves to item data.
                if (extras.Count > 0)
                    status.SetExtraAbilities(extras);
            }

            return status;
        }
    }

    /// <summary>
    /// 武器状态（WeaponStatus）的可序列化档案。<br/>
    /// 只存 ID + 少量数值，不直接引用 SO。
    /// </summary>
    [System.Serializable]
    public class SerializableWeaponDataStatus
    {
        public string WeaponID;
        public int EnhancementLevel;
        public bool WeeklyTowerOnly;
        /// <summary>
        /// The lists start empty, so ToSerializable can append to them without null checks.
        /// </summary>
        public System.Collections.Generic.List<string> AffixesIDs = new();
        public System.Collections.Generic.List<SerializableStatModifier> EnhanceMods = new();
        public System.Collections.Generic.List<string> ForgeIDs = new();
        /// <summary>附加技能的物品 ID。</summary>
        public System.Collections.Generic.List<string> ExtraAbilityIDs = new();
    }

    [System.Serializable]
    public struct SerializableStatModifier
    {
        public StatType StatType;
        public StatModType ModType;
        public float Value;
        public int Order;

        public SerializableStatModifier(StatType statType, StatModType modType, float value, int order)
        {
            StatType = statType;
            ModType = modType;
            Value = value;
            Order = order;
        }

        public SerializableStatModifier(StatType statType, StatModType modType, float value)
        {
            StatType = statType;
            ModType = modType;
            Value = value;
            // Without an explicit order, Order takes the modifier type's underlying enum value.
            Order = (int)modType;
        }
    }
}
