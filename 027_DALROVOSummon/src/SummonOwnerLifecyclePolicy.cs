/*
 * Moves a summon between owner cores and reacts when its current owner core dies or is disabled.
 * SetOwner undoes the old owner's floating and body-interaction setup and its SummonManager
 * registration, stores the new owner, registers it only when it is non-null, and then reapplies
 * both setups. The death and disable handlers ignore any core other than the current owner; they
 * then either remove the summon with OwnerEnded or only clear the owner, depending on
 * DieWithOwner.
 */
namespace DALROVO.Summon
{
    internal static class SummonOwnerLifecyclePolicy
    {
        internal static void SetOwner(SummonComponent owner, DALROVO.CoreSystem.Core newOwner)
        {
            // Cleanup and unregistering run only when an owner was already set, so a first
            // assignment has no earlier setup to undo.
            if (owner.OwnerCore != null)
            {
                owner.CleanupFloatingRuntimeSetup();
                owner.CleanupBodyInteractionRuntimeSetup();
                MonoSingleton<SummonManager>.Instance?.Unregister(owner);
            }

            owner.OwnerLifecycleAssignOwner(newOwner);

            if (newOwner != null)
            {
                MonoSingleton<SummonManager>.Instance?.Register(newOwner, owner);
            }

            // Both setups are reapplied even when newOwner is null, so they run against a cleared
            // owner as well.
            owner.ApplyFloatingRuntimeSetup();
            owner.ApplyBodyInteractionRuntimeSetup();
        }

        internal static void HandleOwnerDeath(SummonComponent owner, DALROVO.CoreSystem.Core deadCore)
        {
            // A reference comparison, so a summon with no owner ignores a null core only if
            // OwnerCore is non-null.
            if (deadCore != owner.OwnerCore)
            {
                return;
            }

            if (owner.DieWithOwner)
            {
                owner.Remove(SummonRemovalReason.OwnerEnded);
                return;
            }

            owner.OwnerLifecycleClearOwner();
        }

        internal static void HandleOwnerDisable(SummonComponent owner, DALROVO.CoreSystem.Core disabledCore)
        {
            if (disabledCore != owner.OwnerCore)
            {
                return;
            }

            if (owner.DieWithOwner)
            {
                owner.Remove(SummonRemovalReason.OwnerEnded);
                return;
            }

            owner.OwnerLifecycleClearOwner();
        }
    }
}
