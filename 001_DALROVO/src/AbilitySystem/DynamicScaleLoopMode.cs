namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// None plays once; Restart jumps back to the start; Yoyo plays back and forth.
    /// </summary>
    public enum DynamicScaleLoopMode
    {
        None,
        Restart,
        Yoyo
    }
}
