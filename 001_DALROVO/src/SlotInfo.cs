/*
 * A plain data holder for one save slot: whether it has a save and can be deleted, its highest
 * difficulty, progress of any run in progress, and play times.
 */
using System;
using UnityEngine;

namespace DALROVO {
    public class SlotInfo {
        public int SlotIndex;
        public bool HasSave;
        public bool CanDelete;
        public DifficultyType HighestDifficulty;

        // 存档状态信息
        public bool HasRunInProgress;      // 是否正在进行肉鸽运行
        public int CurrentChapter;          // 当前章节
        public int CurrentRoomInChapter;    // 章节内房间进度
        public float CurrentRunTime;        // 当前运行时长
        public DateTime LastPlayedTime;      // 最后游玩时间
        public float TotalPlayTime;
    }
}
