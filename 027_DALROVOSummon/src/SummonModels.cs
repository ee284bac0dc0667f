namespace DALROVO.Summon;

/// <summary>
/// 召唤上限作用域。
/// </summary>
public enum SummonCapacityScope
{
    /// <summary>
    /// 同时按继承设置总量与组总量检查。
    /// </summary>
    GroupAndEntity = 0,

    /// <summary>
    /// 只检查组总量，不按继承设置 MaxSummonCount 拒绝。
    /// </summary>
    GroupTotal = 1
}

/// <summary>
/// 召唤请求失败原因。
/// </summary>
public enum SummonSpawnFailureReason
{
    /// <summary>
    /// None means success; the others are failure causes, so new entries belong after
    /// InitializationFailed.
    /// </summary>
    None = 0,
    InvalidRequest,
    OwnerInvalid,
    SpawnBlocked,
    GroupCapacityReached,
    GlobalCapacityReached,
    NoValidPlacement,
    AssetMissing,
    ExecutionStale,
    SpawnFailed,
    InitializationFailed
}
