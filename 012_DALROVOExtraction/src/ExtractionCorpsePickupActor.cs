using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Scene interaction entry for one corpse instance. The actor holds only
    /// the stable extraction runtime corpse id and defers loot state to the loot panel.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionCorpsePickupActor : POBPickup
    {
        [SerializeField] private string corpseId;

        public string CorpseId => corpseId;
        protected override InteractionPurchaseTiming PurchaseTiming => InteractionPurchaseTiming.OnRelease;

        public void Configure(string corpseId)
        {
            this.corpseId = corpseId;
        }

        /// <summary>
        /// Each guard exits silently with no alert, unlike the container actor.
        /// </summary>
        public override void HandleInteract(Core core)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out _))
            {
                return;
            }

            if (PanelManager.Instance == null)
            {
                return;
            }

            // The panel keeps this actor so it can deactivate it once the corpse is empty.
            PanelManager.Instance.OpenRegisteredPanel<ExtractionCorpseLootPanel>(
                POBPanelKey.ExtractionCorpseLootPanel,
                panel => panel.Configure(corpseId, this));
        }

        /// <summary>
        /// Called by the loot panel when the bound corpse has no remaining
        /// inventory items. The actor deactivates its game object so it no longer
        /// receives interaction prompts.
        /// </summary>
        public void NotifyEmptied()
        {
            gameObject.SetActive(false);
        }
    }
}
