using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// One scale request: the token that identifies its source, the profile that drives it, the
    /// channels it reaches, whether hit box offsets scale too, and the trigger target it came with.
    /// </summary>
    public readonly struct DynamicScaleRequest
    {
        public readonly DynamicScaleToken Token;
        public readonly DynamicScaleProfile Profile;
        public readonly DynamicScaleChannel Channels;
        public readonly bool ScaleOffset;
        public readonly Core Target;

        public DynamicScaleRequest(DynamicScaleToken token, DynamicScaleProfile profile, DynamicScaleChannel channels, bool scaleOffset, Core target)
        {
            Token = token;
            Profile = profile;
            Channels = channels;
            ScaleOffset = scaleOffset;
            Target = target;
        }
    }
}
