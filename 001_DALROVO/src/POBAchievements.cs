/*
 * Routes gameplay events to the TelnoLio AchievementManager as named events. The Record methods
 * ask POBLegacyAchievementEvaluator to append canonical ids into one shared static list, then
 * trigger each id. TryUnlock first maps a semantic type to an id through POBAchievementCatalog.
 * Every trigger path checks WorkshopSessionIntegrity.CanAwardOfficialProgress and then resolves
 * the manager, returning false when the gate, id, manager or registration is missing. Counter
 * achievements advance by sending deltas, and SyncCounterAtLeast reads saved progress so it sends
 * only the shortfall.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// POB 的成就调用入口。
    ///
    /// 设计原则：
    ///  1. 内部使用语义枚举（<see cref="SpecialAchievementType"/>）；
    ///  2. Catalog 查不到 / Manager 里没注册的条目静默忽略；
    ///  3. 计数统计通过 TelnoLio 事件驱动，不在本类维护任何累计变量。
    /// </summary>
    public static class POBAchievements
    {
        /// <summary>
        /// 专用助手：通过 SpecialAchievementType 直接触发恰当的成就
        /// </summary>
        public static void Unlock(SpecialAchievementType type) => TryUnlock(type);

        /// <summary>
        /// Returns false when the catalog has no id for the type, in which case &amp;&amp; skips
        /// the trigger, or when TriggerCanonical refuses the id.
        /// </summary>
        public static bool TryUnlock(SpecialAchievementType type)
        {
            return POBAchievementCatalog.TryGetSpecialAchievementId(type, out string id)
                   && TriggerCanonical(id);
        }

        /// <summary>
        /// A data asset entry wins only when it carries a non-empty AchievementId; otherwise the
        /// catalog's answer and out value are returned.
        /// </summary>
        public static bool TryGetThreshold(SpecialAchievementType type, out float threshold)
        {
            threshold = 0f;
            var data = ConfigInitSingleton<POBAssetsData>.Current;
            if (data != null && data.TryGetSpecialAchievement(type, out SpecialAchievement sa) && !string.IsNullOrEmpty(sa.AchievementId))
            {
                threshold = sa.Threshold;
                return true;
            }
            return POBAchievementCatalog.TryGetSpecialThreshold(type, out threshold);
        }

        // =====================================================
        // 能力层：按 canonical id 触发
        // =====================================================

        /// <summary>
        /// 按 canonical id 触发一个成就：校验 Catalog 与 Manager 注册后发出 POB.Achieve 事件。
        /// </summary>
        public static bool TriggerCanonical(string canonicalId)
        {
            // Checked before the id, so no event is sent while this gate is closed, even for valid
            // ids.
            if (!WorkshopSessionIntegrity.CanAwardOfficialProgress)
            {
                return false;
            }

            if (!POBAchievementCatalog.IsKnownCanonicalId(canonicalId))
            {
                return false;
            }

            var manager = ResolveManager();
            if (manager == null)
            {
                return false;
            }

            // A catalog-known id can still be missing from the scene's manager; such ids are
            // dropped without an event.
            if (!POBAchievementCatalog.IsRegisteredInManager(manager, canonicalId))
            {
                return false;
            }

            // 以 canonical id 为参数发出 POB.Achieve 事件
            manager.TriggerEvent("POB.Achieve", canonicalId);
            return true;
        }

        /// <summary>
        /// 尝试触发一次成就计数事件。
        /// 用于兼容 "击杀数量到阈值解锁" / "胜利次数到阈值解锁" 这类成就。
        /// </summary>
        public static bool AddCounter(string eventId, int delta)
        {
            if (!WorkshopSessionIntegrity.CanAwardOfficialProgress)
            {
                return false;
            }

            // Only positive deltas count. A delta of 0 or below returns false without sending an
            // event.
            if (string.IsNullOrEmpty(eventId) || delta <= 0)
            {
                return false;
            }

            var manager = ResolveManager();
            if (manager == null)
            {
                return false;
            }

            manager.TriggerEvent(eventId, delta);
            return true;
        }

        public static bool SyncWeaponCollectionCount(int collectedCount)
        {
            // Raises the weapon collection counter to the given total rather than adding the total
            // to it.
            return SyncCounterAtLeast("ACH_WEAPON_1", "Collection.Weapon", collectedCount);
        }

        // =====================================================
        // 特殊业务入口：把游戏内发生的事件映射成成就调用
        // =====================================================

        /// <summary>进入房间</summary>
        public static void RecordRoomEntered(RoomType roomType)
        {
            // ListPool clears and returns the shared _ids list, so each Record call starts empty
            // and overwrites what the previous call left there.
            List<string> ids = ListPool();
            POBLegacyAchievementEvaluator.AppendRoomEntered(roomType, ids);
            TriggerAll(ids);
        }

        /// <summary>击杀 BOSS</summary>
        public static void RecordBossKilled(string entityName)
        {
            List<string> ids = ListPool();
            POBLegacyAchievementEvaluator.AppendBossKilled(entityName, ids);
            TriggerAll(ids);
        }

        /// <summary>难度通过</summary>
        public static void RecordDifficultyClear(DifficultyType difficultyType, int extraDifficultyAmount)
        {
            List<string> ids = ListPool();
            POBLegacyAchievementEvaluator.AppendDifficultyClear(difficultyType, extraDifficultyAmount, ids);
            TriggerAll(ids);
        }

        /// <summary>塔层通关</summary>
        public static void RecordTowerClear(int clearedLevel)
        {
            List<string> ids = ListPool();
            POBLegacyAchievementEvaluator.AppendTowerClear(clearedLevel, ids);
            TriggerAll(ids);
        }

        /// <summary>无限轮里程碑</summary>
        public static void RecordEndlessProgress(int totalRoomCount)
        {
            List<string> ids = ListPool();
            POBLegacyAchievementEvaluator.AppendEndlessProgress(totalRoomCount, ids);
            TriggerAll(ids);
        }

        /// <summary>收集道具数量</summary>
        public static void RecordKeepsakeCount(int unlockedCount)
        {
            List<string> ids = ListPool();
            POBLegacyAchievementEvaluator.AppendKeepsakeCount(unlockedCount, ids);
            TriggerAll(ids);
        }

        /// <summary>回合资源消耗为零 → ACH_COINZERO</summary>
        public static void RecordRoundCoinZero(IReadOnlyDictionary<ResourceType, int> roundResourceReduce)
        {
            // Only the dictionary check decides here; this path sends one fixed id directly,
            // without the evaluator list.
            if (POBLegacyAchievementEvaluator.IsRoundCoinZero(roundResourceReduce))
            {
                TriggerCanonical("ACH_COINZERO");
            }
        }

        // =====================================================
        // 内部工具
        // =====================================================

        /// <summary>
        /// 解析 AchievementManager。
        /// </summary>
        private static TelnoLio.Achievement.AchievementManager ResolveManager()
        {
            // 优先使用框架的泛型单例
            if (TelnoLio.Core.Singleton<TelnoLio.Achievement.AchievementManager>.Instance != null)
            {
                // The framework singleton is preferred. The scene search below runs only when it
                // is null, and it runs again on each such call.
                return TelnoLio.Core.Singleton<TelnoLio.Achievement.AchievementManager>.Instance;
            }

            // 兜底：查找场景中的 Manager
            return Object.FindFirstObjectByType<TelnoLio.Achievement.AchievementManager>();
        }

        private static bool SyncCounterAtLeast(string achievementId, string eventId, int targetCount)
        {
            if (!WorkshopSessionIntegrity.CanAwardOfficialProgress)
            {
                return false;
            }

            if (targetCount <= 0)
            {
                return false;
            }

            var manager = ResolveManager();
            if (manager == null)
            {
                return false;
            }

            if (!POBAchievementCatalog.IsRegisteredInManager(manager, achievementId))
            {
                return false;
            }

            var state = manager.GetState(achievementId);
            // A completed or claimed achievement counts as already synced and gets no further
            // events.
            if (state == TelnoLio.Achievement.AchievementState.Completed || state == TelnoLio.Achievement.AchievementState.Claimed)
            {
                return true;
            }

            int currentCount = GetSavedCounterValue(manager, achievementId);
            // Sends only the shortfall. A target of 12 with 9 saved sends 3; with 15 saved the
            // difference is -3 and nothing is sent, so the counter is never lowered.
            int missingCount = targetCount - currentCount;
            if (missingCount <= 0)
            {
                return true;
            }

            manager.TriggerEvent(eventId, missingCount);
            return true;
        }

        private static int GetSavedCounterValue(TelnoLio.Achievement.AchievementManager manager, string achievementId)
        {
            // Missing save data, progress map or entry all read as 0, which makes the caller send
            // the full target.
            if (manager.ExportSaveData() is not TelnoLio.Achievement.AchievementSaveData saveData || saveData.ProgressData == null)
            {
                return 0;
            }

            if (!saveData.ProgressData.TryGetValue(achievementId, out TelnoLio.Achievement.AchievementProgress progress) || progress?.ConditionProgress == null)
            {
                return 0;
            }

            // Progress is read only from condition index 0.
            return progress.ConditionProgress.TryGetValue(0, out int count) ? count : 0;
        }

        /// <summary>
        /// Shared by every Record method, with an initial capacity of 8.
        /// </summary>
        private static readonly List<string> _ids = new(8);

        private static List<string> ListPool()
        {
            _ids.Clear();
            return _ids;
        }

        private static void TriggerAll(List<string> ids)
        {
            // Each id is tried on its own, so a refused id does not stop the rest; the results are
            // ignored.
            for (int i = 0; i < ids.Count; i++)
            {
                TriggerCanonical(ids[i]);
            }
        }
    }
}
