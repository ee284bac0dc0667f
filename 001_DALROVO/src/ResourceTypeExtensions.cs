using System;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Reads the scope that each ResourceType member is marked with. A member without the mark counts
/// as run-scoped, so an unmarked resource never outlives the run by accident.
/// </summary>
public static class ResourceTypeExtensions
{
    private static readonly Dictionary<ResourceType, ResourceScope> scopes = new Dictionary<ResourceType, ResourceScope>();

    private static ResourceScope ScopeOf(ResourceType type)
    {
        lock (scopes)
        {
            if (!scopes.TryGetValue(type, out var scope))
            {
                var field = typeof(ResourceType).GetField(type.ToString(), BindingFlags.Public | BindingFlags.Static);
                var mark = field?.GetCustomAttribute<ResourceScopeAttribute>();
                scope = mark?.Scope ?? ResourceScope.RunScoped;
                scopes[type] = scope;
            }
            return scope;
        }
    }

    public static bool IsRunScoped(this ResourceType type) => ScopeOf(type) == ResourceScope.RunScoped;

    public static bool IsMeta(this ResourceType type) => ScopeOf(type) == ResourceScope.Meta;
}
