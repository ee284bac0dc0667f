namespace DALROVO
{
    /// <summary>
    /// Asks the audio manager to play a user interface sound.
    /// </summary>
    public sealed class UIAudioEvent : BaseEvent<UIAudioEvent, AudioInfo>
    {
    }
}
