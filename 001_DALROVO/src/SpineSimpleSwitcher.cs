/*
 * Plays a random idle loop, taken from a list of animation lines, on a Spine skeleton. After a set
 * number of return-input events it plays that line's transition once and then its next idle loop.
 * Awake picks the first line. OnEnable and OnDisable subscribe and unsubscribe the click handler
 * on a static input event. The click counter is reset only when PlayRandomLine runs.
 */
using UnityEngine;
using Spine.Unity;
using Spine;
using System.Collections.Generic;
using System;

namespace DALROVO
{
    [Serializable]
    public class AnimLine
    {
        [SpineAnimation]
        public string idleLoop;
        [SpineAnimation]
        public string transition;
        [SpineAnimation]
        public string nextIdleLoop;
    }

    [RequireComponent(typeof(SkeletonAnimation))]
    public sealed class SpineSimpleSwitcher : MonoBehaviour
    {
        [Header("Config")]
        [SerializeField] private List<AnimLine> lines = new List<AnimLine>();

        [SerializeField, Min(1)] private int clickThreshold = 5;

        SkeletonAnimation sa;
        int clickCount;
        AnimLine curLine;

        void Awake()
        {
            sa = GetComponent<SkeletonAnimation>();
            // Builds the AnimationState early so the PlayRandomLine call that follows can use it.
            sa.Initialize(false, false);
            PlayRandomLine();
        }

        void OnEnable()
        {
            POBInputManager.OnReturn += HandleClick;
        }

        void OnDisable()
        {
            POBInputManager.OnReturn -= HandleClick;
        }

        public void PlayRandomLine()
        {
            if (lines.Count == 0) return;
            curLine = lines[UnityEngine.Random.Range(0, lines.Count)];

            // PlayRandomLine is public and may be called before Awake, so the component and its
            // state are resolved lazily here.
            if (sa == null)
                sa = GetComponent<SkeletonAnimation>();
            if (sa.AnimationState == null)
                sa.Initialize(false, false);

            var state = sa.AnimationState;
            if (state == null) return;

            var e0 = state.SetAnimation(0, curLine.idleLoop, true);
            // A zero mix makes the new idle cut in with no crossfade from the previous animation.
            e0.MixDuration = 0f;
            clickCount = 0;
        }

        void HandleClick()
        {
            // Uses != rather than >=, so only exactly the Nth click triggers. With a threshold of
            // 5, the 5th click plays the transition and later clicks keep counting past 5 without
            // triggering again until PlayRandomLine resets the count.
            if (++clickCount != clickThreshold) return;
            PlayTransitionThenLoop();
        }

        void PlayTransitionThenLoop()
        {
            if (curLine == null) return;
            var state = sa.AnimationState;

            state.SetAnimation(0, curLine.transition, false);
            // Queued on the same track, so the next idle loop starts after the one-shot transition
            // instead of replacing it.
            state.AddAnimation(0, curLine.nextIdleLoop, true, 0f);
        }
    }
}
