using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core that eats the given food.
    /// </summary>
    public sealed class HealEvent : SubjectEvent<HealEvent, Core, FoodDataSO>
    {
    }
}
