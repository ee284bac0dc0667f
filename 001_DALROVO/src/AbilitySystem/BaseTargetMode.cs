namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Which Core an effect acts on. FromTrigger (0) is the default: the target the trigger passes
    /// in. Self is the ability's holder, Source the trigger context's source. Trigger and None are
    /// read by install-style effects (Trigger: the trigger's source; None: the holder).
    /// </summary>
    public enum BaseTargetMode
    {
        FromTrigger,
        Self,
        Source,
        Trigger,
        None,
    }
}
