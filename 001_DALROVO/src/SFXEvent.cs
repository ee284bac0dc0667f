namespace DALROVO
{
    /// <summary>
    /// Asks the audio manager to play a sound effect.
    /// </summary>
    public sealed class SFXEvent : BaseEvent<SFXEvent, AudioInfo>
    {
    }
}
