/*
 * Decides how a loaded save continues an endless run, using the level save, an optional endless
 * save and a caller-supplied room-name resolver. Resolve tests cases in a fixed order and returns
 * on the first match: old system or no level save, then a non-endless run mode, then a room that
 * is not a valid checkpoint, then a missing endless save, and finally a full resume. The result is
 * an immutable value that carries the decision kind with the run mode, wave, cycle count and room
 * type to restore.
 */
using System;

namespace DALROVO.POBUtilities
{
    /// <summary>
    /// 读档时决定无尽模式如何继续：普通继续、回到基地、修复或恢复新无尽检查点。
    /// </summary>
    public readonly struct EndlessResumeDecision
    {
        public EndlessResumeKind Kind { get; }
        public GameRunMode RunMode { get; }
        public int Wave { get; }
        public int CycleCount { get; }
        public RoomType RoomType { get; }

        private EndlessResumeDecision(EndlessResumeKind kind, GameRunMode runMode, int wave, int cycleCount,
            RoomType roomType)
        {
            Kind = kind;
            RunMode = runMode;
            Wave = wave;
            CycleCount = cycleCount;
            RoomType = roomType;
        }

        /// <summary>
        /// companionReconstructable is consulted only when the run is endless, the room is a valid
        /// checkpoint and the endless save is missing.
        /// </summary>
        public static EndlessResumeDecision Resolve(bool useNewSystem, LevelSaveData levelSave,
            EndlessSaveData endlessSave, Func<string, RoomType> resolveRoomType,
            bool companionReconstructable = true)
        {
            RoomType ResolveRoomType(string roomName)
            {
                // With no resolver, every room name maps to StartRoom.
                return resolveRoomType?.Invoke(roomName) ?? DALROVO.RoomType.StartRoom;
            }

            // 旧系统或无关卡存档：按普通继续处理
            if (!useNewSystem || levelSave == null)
            {
                // Each missing piece falls back on its own: wave 0 without an endless save, cycle
                // count -1 and StartRoom without a level save.
                return new EndlessResumeDecision(
                    EndlessResumeKind.NormalContinue,
                    levelSave != null ? levelSave.saveRunMode : default,
                    endlessSave != null ? endlessSave.currentWave : 0,
                    levelSave != null ? levelSave.endlessCycleCount : -1,
                    levelSave == null ? DALROVO.RoomType.StartRoom : ResolveRoomType(levelSave.saveRoomName));
            }

            var isEndless = levelSave.saveRunMode == GameRunMode.Endless;
            // The room type is resolved before the mode check, so the non-endless result and the
            // checkpoint validation both use the same value.
            var roomType = ResolveRoomType(levelSave.saveRoomName);
            if (!isEndless)
            {
                return new EndlessResumeDecision(EndlessResumeKind.NormalContinue, levelSave.saveRunMode,
                    endlessSave != null ? endlessSave.currentWave : 0, levelSave.endlessCycleCount, roomType);
            }

            // 存档房间不是合法的新无尽检查点：回到基地
            if (!EndlessUtilities.IsValidNewEndlessCheckpointRoom(levelSave.saveRoomName, roomType))
            {
                // Falling back discards the run: mode None, wave 0, cycle -1 and StartRoom.
                // CompanionNotReconstructable uses the same values.
                return new EndlessResumeDecision(EndlessResumeKind.FallbackToBase, GameRunMode.None, 0, -1,
                    DALROVO.RoomType.StartRoom);
            }

            // 缺少无尽存档：能重建则修复检查点，否则放弃
            if (endlessSave == null)
            {
                if (!companionReconstructable)
                {
                    return new EndlessResumeDecision(EndlessResumeKind.CompanionNotReconstructable,
                        GameRunMode.None, 0, -1, DALROVO.RoomType.StartRoom);
                }

                // The wave is rebuilt from the level save's total room count, clamped to at least
                // 1. For example, a count of 0 gives wave 1 and a count of 5 gives wave 5.
                return new EndlessResumeDecision(EndlessResumeKind.RepairNewEndlessCheckpoint, GameRunMode.Endless,
                    Math.Max(1, levelSave.saveTotalRoomCount), levelSave.endlessCycleCount, roomType);
            }

            // Only this path has both saves and a valid room, so the wave comes from the endless
            // save.
            return new EndlessResumeDecision(EndlessResumeKind.ResumeNewEndlessCheckpoint, GameRunMode.Endless,
                endlessSave.currentWave, levelSave.endlessCycleCount, roomType);
        }
    }
}
