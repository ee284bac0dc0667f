using System;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Documents a component data class: its category, the name shown for it, a one-line summary
    /// and a longer detail text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class AbilityComponentDoc : Attribute
    {
        public AbilityComponentDocCategory Category { get; }
        public string DisplayName { get; }
        public string Summary { get; }
        public string Detail { get; }

        public AbilityComponentDoc(AbilityComponentDocCategory category, string displayName, string summary, string detail)
        {
            Category = category;
            DisplayName = displayName;
            Summary = summary;
            Detail = detail;
        }
    }
}
