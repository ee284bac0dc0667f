using System;

namespace DALROVO
{
    /// <summary>
    /// Settings that a battle room's config carries; shown in the inspector for battle rooms only.
    /// Nothing reads a value from it yet.
    /// </summary>
    [Serializable]
    public class BattleRoomInfo
    {
    }
}
