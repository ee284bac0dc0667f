namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Whether a scale lives for the current trigger execution only, or for as long as the
    /// ability stays installed.
    /// </summary>
    public enum DynamicScaleApplicationMode
    {
        CurrentTriggerExecution,
        WhileInstalled
    }
}
