/*
 * Ends a summon's life in one of two ways. RemoveWithDeathEffects fires the before-death callback
 * and the before-remove notification, unregisters from the SummonManager, and then lets the Death
 * component die without its death event, or else deactivates the root. RemoveSilently skips the
 * death callback, cleans up floating setup, and returns the root to the pool. Remove chooses
 * between them using ProgrammaticRemovalPresentation alone; the reason is not consulted. Die
 * always uses death effects.
 */
using DALROVO.AssetsSystem;

namespace DALROVO.Summon
{
    internal static class SummonRemovalLifecyclePolicy
    {
        internal static void Die(SummonComponent owner)
        {
            RemoveWithDeathEffects(owner);
        }

        internal static void Remove(SummonComponent owner, SummonRemovalReason reason)
        {
            if (owner.ProgrammaticRemovalPresentation == SummonRemovalPresentation.Silent)
            {
                RemoveSilently(owner);
                return;
            }

            RemoveWithDeathEffects(owner);
        }

        internal static void RemoveWithDeathEffects(SummonComponent owner)
        {
            owner.RemovalLifecycleInvokeBeforeDeath();
            // Before-death runs first, then the once-only before-remove notification.
            NotifyBeforeRemove(owner);

            // The summon leaves the manager before its Death component or root deactivation runs.
            MonoSingleton<SummonManager>.Instance?.Unregister(owner);

            var death = owner.RemovalLifecycleDeath;
            if (death != null)
            {
                // Preserve existing presentation/VFX behavior for live removals.
                death.DieWithOutDeathEvent();
                return;
            }

            // Fail closed when no Death component exists but still disable deterministically.
            owner.RemovalLifecycleRoot?.SetActive(false);
        }

        internal static void RemoveSilently(SummonComponent owner)
        {
            NotifyBeforeRemove(owner);
            MonoSingleton<SummonManager>.Instance?.Unregister(owner);
            // Floating setup is cleaned up here because this path skips the Death component.
            owner.CleanupFloatingRuntimeSetup();
            var root = owner.RemovalLifecycleRoot;
            if (root != null)
            {
                AssetsManager.ReturnObjectToPool(root, false, false);
            }
        }

        internal static void NotifyBeforeRemove(SummonComponent owner)
        {
            if (owner.RemovalLifecycleHasNotifiedBeforeRemove)
            {
                return;
            }

            // The flag is set before the callback runs, so a removal started from inside the
            // callback does not notify a second time.
            owner.RemovalLifecycleMarkNotifiedBeforeRemove();

            owner.RemovalLifecycleInvokeBeforeRemove();
        }
    }
}
