using BehaviorDesigner.Runtime;
using DALROVO.Utilities;

namespace AI.Tasks
{
    /// <summary>
    /// A behaviour tree variable holding the DamageInfo a task deals.
    /// </summary>
    [System.Serializable]
    public class SharedDamageInfo : SharedVariable<DamageInfo>
    {
        public static implicit operator SharedDamageInfo(DamageInfo value) => new SharedDamageInfo { mValue = value };
    }
}
