/*
 * One member, Refresh, which takes no arguments and returns nothing.
 */
namespace DALROVO
{
    public interface IPOBQuestView
    {
        void Refresh();
    }
}
