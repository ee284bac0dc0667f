/*
 * Places a raid lock that, on interaction, asks the runtime service to unlock the raid lock named
 * by lockId, with no confirmation step and no toast.
 */
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;

namespace DALROVO.Extraction
{
    public sealed class ExtractionLockActor : POBPickup
    {
        [SerializeField] private string lockId;

        protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.LogicalExtractionAction;

        protected override void OnEnable()
        {
            base.OnEnable();
            SetPickupSprite(ExtractionItemIconResolver.ResolveFallbackSprite());
            graphics.color = new Color(1f, 0.72f, 0.22f);
        }

        public override void HandleInteract(Core core)
        {
            TryUnlock();
        }

        public bool TryUnlock()
        {
            // Succeeds only with the feature on, a service present, and a result of Unlocked or
            // AlreadyUnlocked, so interacting again with an open lock still returns true.
            return ExtractionFeatureSwitch.Enabled
                   && ExtractionRuntimeContext.TryGetService(out var service)
                   && service.TryUnlockRaidLock(lockId, out var result)
                   && (result == ExtractionUnlockResult.Unlocked
                       || result == ExtractionUnlockResult.AlreadyUnlocked);
        }
    }
}
