/*
 * A serializable set of five durations, four DOTween eases and two bool flags. Min(0f) clamps the
 * durations only in the Inspector, so code can still set negative values. A default struct has
 * zero durations and false flags.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DALROVO
{
    [Serializable]
    public struct SceneTransitionTimingProfile
    {
        [Min(0f)]
        public float SceneFadeInDuration;

        [Min(0f)]
        public float SceneFadeOutDuration;

        [Min(0f)]
        public float CanvasFadeInDuration;

        [Min(0f)]
        public float CanvasFadeOutDuration;

        [Min(0f)]
        public float TransitionDuration;

        public Ease SceneFadeInEase;
        public Ease SceneFadeOutEase;
        public Ease CanvasFadeInEase;
        public Ease CanvasFadeOutEase;

        public bool ShowLoadingCanvas;
        public bool PlayTeleportEffect;
    }
}
