using DALROVO.Projectiles;
using DALROVO.Utilities;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// 核心格挡事件
    /// </summary>
    public class OnCoreBlockEvent : DALROVO.SubjectEvent<OnCoreBlockEvent, CoreSystem.Core, CoreSystem.Core>
    {
    }
    /// <summary>
    /// 核心弹反事件
    /// </summary>
    public class OnCoreParryEvent : DALROVO.SubjectEvent<OnCoreParryEvent, CoreSystem.Core, CoreSystem.Core>
    {
    }
    /// <summary>
    /// 核心完美蓄力事件
    /// </summary>
    public class OnCoreAccurateChargeEvent : DALROVO.SubjectEvent<OnCoreAccurateChargeEvent, CoreSystem.Core>
    {
    }
    /// <summary>
    /// 蓄力阶段变化事件
    /// </summary>
    public class OnCoreChargeEvent : DALROVO.SubjectEvent<OnCoreChargeEvent, CoreSystem.Core, int>
    {
    }
}
