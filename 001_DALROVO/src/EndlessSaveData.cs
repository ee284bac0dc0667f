/*
 * Holds a serializable snapshot of an endless run: run identity and commit fields, player vitals,
 * difficulty settings, string-keyed ban lists and resources, legacy enum-keyed collections, and
 * restore flags. MigrateToV2IfNeeded is the only behavior. It first replaces any null ban set or
 * resource dictionary with an empty one. Then, for each legacy enum collection that has entries
 * while its string-keyed counterpart is empty, it copies the entries as enum names into that
 * counterpart and clears the legacy source. Because the source is cleared, a second call finds
 * nothing to copy and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Utilities.BlueprintV2;
using Sirenix.Serialization;
using UnityEngine;

namespace DALROVO {
    [Serializable]
    public class EndlessSaveData {
        // ================== 存储版本（普通字段，用于版本判断）==================
        public int version = 1;

        // ================== Endless核心数据 ==================
        // v3 身份契约。旧 v1/v2 router staging 数据保持普通字段，因此在
        // 磁盘升级和订阅者完成旧格式判定前不会消失；读取新版数据时，本类
        // 的自定义 IS3 序列化器会直接绕过这些 legacy 成员。
        public string runId;
        public BlueprintGenerationIdentity generationIdentity;
        public string checkpointId;
        public long commitSequence;
        public string runCommitHash;
        public string blueprintHash;
        public string hybridHash;
        public int routeGlobalStep;
        public int routeCycleCount;
        public int currentWave;
        public string seed;

        // ================== 玩家状态 ==================
        public float snapshotHealth;
        public float snapshotBloodEnergy;

        // 未命名旧键仍按接近-零哨兵解释；新代码显式指出其来源。
        public bool hasPlayerVitalsSnapshot;

        // ================== 难度 ==================
        public DifficultyType snapshotDifficultyType;
        /// <summary>
        /// Captured together with snapshotDifficultyType as part of the difficulty snapshot; the
        /// migration does not touch it.
        /// </summary>
        public bool snapshotDisableNegativeEffectCards;

        // ================== IS3序列化数据（自动管理）==================
        // ================== 难度配置（2025-11-16新增 - IS3自动序列化）==================
        public Dictionary<string, int> snapshotDifficultyInfo = new Dictionary<string, int>();

        // ================== 武器/卡牌黑名单 - V2（2025-11-01新增 - IS3自动序列化）==================
        // ✅ 使用string而非Enum - IS3可以直接序列化string
        // ✅ 存储枚举的Name("DefaultMeleeWeapon")而非值(0)
        public HashSet<string> snapshotWeaponBanV2 = new HashSet<string>();
        /// <summary>
        /// Holds card enum names as strings, like snapshotWeaponBanV2; the migration fills it from
        /// snapshotCardBan only while it is still empty.
        /// </summary>
        public HashSet<string> snapshotCardBanV2 = new HashSet<string>();

        // ================== Legacy Dictionary迁移 - V2（2025-11-01新增 - IS3自动序列化）==================
        // ✅ IS3无法序列化枚举Dictionary,使用string键
        [Obsolete("Phase 2: shadow covers all keys. Only read for migration.")]
        [global::ES3Serializable] public Dictionary<string, int> snapshotResourcesV2 = new Dictionary<string, int>();

        // ================== 存档数据（2025-11-02新增 - IS3自动序列化）==================
        // ✅ 存储武器、卡牌和Buff状态
        [Obsolete("Phase 2: shadow covers all keys. Only read for migration.")]
        [global::ES3Serializable] public List<SerializableWeaponDataStatus> snapshotWeapons = new List<SerializableWeaponDataStatus>();
        /// <summary>
        /// MigrateToV2IfNeeded neither null-guards nor converts this list or the buff list below,
        /// unlike the ban sets and resource dictionaries.
        /// </summary>
        [Obsolete("Phase 2: shadow covers all keys. Only read for migration.")]
        [global::ES3Serializable] public List<string> snapshotCardIDs = new List<string>();
        [Obsolete("Phase 2: shadow covers all keys. Only read for migration.")]
        [global::ES3Serializable] public List<BuffHandlerSaveData> snapshotBuffs = new List<BuffHandlerSaveData>();

        // ================== 武器/卡牌黑名单 - Legacy V1（已废弃，保留以便回退）==================
        [Obsolete("Use snapshotWeaponBanV2 instead")]
        [global::ES3Serializable] public HashSet<WeaponSeries> snapshotWeaponBan = new HashSet<WeaponSeries>();
        /// <summary>
        /// Serves only as a migration source: once its names have been copied into
        /// snapshotCardBanV2, it is cleared.
        /// </summary>
        [Obsolete("Use snapshotCardBanV2 instead")]
        [global::ES3Serializable] public HashSet<ItemSeries> snapshotCardBan = new HashSet<ItemSeries>();

        // ================== Legacy Dictionary（已废弃，保留以便回退）==================
        [Obsolete("Use snapshotResourcesV2 instead")]
        [global::ES3Serializable]
        public Dictionary<ResourceType, int> snapshotResources = new Dictionary<ResourceType, int>();

        // ================== 恢复标记 ==================
        public string restoreRunToken;      // 防止重复恢复
        public bool restoreApplied;         // 恢复是否已执行
        public bool sessionRestorePending;  // Session数据待恢复（Early/Late路径）

        // ================== 自动迁移方法（IS3会先加载string字段,然后迁移到新字段）==================
        public void MigrateToV2IfNeeded() {
            // 确保所有新字段已初始化（IS3反序列化后可能为null）
            if (snapshotWeaponBan == null)
                snapshotWeaponBan = new HashSet<WeaponSeries>();
            if (snapshotCardBan == null)
                snapshotCardBan = new HashSet<ItemSeries>();
            if (snapshotResources == null)
                snapshotResources = new Dictionary<ResourceType, int>();
            // The V2 targets must be non-null before the checks below read their Count, otherwise
            // a null V2 set would throw there.
            if (snapshotWeaponBanV2 == null)
                snapshotWeaponBanV2 = new HashSet<string>();
            if (snapshotCardBanV2 == null)
                snapshotCardBanV2 = new HashSet<string>();
            if (snapshotResourcesV2 == null)
                snapshotResourcesV2 = new Dictionary<string, int>();

            // ================== V1 → V2 黑名单迁移 ==================
            if (snapshotWeaponBan != null && snapshotWeaponBan.Count > 0
                                          && snapshotWeaponBanV2.Count == 0) {
                // 从枚举转换为string (存储枚举Name)
                snapshotWeaponBanV2 = new HashSet<string>(
                    snapshotWeaponBan.Select(e => e.ToString()));

                // 清除legacy（避免污染）
                snapshotWeaponBan.Clear();
            }

            // A copy happens only when the V2 set is empty, so existing V2 data wins. If both sets
            // have entries, nothing is copied and the legacy set keeps its entries. Example:
            // legacy {A, B} with an empty V2 set becomes V2 {"A", "B"} and an empty legacy set.
            if (snapshotCardBan != null && snapshotCardBan.Count > 0 && snapshotCardBanV2.Count == 0) {
                // This assigns a new set instance to the field instead of filling the existing
                // empty one, so any earlier reference to the old V2 set does not see the names.
                snapshotCardBanV2 = new HashSet<string>(
                    snapshotCardBan.Select(e => e.ToString()));
                // Clearing after the copy is what makes a second call a no-op, since the legacy
                // Count check then fails.
                snapshotCardBan.Clear();
            }

            // ================== V1 → V2 Dictionary迁移 ==================
            if (snapshotResources != null && snapshotResources.Count > 0
                                          && snapshotResourcesV2.Count == 0) {
                // Dictionary<ResourceType, int> → Dictionary<string, int>
                snapshotResourcesV2 = snapshotResources.ToDictionary(
                    kvp => kvp.Key.ToString(),  // Enum → string
                    kvp => kvp.Value);

                // Each ResourceType key became its enum name with the count unchanged, for example
                // an entry with value 5 becomes its name string mapped to 5. Clearing the source
                // keeps later calls from redoing the copy.
                snapshotResources.Clear();
            }
        }
    }
}
