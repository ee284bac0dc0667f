using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// Raised with the resources that the player just spent.
    /// </summary>
    public sealed class OnPlayerResourceDecreaseEvent : BaseEvent<OnPlayerResourceDecreaseEvent, Dictionary<ResourceType, int>>
    {
    }
}
