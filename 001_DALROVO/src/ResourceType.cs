/// <summary>
/// 资源类型分类。
/// </summary>
public enum ResourceType
{
    /// <summary>
    /// Each resource carries its ResourceScope through an attribute. Coin and ForgeToken are
    /// RunScoped, while BloodSample, Relationship and Scrap are Meta.
    /// </summary>
    [ResourceScopeAttribute(ResourceScope.RunScoped)] Coin,
    [ResourceScopeAttribute(ResourceScope.Meta)]      BloodSample,
    [ResourceScopeAttribute(ResourceScope.Meta)]      Relationship,
    [ResourceScopeAttribute(ResourceScope.RunScoped)] ForgeToken,
    [ResourceScopeAttribute(ResourceScope.Meta)]      Scrap,
}

/// <summary>
/// 资源持久性范围。
/// </summary>
public enum ResourceScope
{
    RunScoped,
    Meta,
}
