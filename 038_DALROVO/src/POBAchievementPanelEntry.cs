/*
 * Renders one achievement row from a definition, its state and a 0–1 progress value. A hidden
 * achievement that is not yet unlocked has its icon, title and description masked.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelnoLio.Achievement;

namespace DALROVO
{
    /// <summary>
    /// Achievement row widget.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")]
    public sealed class POBAchievementPanelEntry : MonoBehaviour
    {
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text descriptionText;
        [SerializeField] private TMP_Text progressText;
        [SerializeField] private Slider progressSlider;
        [SerializeField] private GameObject hiddenOverlay;
        [SerializeField] private GameObject completedMarker;

        public void Bind(AchievementSO achievement, AchievementState state, float progress01)
        {
            // A null or destroyed definition leaves whatever the row showed before.
            if (!achievement)
                return;

            bool isUnlocked = state is AchievementState.Unlocked or AchievementState.Displayed;
            // Hidden achievements reveal their real content once they are Unlocked or Displayed.
            bool hidden = achievement.IsHidden && !isUnlocked;

            if (icon)
            {
                icon.sprite = hidden ? null : achievement.Icon;
                // The icon image is disabled rather than showing an empty sprite.
                icon.enabled = !hidden && achievement.Icon != null;
            }

            if (titleText)
                titleText.SetText(hidden ? "???" : achievement.DisplayName, true);
            if (descriptionText)
                descriptionText.SetText(hidden ? string.Empty : achievement.Description, true);
            if (progressSlider)
                progressSlider.SetValueWithoutNotify(Mathf.Clamp01(progress01));
            if (progressText)
                progressText.SetText(string.Format("{0}%", Mathf.RoundToInt(Mathf.Clamp01(progress01) * 100f)), true);
            if (hiddenOverlay)
                hiddenOverlay.SetActive(hidden);
            if (completedMarker)
                completedMarker.SetActive(isUnlocked);
        }
    }
}
