/*
 * Displays one buff's icon, elapsed-time mask, stack text and countdown from a BuffDisplayEntry.
 * An entry with no stacks deactivates the icon instead.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DALROVO
{
    public class BuffUI : MonoBehaviour
    {
        [SerializeField] Image icon;
        [SerializeField] Image iconMask;
        [SerializeField] TMP_Text timer;
        [SerializeField] TMP_Text currentStacks;
        BuffDisplayEntry currentEntry;

        public void UpdateBuffUI(BuffDisplayEntry entry)
        {
            if (entry.Stacks <= 0)
            {
                gameObject.SetActive(false);
                return;
            }

            currentEntry = entry;
            if (icon.sprite != entry.BuffData.BuffIcon)
                icon.sprite = entry.BuffData.BuffIcon;

            // Mask shows the elapsed fraction: duration 10 with 4 remaining gives 0.6. A zero
            // duration gives 0.
            iconMask.fillAmount = entry.Duration > 0f
                ? 1f - entry.RemainingTime / entry.Duration
                : 0f;
            SetLayerAmount(entry.Stacks, entry.MaxStacks, entry.RemainingTime);
        }

        /// <summary>
        /// The duration parameter receives the entry's remaining time.
        /// </summary>
        void SetLayerAmount(int stacks, int maxStacks, float duration)
        {
            currentStacks.text = BuffDisplayPresenter.FormatStackText(stacks, maxStacks);

            if (!timer)
                return;

            // The timer text is cleared when stacks are zero or the buff has no countdown (a
            // permanent buff keeps a remaining time of 0). Otherwise it is shown.
            if (stacks == 0 || duration <= 0f)
            {
                timer.text = null;
                return;
            }

            // Shows one decimal below a second and whole seconds otherwise: 0.73 shows "0.7" and
            // 12.4 shows "12".
            timer.text = duration < 1f ? duration.ToString("F1") : duration.ToString("F0");
        }
    }
}
