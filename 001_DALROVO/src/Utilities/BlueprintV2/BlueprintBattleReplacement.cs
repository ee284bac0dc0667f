/*
 * Immutable pairing of a RoomType with a float Chance, held in lists by BlueprintEndlessContent as
 * battle replacements.
 */
using UnityEngine;

namespace DALROVO.Utilities.BlueprintV2
{
    public readonly struct BlueprintBattleReplacement
    {
        public readonly RoomType RoomType;
        public readonly float Chance;

        public BlueprintBattleReplacement(RoomType roomType, float chance)
        {
            RoomType = roomType;
            Chance = chance;
        }
    }
}
