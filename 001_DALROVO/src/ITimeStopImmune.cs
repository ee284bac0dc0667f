namespace DALROVO
{
    /// <summary>
    /// Legacy time-stop opt-out marker.
    /// <para>
    /// This path locally disables Animators and is kept only for migration. New
    /// gameplay/UI/FX code should enter a POB time freeze domain instead.
    /// </para>
    /// </summary>
    [System.Obsolete("Use POBTimeSystem domain-based freeze instead. Will be removed in a future version.")]
    public interface ITimeStopImmune
    {
        /// <summary>Called when time stop begins. Freeze animations, cooldowns, etc.</summary>
        void OnTimeStopBegin();

        /// <summary>Called when time stop ends. Restore animations, cooldowns, etc.</summary>
        void OnTimeStopEnd();
    }
}
