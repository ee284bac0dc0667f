/*
 * And = 0 or Or = 1; it has the same members as FSMSystem.LogicalOperator but is a separate type.
 */
namespace DALROVO.AbilitySystem
{
    public enum LogicMode{
        And,
        Or
    }
}
