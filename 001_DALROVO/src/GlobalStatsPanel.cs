/*
 * Shows a coin count on the panel as a sprite tag for the coin resource followed by an abbreviated
 * number.
 */
using UnityEngine;
using TMPro;

namespace DALROVO
{
    public class GlobalStatsPanel : MonoSingleton<GlobalStatsPanel>
    {
        [SerializeField]
        private TextMeshProUGUI text;

        public void UpdateText(long value)
        {
            text.text = string.Format("<sprite name={0}> {1}", 
                ResourceType.Coin, FormatLong(value));
        }

        /// <summary>
        /// Picks the largest unit that fits and keeps up to two decimals: 1,234,567 gives "1.23M",
        /// 1,500 gives "1.5K" and 999 gives "999". Negative values take the unabbreviated N0
        /// branch.
        /// </summary>
        public static string FormatLong(long value)
        {
            if (value >= 1_000_000L)
            {
                if (value >= 1_000_000_000_000L)
                    return (value / 1000000000000.0).ToString("0.##") + "T";
                else if (value >= 1_000_000_000L)
                    return (value / 1000000000.0).ToString("0.##") + "B";
                else
                    return (value / 1000000.0).ToString("0.##") + "M";
            }
            else if (value >= 1_000L)
                return (value / 1000.0).ToString("0.##") + "K";
            else
                return value.ToString("N0");
        }
    }
}
