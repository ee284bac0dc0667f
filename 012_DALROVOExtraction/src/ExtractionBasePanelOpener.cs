/*
 * Opens the extraction base panel when the player interacts with this pickup, but only while the
 * extraction feature is on, its runtime service exists and a panel manager is present. While
 * enabled, it asks the warmup scheduler to prepare that panel. On disable, it cancels the request
 * under the same per-instance reason.
 */
using DALROVO.Item;

namespace DALROVO.Extraction
{
    public sealed class ExtractionBasePanelOpener : POBPickup
    {
        private const string OpenPanelLabel = "Extraction_OpenBasePanel";

        private string warmupReason;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (CanOpenPanel())
                PanelWarmupScheduler.Enqueue(POBPanelKey.ExtractionBasePanel, WarmupReason, false);
        }

        protected override void OnDisable()
        {
            PanelWarmupScheduler.CancelReason(WarmupReason);
            base.OnDisable();
        }

        public override void HandleInteract(CoreSystem.Core core)
        {
            // Interaction alerts are cleared only when the panel actually opened.
            if (TryOpen())
                POBAlert.ClearGroup("interaction");
        }

        public bool TryOpen()
        {
            return CanOpenPanel() && PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.ExtractionBasePanel);
        }

        protected override void EnableInteractionAlert()
        {
            POBAlert.ShowInteractionPrompt(OpenPanelLabel, 5f);
        }

        private bool CanOpenPanel()
        {
            return ExtractionFeatureSwitch.Enabled &&
                   ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) &&
                   PanelManager.Instance != null;
        }

        /// <summary>
        /// Built once from the instance ID, so the enqueue and the later cancel use one identical
        /// key per opener.
        /// </summary>
        private string WarmupReason => warmupReason ??= $"{nameof(ExtractionBasePanelOpener)}.{GetInstanceID()}";
    }
}
