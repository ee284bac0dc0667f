using UnityEngine;

namespace TelnoLio.Quest
{
    /// <summary>
    /// Marker attribute for quest event name fields; it carries no data.
    /// </summary>
    public sealed class QuestEventNameDropdownAttribute : PropertyAttribute
    {
    }
}
