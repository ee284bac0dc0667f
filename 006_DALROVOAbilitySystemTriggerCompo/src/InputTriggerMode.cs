namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// One input, several held together within a tolerance, or several in order.
    /// </summary>
    public enum InputTriggerMode
    {
        Single,
        Combo,
        Sequence
    }
}
