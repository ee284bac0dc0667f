using System.Collections.Generic;
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core with the resources that were just added to it.
    /// </summary>
    public sealed class IncreaseResourceEvent : SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>
    {
    }
}
