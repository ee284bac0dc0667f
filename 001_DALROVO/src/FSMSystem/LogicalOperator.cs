/*
 * And = 0 and Or = 1; IndividualCondition in StateInterface.cs stores this type.
 */
namespace DALROVO.FSMSystem
{
    public enum LogicalOperator
    {
        And,
        Or
    }
}
