/*
 * Picks the card sizing in QuestBoardEntry.SetLayoutMode: a stretching main row or a fixed
 * commission tile.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public enum QuestBoardEntryLayoutMode
    {
        Main = 0,
        Commission = 1
    }
}
