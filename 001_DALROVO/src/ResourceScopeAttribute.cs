using System;

/// <summary>
/// Marks a ResourceType member with the scope it lives in: one run, or across runs.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class ResourceScopeAttribute : Attribute
{
    public ResourceScopeAttribute(ResourceScope scope)
    {
        Scope = scope;
    }

    public ResourceScope Scope { get; }
}
