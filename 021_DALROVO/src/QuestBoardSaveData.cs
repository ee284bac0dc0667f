/*
 * Serializable snapshot of the board state: the daily and standing slot lists, plus the last daily
 * refresh time stored as UTC ticks.
 */
using UnityEngine.Scripting.APIUpdating;
using System;
using System.Collections.Generic;

namespace DALROVO
{
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class QuestBoardSaveData
    {
        public List<QuestBoardSlot> DailySlots = new List<QuestBoardSlot>();
        public List<QuestBoardSlot> StandingSlots = new List<QuestBoardSlot>();
        public long LastDailyRefreshUtcTicks;

        public DateTime LastDailyRefreshUtc
        {
            // Zero or negative ticks read as DateTime.MinValue, which stands for no refresh having
            // happened yet.
            get => LastDailyRefreshUtcTicks <= 0L
                ? DateTime.MinValue
                : new DateTime(LastDailyRefreshUtcTicks, DateTimeKind.Utc);
            set => LastDailyRefreshUtcTicks = value.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Replaces null lists with empty ones, so callers can iterate both lists without null
        /// checks.
        /// </summary>
        public void EnsureLists()
        {
            DailySlots ??= new List<QuestBoardSlot>();
            StandingSlots ??= new List<QuestBoardSlot>();
        }
    }
}
