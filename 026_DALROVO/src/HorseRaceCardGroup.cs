/*
 * Serializable list of horse race card ids, edited in the inspector through a searchable string
 * field whose options come from the card id dropdown helper.
 */
using System;
using DALROVO.POBUtilities;
using Sirenix.OdinInspector;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public struct HorseRaceCardGroup
    {
        [SearchableString(nameof(GetHorseRaceCardIdOptions))]
        public string[] cardIds;

        private static System.Collections.Generic.IEnumerable<ValueDropdownItem<string>> GetHorseRaceCardIdOptions()
            => CardIdSelection.GetHorseRaceCardIdDropdownOptions();
    }
}
