/*
 * Sets the fate balance for the interacting core from its config, then lets the base panel pickup
 * handle the interaction.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Item
{
    public class FateBalancePickup : PanelPickup
    {
        [SerializeField] private FateBalanceConfig config;

        public override void HandleInteract(Core core)
        {
            POBDivinationPresentation.SetFateBalance(core, config);
            base.HandleInteract(core);
        }
    }
}
