using System.Reflection;

/// <summary>
/// Reads the scope that each ResourceType member is marked with. A member without the mark counts
/// as run-scoped, so an unmarked resource never outlives the run by accident.
/// </summary>
public static class ResourceTypeExtensions
{
    private static ResourceScope ScopeOf(ResourceType type)
    {
        var field = typeof(ResourceType).GetField(type.ToString(), BindingFlags.Public | BindingFlags.Static);
        return field?.GetCustomAttribute<ResourceScopeAttribute>()?.Scope ?? ResourceScope.RunScoped;
    }

    public static bool IsRunScoped(this ResourceType type) => ScopeOf(type) == ResourceScope.RunScoped;

    public static bool IsMeta(this ResourceType type) => ScopeOf(type) == ResourceScope.Meta;
}
