namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// Where a sequence's progress indicator shows: on the HUD, over the player in world space, or
    /// both.
    /// </summary>
    public enum SequenceDisplayMode
    {
        Hud,
        WorldSpace,
        Both
    }
}
