/*
 * Holds the endless settings of a snapshot: a cycle end room id, a battles-between count, an
 * insert sequence of room types and a list of battle replacements.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO.Utilities.BlueprintV2
{
    public sealed class BlueprintEndlessContent
    {
        public BlueprintEndlessContent(string cycleEndRoomId, int battlesBetween,
            IEnumerable<RoomType> insertSequence, IEnumerable<BlueprintBattleReplacement> battleReplacements)
        {
            CycleEndRoomId = cycleEndRoomId;
            BattlesBetween = battlesBetween;
            // Null inputs become empty arrays and the others are copied with ToArray, so both
            // lists are never null and later changes to the source sequences do not show through.
            InsertSequence = insertSequence == null
                ? Array.Empty<RoomType>()
                : insertSequence.ToArray();
            BattleReplacements = battleReplacements == null
                ? Array.Empty<BlueprintBattleReplacement>()
                : battleReplacements.ToArray();
        }

        public string CycleEndRoomId { get; }
        public int BattlesBetween { get; }
        public IReadOnlyList<RoomType> InsertSequence { get; }
        public IReadOnlyList<BlueprintBattleReplacement> BattleReplacements { get; }
    }
}
