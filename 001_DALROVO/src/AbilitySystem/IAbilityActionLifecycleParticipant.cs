/*
 * Contract for joining an ability action: try to commit, then hear which phase ended it.
 */
namespace DALROVO.AbilitySystem
{
    public interface IAbilityActionLifecycleParticipant
    {
        AbilityActionCommitResult TryCommit();
        void OnTerminated(AbilityActionPhase terminalPhase);
    }
}
