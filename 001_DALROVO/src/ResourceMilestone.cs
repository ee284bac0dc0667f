/*
 * Inspector-serializable record pairing a resource type and threshold with an achievement id.
 */
using System;

/// <summary>
/// 资源里程碑：指定资源数量达到阈值时解锁成就
/// </summary>
[Serializable]
public struct ResourceMilestone
{
    public ResourceType ResourceType;
    public int Threshold;
    public string AchievementId;
}
