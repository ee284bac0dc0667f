/*
 * A world pickup for a dropped raid item: interacting asks the runtime service to move the item
 * into the corpse-reclaimable container, and the actor is hidden only if that succeeds. Configure
 * stores the ids and sets the icon, tint and shown name.
 */
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    ///     A physical dropped item in the active room. Pickup moves it into the corpse/reclaimable
    ///     container and hides the actor.
    /// </summary>
    public sealed class ExtractionDroppedItemActor : POBPickup
    {
        [SerializeField] private string itemInstanceId;
        [SerializeField] private string definitionId;

        public string ItemInstanceId => itemInstanceId;
        protected override InteractionPurchaseTiming PurchaseTiming =>
            InteractionPurchaseTiming.AfterInteractionAndCanCollect;

        /// <summary>
        /// The actor stays visible and nothing happens when the feature is off, no service is
        /// registered, or the pickup call fails.
        /// </summary>
        public override void HandleInteract(Core core)
        {
            if (!ExtractionFeatureSwitch.Enabled ||
                !ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) ||
                !service.TryPickupDroppedItem(
                    itemInstanceId, ExtractionInventoryContainerType.CorpseReclaimable,
                    out _))
                return;
            gameObject.SetActive(false);
        }

        public void Configure(string instanceId, string itemDefinitionId)
        {
            itemInstanceId = instanceId;
            definitionId = itemDefinitionId;
            Sprite icon = null;
            // The icon is resolved through the service when one exists; without a service, or if
            // nothing resolves, the fallback sprite is used.
            if (ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
                ExtractionItemIconResolver.TryResolve(service, definitionId, out icon);
            icon ??= ExtractionItemIconResolver.ResolveFallbackSprite();
            SetPickupSprite(icon);
            graphics.color = new Color(0.95f, 0.72f, 0.22f);
            ShowPickupDescription(ExtractionItemNameResolver.Resolve(definitionId));
        }
    }
}
