/*
 * Holds the quest board's settings as a config asset: the main quests to start with, the daily and
 * standing slot counts, the daily refresh interval in hours, and a quest pool for daily and for
 * standing quests.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// 任务板配置：主线初始任务、每日与常驻任务的槽位数量、刷新间隔及任务池。
    /// </summary>
    [CreateAssetMenu(fileName = "QuestBoardConfig", menuName = "DALROVO/Quest/Quest Board Config")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class QuestBoardConfig : ConfigInitSingleton<QuestBoardConfig>
    {
        [Header("Main")]
        [SerializeField] private List<POBQuestConfigSO> initialMainQuests = new List<POBQuestConfigSO>();

        [Header("Daily")]
        [SerializeField, Min(0)] private int dailySlotCount = 3;
        [SerializeField, Min(1)] private int dailyRefreshHours = 24;

        [Header("Standing")]
        [SerializeField, Min(0)] private int standingSlotCount = 3;

        [SerializeField] private QuestPoolSO dailyPool;
        [SerializeField] private QuestPoolSO standingPool;

        public IReadOnlyList<POBQuestConfigSO> InitialMainQuests => initialMainQuests;
        /// <summary>
        /// The getters clamp again with Mathf.Max, so values set outside the inspector's Min limits
        /// still read as at least 0 slots or 1 hour; a stored -2, for example, reads as 0.
        /// </summary>
        public int DailySlotCount => Mathf.Max(0, dailySlotCount);
        public int DailyRefreshHours => Mathf.Max(1, dailyRefreshHours);
        public QuestPoolSO DailyPool => dailyPool;
        public int StandingSlotCount => Mathf.Max(0, standingSlotCount);
        public QuestPoolSO StandingPool => standingPool;
    }
}
