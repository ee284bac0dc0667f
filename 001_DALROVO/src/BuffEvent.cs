using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.AbilitySystem.EffectComponents;

namespace DALROVO
{
    /// <summary>
    /// Raised on a target core to apply the named buff from a source core with the given buff values.
    /// </summary>
    public sealed class BuffEvent : SubjectEvent<BuffEvent, Core, (string, Core, Dictionary<BuffType, BuffAbleInfo>)>
    {
    }
}
