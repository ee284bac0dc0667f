/*
 * Lets Animator events trigger effects whose timing follows the Animator's playback speed. Awake
 * routes every feedback in every assigned player to the shaker channel from EffectsConfig, and
 * each event method then scales its effect by the current speed before playing it.
 */
using DG.Tweening;
using MoreMountains.Feedbacks;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Attach to an Animator GameObject. Wires Animation Events to screen-shatter, PlayFeedbacks and
    /// PlayFeedbacksInfo, all honoring the Animator speed so FX lifetimes track slowed/sped animations.
    /// </summary>
    public class AnimationEffectsTrigger : MonoBehaviour
    {
        [SerializeField] private MMF_Player[] feedbacks;
        [SerializeField] private FeedBacksInfo[] feedbacksInfos;

        private Animator animator;
        /// <summary>
        /// Falls back to 1 when the object has no Animator, so effects then play at normal rate.
        /// </summary>
        private float speed => animator ? animator.speed : 1;

        private void Awake()
        {
            animator = GetComponent<Animator>();

            foreach (var player in feedbacks)
            {
                // Sets the channel on each feedback so its shakes reach shakers on the configured
                // channel.
                foreach (var feedback in player.FeedbacksList)
                {
                    feedback.Channel = ConfigInitSingleton<EffectsConfig>.Current.MMShakerChannel;
                }
            }
        }

        public void ShatterScreen()
        {
            if (!EffectManager.Instance) return;

            Sequence sequence = EffectManager.Instance.ShatterScreen(0.8f, 0.1f, 0.7f, 0.001f);
            // At Animator speed 0.5 the shatter sequence runs at half rate, matching the slowed
            // clip.
            if (sequence != null)
                sequence.timeScale = speed;
        }

        public void PlayFeedbacks(int index)
        {
            // A missing array or an index outside it is ignored without error.
            if (feedbacks == null || index < 0 || index >= feedbacks.Length) return;

            var player = feedbacks[index];
            // Scales the player's feedback durations by the Animator speed before it starts.
            player.DurationMultiplier = speed;
            player.PlayFeedbacks();
        }

        public void PlayFeedbacksInfo(int index)
        {
            if (feedbacksInfos == null || index < 0 || index >= feedbacksInfos.Length) return;

            POBAssetsUtilities.FeedBackPure(feedbacksInfos[index], Vector3.zero, speed: speed);
        }
    }
}
