using System;
using DALROVO;

/// <summary>
/// RoomType 条件：进入指定类型房间时触发成就
/// </summary>
[Serializable]
public struct RoomEnterAchievement
{
    /// <summary>
    /// Triggers when the player enters a room of this type.
    /// </summary>
    public RoomType Room;
    public string AchievementId;
}
