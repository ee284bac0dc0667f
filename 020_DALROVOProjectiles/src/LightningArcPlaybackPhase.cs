/*
 * Names four playback stages for a lightning arc, from active through fade to complete.
 */
namespace DALROVO.Projectiles
{
    public enum LightningArcPlaybackPhase
    {
        Active,
        PostReleaseHold,
        Fade,
        Complete
    }
}
