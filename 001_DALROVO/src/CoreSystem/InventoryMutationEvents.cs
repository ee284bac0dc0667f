namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Raised on a Core to add or remove a card, relic or synergy; the Core's inventories listen
    /// and apply the change.
    /// </summary>
    public class AddCardEvent : SubjectEvent<AddCardEvent, Core, CardMutationContext>
    {
    }

    public class RemoveCardEvent : SubjectEvent<RemoveCardEvent, Core, CardMutationContext>
    {
    }

    public class AddRelicEvent : SubjectEvent<AddRelicEvent, Core, RelicMutationContext>
    {
    }

    public class RemoveRelicEvent : SubjectEvent<RemoveRelicEvent, Core, RelicMutationContext>
    {
    }

    public class AddSynergyEvent : SubjectEvent<AddSynergyEvent, Core, SynergyMutationContext>
    {
    }

    public class RemoveSynergyEvent : SubjectEvent<RemoveSynergyEvent, Core, SynergyMutationContext>
    {
    }
}
