/*
 * Inspector settings for the SummonJump state component. A flag picks between an ordinary jump and
 * dropping through a one-way platform, and the other two values are timing limits. The private
 * setters leave only the class itself or serialization to assign them.
 */
using System;
using DALROVO.FSMSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon;

[Serializable]
[MovedFrom(true, null, "DALROVO.Runtime")]
public class SummonJumpData : StateComponentData<SummonJump>
{
    /// <summary>
    /// Defaults to false, so a newly added component does an ordinary jump.
    /// </summary>
    [field: UnityEngine.SerializeField]
    [field: UnityEngine.Tooltip("启用时执行下落穿越单向平台，否则执行普通跳跃")]
    public bool IsDropMode { get; private set; } = false;

    [field: UnityEngine.SerializeField]
    [field: UnityEngine.Tooltip("跳跃开始后的最小持续时间，防止立即结束")]
    public float MinJumpDuration { get; private set; } = 0.1f;

    [field: UnityEngine.SerializeField]
    [field: UnityEngine.Tooltip("下落穿越单向平台的持续时间")]
    public float DropThroughDuration { get; private set; } = 0.3f;
}
