/*
 * Three alert kinds, Accepted as 0, then Completed and Submitted.
 */
namespace DALROVO
{
    public enum POBQuestAlertKind
    {
        Accepted,
        Completed,
        Submitted
    }
}
