/*
 * Serializable data for a horse race setup. It holds each horse's icon and name, the cards or card
 * groups given to a horse by its odds rank, and a per-horse snapshot with its index, icon, odds
 * and whether the player picked it. None of these types has any behavior of its own.
 */
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{

    [System.Serializable, MovedFrom(true, null, "DALROVO.Runtime", null)]
    public struct HorseGroup
    {
        public Sprite Icon;

        /// <summary>
        /// The nameof reference ties this string to the provider method, so renaming that method
        /// updates or breaks this at compile time instead of silently pointing at nothing.
        /// </summary>
        [SearchableString(nameof(SearchableProvider.GetAllEntityNames))]
        public string HorseName;
    }
    [System.Serializable, MovedFrom(true, null, "DALROVO.Runtime", null)]
    public struct OddsCardConfig
    {
        [Tooltip("赔率排名（1=最强，赔率最低）")]
        public int rank;

        [Tooltip("该排名的马装的卡")]
        public CardDataSO[][] cards;
    }
    [System.Serializable, MovedFrom(true, null, "DALROVO.Runtime", null)]
    public struct OddsCardIdConfig
    {
        [Tooltip("赔率排名（1=最强，赔率最低）")]
        public int rank;

        [Tooltip("该排名的马装的卡组")]
        public HorseRaceCardGroup[] cardGroups;
    }
    [System.Serializable, MovedFrom(true, null, "DALROVO.Runtime", null)]
    public struct HorseSnapshot
    {
        public int index;
        public Sprite icon;
        /// <summary>
        /// True for the horse the player chose, so one snapshot list can describe the whole field
        /// together with the player's choice.
        /// </summary>
        public bool isPlayerPick;
        public float odds;
    }
}
