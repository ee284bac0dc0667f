using UnityEngine;

namespace DALROVO;

internal readonly partial struct UIBarDebrisRange
{
    /// <summary>First is the lost span of the bar as (lower fill, higher fill).</summary>
    internal UIBarDebrisRange(Vector2 first)
    {
        First = first;
    }
}
