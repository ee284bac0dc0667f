namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// Broadcasts input sequence progress to the indicators that draw it.
    /// </summary>
    public class OnSequenceProgressEvent : BaseEvent<OnSequenceProgressEvent, SequenceProgressData>
    {
    }
}
