using System.Collections.Generic;
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Asks a core to spend the given resources; the core's answer says whether it could pay them.
    /// </summary>
    public sealed class DecreaseResourceEvent : SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>
    {
    }
}
