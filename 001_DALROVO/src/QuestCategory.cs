/*
 * Four categories, with None as 0 and the default.
 */
namespace DALROVO
{

    public enum QuestCategory
    {
        None,
        Main,
        Daily,
        Standing,
    }
}
