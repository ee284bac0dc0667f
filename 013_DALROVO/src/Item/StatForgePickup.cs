/*
 * Opens a stat forge card selection for the interacting core, with the purchase held until the
 * panel closes and checked beforehand. If the panel cannot open, the pickup disables itself.
 */
using DALROVO.CoreSystem;
using DALROVO.UI;
using TelnoLio.UI;
using UnityEngine;

namespace DALROVO.Item
{
    public class StatForgePickup : POBPickup
    {
        protected override bool IsPhysicalItemPickup => true;
        protected override InteractionPurchaseTiming PurchaseTiming =>
            InteractionPurchaseTiming.UntilPanelClosed;
        protected override bool PrecheckPurchaseWhenDeferred => true;

        protected override void OnEnable()
        {
            base.OnEnable();
            SpawnLootParticle(ItemRarity.V);
        }

        public override void HandleInteract(Core core)
        {
            bool opened = GameplaySelectionPanelRouter.TryOpenCardSelection(
                CardSelectionRequest.ForStatForge(core, this));

            if (!opened)
            {
                Disable();
            }
        }
    }
}
