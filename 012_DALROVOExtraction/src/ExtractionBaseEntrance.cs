/*
 * Lets the player interact with a pickup in the main route to enter the extraction base.
 * Interaction calls TryEnter, which builds a base route from the serialized room name and runs the
 * access service's preparation (main save, runtime initialization, main-entry handoff). It then
 * asks the gateway to enter the base. If entry fails after preparation, the main-entry preparation
 * is cancelled, and either failure shows an alert.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem;
using DALROVO.Item;
using TelnoLio.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// World entry point for the minimal extraction loop. It must be placed in the main
    /// DALROVO route; it never replaces the main gameplay entrance.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class ExtractionBaseEntrance : POBPickup
    {
        private const string EnterBaseLabel = "Extraction_BaseTitle";

        protected override InteractionPurchaseTiming PurchaseTiming
            => InteractionPurchaseTiming.OnInteractStartBeforeAnimation;

        [SerializeField]
        private string extractionBaseRoomName = "ExtractionBaseRoom";

        /// <summary>
        /// The same gateway supplies the route availability check and performs the actual entry.
        /// </summary>
        private readonly DALROVOExtractionRoomGateway gateway = new DALROVOExtractionRoomGateway();

        public override void HandleInteract(CoreSystem.Core core)
        {
            TryEnter();
        }

        protected override void EnableInteractionAlert()
        {
            POBAlert.ShowInteractionPrompt(EnterBaseLabel, 5f);
        }

        public bool TryEnter()
        {
            ExtractionRoomRoute route = ExtractionRoomRoute.CreateBaseRoute(extractionBaseRoomName);
            if (!ExtractionBaseAccessService.TryPrepareEntrance(gateway.CanEnterExtractionBase, route))
            {
                POBAlert.ShowUITable("Extraction_EntryFailed", 2f);
                return false;
            }

            bool started = ExtractionBaseAccessService.TryEnterBase(gateway, route);
            if (started)
            {
                // Interaction prompts are cleared once entry has started.
                POBAlert.ClearGroup("interaction");
                return started;
            }

            // Preparation already handed ownership to extraction, so it is cancelled here to
            // return control to the main route.
            ExtractionRouteRuntime.CancelMainEntryPreparation();
            POBAlert.ShowUITable("Extraction_EntryFailed", 2f);
            return started;
        }
    }
}
