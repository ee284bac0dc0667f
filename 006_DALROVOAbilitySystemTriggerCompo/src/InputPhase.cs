namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// The point of a press an input trigger reacts to: pressed, held and updated, or released.
    /// </summary>
    public enum InputPhase
    {
        Started,
        Performed,
        Cancelled
    }
}
