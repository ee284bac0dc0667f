/*
 * Declares three enums for the summon system; the two spawn-mode enums carry MovedFrom so data
 * serialized under the DALROVO.Runtime namespace still resolves to these types.
 */
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>迁移后的召唤物统一控制内部枚举。</summary>
    public enum SummonControlOperation
    {
        ClearExisting,
        BlockFuture,
        ClearAndBlock
    }

    /// <summary>旧召唤系统（Runtime）遗留生成模式枚举，保留以兼容 NodeLibrary 反序列化。</summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public enum SpawnSummonMode
    {
        Specific,
        Random
    }

    /// <summary>旧召唤系统（Runtime）遗留维持模式枚举，保留以兼容 NodeLibrary 反序列化。</summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public enum SpawnSummonMaintainMode
    {
        SingleSpawn,
        MaintainTargetCount
    }
}
