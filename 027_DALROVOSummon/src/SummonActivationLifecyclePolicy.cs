/*
 * Fixes the order of setup and teardown a SummonComponent runs when enabled or disabled. Enabling
 * clears pooled and target state before subscribing to events, and disabling notifies before
 * removal, unsubscribes, cleans runtime setups, then unregisters from SummonManager when an
 * instance exists.
 */
using DALROVO;

namespace DALROVO.Summon
{
    internal static class SummonActivationLifecyclePolicy
    {
        internal static void OnEnable(SummonComponent owner)
        {
            owner.ActivationResetPooledRuntimeState();
            owner.ActivationClearTargetState();
            owner.ActivationSubscribeCoreLifecycleEvents();

            if (owner.ActivationShouldSubscribeOwnerDamage)
            {
                owner.ActivationSubscribeOwnerDamage();
            }
        }

        internal static void OnDisable(SummonComponent owner)
        {
            owner.ActivationNotifyBeforeRemove();
            owner.ActivationUnsubscribeCoreLifecycleEvents();
            owner.ActivationUnsubscribeOwnerDamage();
            owner.CleanupFloatingRuntimeSetup();
            owner.CleanupBodyInteractionRuntimeSetup();
            MonoSingleton<SummonManager>.Instance?.Unregister(owner);
        }
    }
}
