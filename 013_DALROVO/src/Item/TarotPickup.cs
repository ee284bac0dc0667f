/*
 * Hands its configured tarot deck and pick count to the divination presentation for the core, then
 * continues with the base panel pickup's interaction.
 */
using DALROVO.CoreSystem;
using DALROVO.UI;
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.Item
{
    public class TarotPickup : PanelPickup
    {
        [SerializeField] private TarotCardSO[] tarotDeck;
        [SerializeField, Range(1, 9)] private int pickCount = 3;

        public override void HandleInteract(Core core)
        {
            // The tarot has to be set before the base call, so the panel opened there can use this
            // deck and pick count.
            POBDivinationPresentation.SetTarot(core, tarotDeck, pickCount);
            base.HandleInteract(core);
        }
    }
}
