/*
 * Buff series ids. InspectorName gives each one a slash-separated path, which Unity's inspector
 * shows as nested submenus in the enum dropdown.
 */
using UnityEngine;

namespace DALROVO
{
    public enum BuffSeries
    {
        /// <summary>
        /// None is the first value, so zero and any default-initialised field mean no series.
        /// </summary>
        None,
        [InspectorName("Series/Bleed/BleedSeries")]
        BleedSeries,
        [InspectorName("Series/Poison/PoisonSeries")]
        PoisonSeries,
        [InspectorName("Series/Fire/FireSeries")]
        FireSeries,
        [InspectorName("Series/Buff/Buff_Series_1")]
        Buff_Common_Series_1,
        [InspectorName("Series/Debuff/Debuff_Ability_Series_1")]
        Debuff_Ability_Series_1,
        [InspectorName("Series/Debuff/Debuff_Physical_Series_1")]
        Debuff_Physical_Series_1,
        [InspectorName("Series/Debuff/Common_DeBuff_1")]
        Common_DeBuff_1,
        [InspectorName("Series/Debuff/Debuff_Common_Series_1")]
        Debuff_Common_Series_1,
        [InspectorName("Series/Buff/Buff_Keepsake_Yuki_Series_1")]
        Buff_Keepsake_Yuki_Series_1,
        [InspectorName("Series/Buff/Buff_Keepsake_Yuki_Series_2")]
        Buff_Keepsake_Yuki_Series_2,
        [InspectorName("Series/Buff/Buff_Keepsake_Yuki_Series_3")]
        Buff_Keepsake_Yuki_Series_3,
        [InspectorName("Series/Buff/Enemy/Horserace_Buff")]
        Horserace_Buff,
        [InspectorName("Series/Buff/BStrength_Buff")]
        BStrength_Buff,
        [InspectorName("Series/Buff/Weapon_CardMaster")]
        Weapon_CardMaster,
        /// <summary>
        /// Unity serializes enum fields as integers, so new series belong at the end. Inserting or
        /// reordering would shift values already saved in assets.
        /// </summary>
        [InspectorName("Series/Buff/Coin_26_Buff_Series")]
        Coin_26_Buff_Series,
    }
}
