/*
 * Defines the immutable payload of objective signals: an event name, a target id, an amount, and a
 * context snapshot of run mode, difficulty, level, room and the entities involved. Capture reads
 * that snapshot from the scene manager and difficulty panel at the moment it is called. A context
 * captured once and reused therefore reflects that instant, not later scene changes.
 */
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Records where a signal happened and between which entities; the entity fields stay null or
    /// false when no core was supplied.
    /// </summary>
    public readonly struct POBObjectiveSignalContext
    {
        public readonly GameRunMode RunMode;
        public readonly DifficultyType DifficultyType;
        public readonly LevelType LevelType;
        public readonly RoomType RoomType;
        public readonly string RoomName;
        public readonly int TotalRoomCount;
        public readonly int LevelRoomCount;
        /// <summary>
        /// Null when no damage type is passed to Capture, which is its default.
        /// </summary>
        public readonly DamageType? DamageType;
        public readonly string SourceEntityId;
        public readonly string TargetEntityId;
        public readonly EntityType? SourceEntityType;
        public readonly EntityType? TargetEntityType;
        public readonly bool IsPlayerSource;
        public readonly bool IsPlayerTarget;

        public POBObjectiveSignalContext(
            GameRunMode runMode,
            DifficultyType difficultyType,
            LevelType levelType,
            RoomType roomType,
            string roomName,
            int totalRoomCount,
            int levelRoomCount,
            DamageType? damageType,
            string sourceEntityId,
            string targetEntityId,
            EntityType? sourceEntityType,
            EntityType? targetEntityType,
            bool isPlayerSource,
            bool isPlayerTarget)
        {
            RunMode = runMode;
            DifficultyType = difficultyType;
            LevelType = levelType;
            RoomType = roomType;
            RoomName = roomName;
            TotalRoomCount = totalRoomCount;
            LevelRoomCount = levelRoomCount;
            DamageType = damageType;
            SourceEntityId = sourceEntityId;
            TargetEntityId = targetEntityId;
            SourceEntityType = sourceEntityType;
            TargetEntityType = targetEntityType;
            IsPlayerSource = isPlayerSource;
            IsPlayerTarget = isPlayerTarget;
        }

        /// <summary>
        /// Both cores are optional. With neither, the context still records the scene state but
        /// leaves entity ids and types null and both player flags false.
        /// </summary>
        public static POBObjectiveSignalContext Capture(
            Core sourceCore = null,
            Core targetCore = null,
            DamageType? damageType = null)
        {
            return new POBObjectiveSignalContext(
                POBSceneManager.CurrentRunMode,
                DifficultyPanel.CurrentDifficultyType,
                POBSceneManager.CurrentLevel,
                POBSceneManager.CurrentRoomType,
                POBSceneManager.CurrentRoomName,
                POBSceneManager.TotalRoomCount,
                POBSceneManager.LevelRoomCount,
                damageType,
                GetEntityId(sourceCore),
                GetEntityId(targetCore),
                GetEntityType(sourceCore),
                GetEntityType(targetCore),
                sourceCore != null && sourceCore.IsPlayer,
                targetCore != null && targetCore.IsPlayer);
        }

        private static string GetEntityId(Core core)
        {
            if (core == null)
            {
                return null;
            }

            // A core without entity data also yields a null id, so a null id can mean either a
            // missing core or missing entity data.
            return core.EntityData?.EntityName;
        }

        private static EntityType? GetEntityType(Core core)
        {
            return core != null ? core.EntityType : null;
        }
    }

    /// <summary>
    /// One emission from the hub; Emit stores the event name and target id already trimmed.
    /// </summary>
    public readonly struct POBObjectiveSignal
    {
        public readonly string EventName;
        public readonly string TargetId;
        public readonly int Amount;
        public readonly POBObjectiveSignalContext Context;

        public POBObjectiveSignal(string eventName, string targetId, int amount, POBObjectiveSignalContext context)
        {
            EventName = eventName;
            TargetId = targetId;
            Amount = amount;
            Context = context;
        }
    }
}
