/*
 * Holds per-target attack bookkeeping: tracked id, last health, two frame counters and a
 * suppression window.
 */
namespace DALROVO
{
    public struct PlayerAutoPilotAttackWatchdogState
    {
        public int TargetId;
        public float LastHealth;
        public int NoProgressFrames;
        public int NonEngagedFrames;
        public int SuppressedTargetId;
        public int SuppressUntilFrame;
    }
}
