/*
 * Inspector-serializable record pairing a collection type and threshold with an achievement id.
 */
using System;
using DALROVO;

/// <summary>
/// 收集里程碑：指定收集类型的数量达到阈值时解锁成就
/// </summary>
[Serializable]
public struct CollectionMilestone
{
    public CollectionType Type;
    public int Threshold;
    public string AchievementId;
}
