// Stand-in for Feel's MoreMountains.Feedbacks: MMF_Player and its feedback list, and MMShaker. A
// player plays for the longest duration of its active feedbacks (times DurationMultiplier) on the
// scaled clock, then stops; what each feedback would show, shake or sound is not rendered here.
using System.Collections.Generic;
using UnityEngine;

namespace MoreMountains.Feedbacks
{
    [System.Serializable]
    public class MMF_Feedback
    {
        public bool Active = true;
        public string Label = "Feedback";
        /// <summary>The shaker channel the feedback talks to.</summary>
        public int Channel;
        public float FeedbackDuration;
    }

    public class MMF_Player : MonoBehaviour
    {
        public List<MMF_Feedback> FeedbacksList = new List<MMF_Feedback>();
        public bool CanPlay = true;
        public bool CanPlayWhileAlreadyPlaying = true;
        public bool PerformanceMode;
        public bool ForceStopFeedbacksOnDisable = true;
        public float FeedbacksIntensity = 1f;
        public float DurationMultiplier = 1f;

        public bool IsPlaying { get; protected set; }
        /// <summary>Seconds since the last play began.</summary>
        public float ElapsedTime { get; protected set; }

        public float TotalDuration
        {
            get
            {
                float total = 0f;
                foreach (MMF_Feedback feedback in FeedbacksList)
                    if (feedback != null && feedback.Active)
                        total = Mathf.Max(total, feedback.FeedbackDuration);
                return total * DurationMultiplier;
            }
        }

        public virtual void Initialization()
        {
            IsPlaying = false;
            ElapsedTime = 0f;
        }

        public virtual void PlayFeedbacks()
        {
            if (!CanPlay || !isActiveAndEnabled || (IsPlaying && !CanPlayWhileAlreadyPlaying))
                return;
            ElapsedTime = 0f;
            IsPlaying = TotalDuration > 0f;
        }

        public virtual void StopFeedbacks()
        {
            IsPlaying = false;
        }

        protected virtual void Update()
        {
            if (!IsPlaying)
                return;
            ElapsedTime += Time.deltaTime;
            if (ElapsedTime >= TotalDuration)
                IsPlaying = false;
        }

        protected virtual void OnDisable()
        {
            if (ForceStopFeedbacksOnDisable)
                StopFeedbacks();
        }
    }

    /// <summary>A component that shakes its target when a feedback on its channel asks.</summary>
    public class MMShaker : MonoBehaviour
    {
        public int Channel;
    }
}
