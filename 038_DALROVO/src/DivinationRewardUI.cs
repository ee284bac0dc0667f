/*
 * Fills one divination reward row from a DivinationReward and an optional multiplier. It sets the
 * description text, tints the background green or red by whether the reward counts as positive,
 * and shows a signed, rounded value and the buff icon when there is one.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// Divination reward row widget.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")]
    public class DivinationRewardUI : MonoBehaviour
    {
        /// <summary>
        /// Each serialized reference is optional: Setup checks every one before writing, so an
        /// unassigned field just leaves that part of the row untouched.
        /// </summary>
        [SerializeField] private Image rewardIcon;
        [SerializeField] private TMP_Text rewardText;
        [SerializeField] private TMP_Text rewardValue;
        [SerializeField] private Image backgroundImage;

        [SerializeField] private Color positiveColor = new Color(0.2f, 0.8f, 0.3f, 0.3f);
        [SerializeField] private Color negativeColor = new Color(0.8f, 0.2f, 0.2f, 0.3f);
        [SerializeField] private Color neutralColor = new Color(0.5f, 0.5f, 0.5f, 0.3f);

        public void Setup(DivinationReward reward, float multiplier = 1f)
        {
            if (rewardText)
                rewardText.text = reward.Description;

            // Whether the reward counts as positive depends on the type: a Buff is good when the
            // multiplier is positive, a DeBuff is good only when the multiplier flips it negative,
            // and numeric rewards are good when IntValue times multiplier is above zero.
            bool isPositive = reward.Type switch
            {
                DivinationRewardType.Buff => multiplier > 0f,
                DivinationRewardType.DeBuff => multiplier < 0f,
                DivinationRewardType.Health => true,
                DivinationRewardType.Gold => reward.IntValue * multiplier > 0f,
                DivinationRewardType.Experience => reward.IntValue * multiplier > 0f,
                DivinationRewardType.MaxHealth => reward.IntValue * multiplier > 0f,
                DivinationRewardType.Weapon => true,
                DivinationRewardType.RemoveBuffs => false,
                DivinationRewardType.RemoveDeBuffs => true,
                _ => true,
            };

            if (backgroundImage)
                backgroundImage.color = isPositive ? positiveColor : negativeColor;

            if (rewardValue)
            {
                // The multiplier's sign is dropped here, so the displayed sign comes from IntValue
                // alone. For example, IntValue 4 with multiplier -1.5 shows "+6", IntValue -3 with
                // multiplier 1 shows "-3", and zero shows "0".
                int value = Mathf.RoundToInt(reward.IntValue * Mathf.Abs(multiplier));
                rewardValue.text = value > 0 ? string.Format("+{0}", value) : value.ToString();
            }

            if (rewardIcon && reward.BuffRef != null)
                rewardIcon.sprite = reward.BuffRef.BuffIcon;
        }
    }
}
