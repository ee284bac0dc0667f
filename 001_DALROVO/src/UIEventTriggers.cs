/*
 * Declares UI event types on BaseEvent; ShowInventoryTextEvent carries a string.
 */
using DALROVO.Weapons;

namespace DALROVO
{
    public class ShowInventoryTextEvent : BaseEvent<ShowInventoryTextEvent, string>
    {
    }

    public class OnUIMove : BaseEvent<OnUIMove>
    {
    }
}
