/*
 * Door pickup that blocks a 2D collider until the extraction service opens the door for the active
 * raid. On enable, it asks the service whether this door is already open and shows the matching
 * state. An interaction asks the service to open the door and, on a confirmed or already-unlocked
 * result, switches to the open state.
 */
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO.Extraction
{
    public sealed class ExtractionKeyDoorActor : POBPickup
    {
        /// <summary>
        /// Keeps values saved under the old lockId name when scenes or prefabs are loaded.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("lockId")]
        private string doorId;
        [SerializeField]
        private Collider2D blockingCollider;
        [SerializeField]
        private GameObject closedVisual;

        protected override InteractionPurchaseTiming PurchaseTiming =>
            InteractionPurchaseTiming.BeforeEffect;

        protected override void OnEnable()
        {
            base.OnEnable();
            SetPickupSprite(ExtractionItemIconResolver.ResolveFallbackSprite());
            graphics.color = new Color(0.82f, 0.68f, 0.20f);
            // A missing runtime service counts as closed.
            bool opened = ExtractionRuntimeContext.TryGetService(out var service) &&
                          service.IsActiveRaidKeyDoorOpened(doorId);
            ApplyOpenedState(opened);
        }

        public override void HandleInteract(Core core)
        {
            // The checks run in order and stop at the first failure; any result other than
            // Confirmed or AlreadyUnlocked counts as a failure and leaves the door as it is.
            if (!ExtractionFeatureSwitch.Enabled ||
                !ExtractionRuntimeContext.TryGetService(out var service) ||
                !service.TryOpenRaidKeyDoor(doorId, out var result) ||
                (result != ExtractionUnlockResult.Confirmed &&
                 result != ExtractionUnlockResult.AlreadyUnlocked))
            {
                POBAlert.ShowUITable("Extraction_ActionFailed", 2f, TelnoLio.UI.Toast.ToastSeverity.Info);
                return;
            }

            ApplyOpenedState(true);
        }

        private void ApplyOpenedState(bool opened)
        {
            if (blockingCollider != null)
            {
                // The collider is moved to the Platform layer on every call, open or closed; only
                // its enabled flag depends on the state.
                blockingCollider.gameObject.layer = LayerMask.NameToLayer("Platform");
                blockingCollider.enabled = !opened;
            }

            if (closedVisual != null)
            {
                closedVisual.SetActive(!opened);
            }

            graphics.enabled = !opened;
            if (opened)
            {
                DisablePickupCompletely();
            }
        }
    }
}
