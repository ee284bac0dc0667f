/*
 * Places a raid lever that needs two interactions to fire. The first interaction shows a toast
 * with the lever's localized name, its description and a confirm prompt. The second asks the
 * runtime service to activate the lever named by leverId. A single pending flag carries state
 * between the two interactions. It is cleared when the lever is disabled, when its interaction is
 * disabled, or when the lever is found already active.
 */
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using TelnoLio.UI.Toast;

namespace DALROVO.Extraction
{
    public sealed class ExtractionLeverActor : POBPickup
    {
        [SerializeField] private string leverId;

        /// <summary>
        /// Set by the first interaction and used up by the second. It is not tied to the 5-second
        /// toast, so it stays set until the next interaction or a disable.
        /// </summary>
        private bool confirmationPending;

        protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.LogicalExtractionAction;

        protected override void OnEnable()
        {
            base.OnEnable();
            SetPickupSprite(ExtractionItemIconResolver.ResolveFallbackSprite());
            graphics.color = new Color(0.38f, 1f, 0.55f);
        }

        public override void HandleInteract(Core core)
        {
            TryPreviewOrActivate();
        }

        public override void DisableInteraction()
        {
            confirmationPending = false;
            base.DisableInteraction();
        }

        protected override void OnDisable()
        {
            confirmationPending = false;
            base.OnDisable();
        }

        public bool TryPreviewOrActivate()
        {
            // A disabled feature, a missing runtime service, or no lever with this id in the
            // active raid all end in the same failure toast and return false.
            if (!ExtractionFeatureSwitch.Enabled
                || !ExtractionRuntimeContext.TryGetService(out var service)
                || !service.TryGetActiveRaidLeverView(leverId, out var view))
            {
                POBAlert.ShowUITable("Extraction_ActionFailed");
                return false;
            }

            if (view.Activated)
            {
                confirmationPending = false;
                POBAlert.ShowUITable("Extraction_LeverActivated");
                return true;
            }

            if (!confirmationPending)
            {
                confirmationPending = true;
                var lever = BasePanel.LocalizeUIContent(view.DisplayNameKey);
                var description = BasePanel.LocalizeUIContent(view.DescriptionKey);
                var confirm = BasePanel.LocalizeUIContent("Extraction_LeverConfirm");
                POBAlert.Show(
                    lever + "\n" + description + "\n" + confirm,
                    5f,
                    ToastSeverity.Info,
                    ToastAnchor.BottomCenter);
                return true;
            }

            // Cleared before activating, so a failed attempt starts the confirm cycle again on the
            // next interaction.
            confirmationPending = false;
            var activated = TryActivate();
            POBAlert.ShowUITable(activated ? "Extraction_LeverActivated" : "Extraction_ActionFailed");
            return activated;
        }

        public bool TryActivate()
        {
            // AlreadyActivated counts as success, so a lever activated elsewhere between the two
            // interactions still reports true.
            return ExtractionFeatureSwitch.Enabled
                   && ExtractionRuntimeContext.TryGetService(out var service)
                   && service.TryActivateRaidLever(leverId, out var result)
                   && (result == ExtractionLeverActivationResult.Activated
                       || result == ExtractionLeverActivationResult.AlreadyActivated);
        }
    }
}
