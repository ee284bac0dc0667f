using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// A narrow request that an effect sends to the player; the Player decides whether to change
    /// state. SourceCore is the attacker when the request comes from a hit, null otherwise.
    /// </summary>
    public readonly struct PlayerStateRequest
    {
        public PlayerStateRequest(PlayerStateRequestType requestType, Core sourceCore,
            PerfectDodgeFacingMode facingMode, PerfectDodgeTargetMode targetMode,
            PerfectDodgeResourcePolicy resourcePolicy)
        {
            RequestType = requestType;
            SourceCore = sourceCore;
            FacingMode = facingMode;
            TargetMode = targetMode;
            ResourcePolicy = resourcePolicy;
        }

        public PlayerStateRequestType RequestType { get; }
        public Core SourceCore { get; }
        public PerfectDodgeFacingMode FacingMode { get; }
        public PerfectDodgeTargetMode TargetMode { get; }
        public PerfectDodgeResourcePolicy ResourcePolicy { get; }
    }
}
