/*
 * Drives one horse's lane row in a race display. Setup fills the icon and player-pick marker from
 * a snapshot and clears the rank text and any skill prompt; callers then push in rank, retirement
 * and progress. ShowSkillPrompt shows a prompt beside the horse icon and starts a coroutine that
 * lifts, shrinks and fades it before hiding it. That coroutine and SetProgress01 both reposition
 * the prompt through one method that reads the shared rise offset.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;
using Sirenix.OdinInspector;
using DALROVO.POBUtilities;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class HorseLaneItem : MonoBehaviour
    {
        /// <summary>
        /// Prompt tuning: the gap from the icon edge, the total upward drift, and the starting
        /// scale the prompt shrinks back from.
        /// </summary>
        private const float SkillPromptIconRightOffset = 5f;
        private const float SkillPromptRiseDistance = 8f;
        private const float SkillPromptPulseScale = 1.06f;

        [SerializeField] private Image iconImage;
        [SerializeField] private Image playerPickImage;
        [SerializeField] private Image retireImage;
        [SerializeField] private TextMeshProUGUI stateText;

        [Header("Progress UI")]
        [SerializeField] private Slider laneProgress;

        [Header("Skill Prompt")]
        [SerializeField] private GameObject skillPromptRoot;
        [SerializeField] private Image skillPromptIcon;
        [SerializeField] private Image skillPromptAccent;
        [SerializeField] private TextMeshProUGUI skillPromptText;
        [SerializeField] private CanvasGroup skillPromptCanvasGroup;
        [SerializeField] private Sprite defaultSkillPromptIcon;
        /// <summary>
        /// Running hide coroutine, or null when none is running.
        /// </summary>
        private Coroutine skillPromptRoutine;
        /// <summary>
        /// Upward offset on the prompt's anchored Y. The hide coroutine raises it, and show and
        /// reset set it back to zero.
        /// </summary>
        private float skillPromptRiseOffset;

        public void Setup(HorseSnapshot snapshot)
        {
            iconImage.sprite = snapshot.icon;
            retireImage.gameObject.SetActive(false);
            playerPickImage.gameObject.SetActive(snapshot.isPlayerPick);

            stateText.text = string.Empty;
            // Forces the next SetRealtimeRank call to write its text.
            lastRealtimeRank = -1;
            ResetSkillPrompt();
        }

        int lastRealtimeRank = -1;
        public void SetRealtimeRank(int rank)
        {
            // Repeated calls with an unchanged rank leave the text untouched.
            if (rank == lastRealtimeRank) return;
            stateText.SetText("No.{0}", rank);
            lastRealtimeRank = rank;
        }

        public void SetRetired()
        {
            retireImage.gameObject.SetActive(true);
        }

        public void SetProgress01(float t)
        {
            if (laneProgress) laneProgress.value = t;
            UpdateSkillPromptPosition();
        }

        public void ShowSkillPrompt(string text, Color color, float duration, Sprite icon = null)
        {
            if (!skillPromptRoot) return;
            // Cancels an earlier prompt so only one coroutine drives the rise offset, scale and
            // alpha.
            if (skillPromptRoutine != null) StopCoroutine(skillPromptRoutine);

            skillPromptRiseOffset = 0f;
            skillPromptRoot.SetActive(true);
            skillPromptRoot.transform.localScale = Vector3.one * SkillPromptPulseScale;
            if (skillPromptText)
            {
                skillPromptText.text = string.Empty;
                skillPromptText.gameObject.SetActive(false);
            }
            if (skillPromptAccent) skillPromptAccent.color = color;
            if (skillPromptIcon)
            {
                // A passed icon wins over the default. With neither, the Image has no sprite and
                // is tinted with the prompt colour, so it still shows as a coloured block.
                var promptIcon = icon ? icon : defaultSkillPromptIcon;
                skillPromptIcon.sprite = promptIcon;
                skillPromptIcon.color = promptIcon ? Color.white : color;
                skillPromptIcon.gameObject.SetActive(true);
            }
            if (skillPromptCanvasGroup)
            {
                skillPromptCanvasGroup.alpha = 1f;
                skillPromptCanvasGroup.interactable = false;
                skillPromptCanvasGroup.blocksRaycasts = false;
            }

            UpdateSkillPromptPosition();
            // Durations under 0.1 seconds, including zero or negative ones, are raised to 0.1 so
            // the prompt still shows briefly.
            skillPromptRoutine = StartCoroutine(HideSkillPromptAfter(Mathf.Max(duration, 0.1f)));
        }

        private void UpdateSkillPromptPosition()
        {
            if (!skillPromptRoot || skillPromptRoot.transform is not RectTransform promptTransform) return;

            var iconRect = iconImage ? iconImage.rectTransform : null;
            // Without an icon, or without a RectTransform on this item, only Y is set from the
            // rise offset and X stays as it is.
            if (!iconRect || transform is not RectTransform itemRect)
            {
                promptTransform.anchoredPosition = new Vector2(
                    promptTransform.anchoredPosition.x,
                    skillPromptRiseOffset);
                return;
            }

            var iconRightWorld = iconRect.TransformPoint(new Vector3(
                iconRect.rect.xMax,
                iconRect.rect.center.y,
                0f));
            var iconRightLocal = itemRect.InverseTransformPoint(iconRightWorld);

            float promptHalfWidth = Mathf.Max(promptTransform.rect.width, promptTransform.sizeDelta.x) * 0.5f;
            float minX = itemRect.rect.xMin + promptHalfWidth;
            float maxX = itemRect.rect.xMax - promptHalfWidth;
            // The prompt's centre goes half its width plus the gap to the right of the icon's
            // right-edge midpoint, clamped so the prompt stays inside the item. For example, an
            // edge at 40 with a half width of 30 gives 75, which is clamped to 70 in an item
            // spanning -100 to 100.
            float promptX = Mathf.Clamp(iconRightLocal.x + promptHalfWidth + SkillPromptIconRightOffset, minX, maxX);

            promptTransform.anchoredPosition = new Vector2(
                promptX,
                iconRightLocal.y + skillPromptRiseOffset);
        }

        private IEnumerator HideSkillPromptAfter(float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                float normalized = Mathf.Clamp01(elapsed / duration);
                // Rise eases from 0 to 8 units over the whole duration.
                skillPromptRiseOffset = Mathf.SmoothStep(0f, SkillPromptRiseDistance, normalized);
                if (skillPromptRoot)
                {
                    // Scale falls from 1.06 to 1 over the first quarter of the duration, giving
                    // 1.03 at normalized 0.125.
                    skillPromptRoot.transform.localScale = Vector3.one * Mathf.Lerp(
                        SkillPromptPulseScale,
                        1f,
                        Mathf.Clamp01(normalized * 4f));
                }
                if (skillPromptCanvasGroup)
                {
                    // Fully opaque for the first 65%, then fades linearly; normalized 0.825 gives
                    // alpha 0.5.
                    skillPromptCanvasGroup.alpha = normalized < 0.65f
                        ? 1f
                        : Mathf.Lerp(1f, 0f, Mathf.InverseLerp(0.65f, 1f, normalized));
                }
                UpdateSkillPromptPosition();
                // Unscaled time keeps the animation running when Time.timeScale is zero or slowed.
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (skillPromptCanvasGroup) skillPromptCanvasGroup.alpha = 0f;
            if (skillPromptRoot)
            {
                skillPromptRoot.transform.localScale = Vector3.one;
                skillPromptRoot.SetActive(false);
            }
            skillPromptRoutine = null;
        }

        /// <summary>
        /// Stops any running prompt and returns all prompt parts to their hidden defaults, with the
        /// default icon restored.
        /// </summary>
        private void ResetSkillPrompt()
        {
            if (skillPromptRoutine != null)
            {
                StopCoroutine(skillPromptRoutine);
                skillPromptRoutine = null;
            }
            if (skillPromptText)
            {
                skillPromptText.text = string.Empty;
                skillPromptText.gameObject.SetActive(false);
            }
            if (skillPromptIcon)
            {
                skillPromptIcon.sprite = defaultSkillPromptIcon;
                skillPromptIcon.color = Color.white;
                skillPromptIcon.gameObject.SetActive(true);
            }
            if (skillPromptCanvasGroup) skillPromptCanvasGroup.alpha = 0f;
            if (skillPromptRoot)
            {
                skillPromptRiseOffset = 0f;
                skillPromptRoot.transform.localScale = Vector3.one;
                skillPromptRoot.SetActive(false);
            }
        }
    }
}
