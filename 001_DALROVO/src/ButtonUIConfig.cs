/*
 * Shared look and timing for UI buttons. It holds scale ranges for the button and its selection
 * object, fade and scale durations with their DOTween eases, and separate text and background
 * colors for the default, selected and clicked states.
 */
using DG.Tweening;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(menuName = "POB/ConfigData/UIButtonConfig")]
    public class ButtonUIConfig : ConfigInitSingleton<ButtonUIConfig>
    {
        [field: SerializeField] public MinMaxFloat ButtonScaleInfo { get; private set; }
        [field: SerializeField] public MinMaxFloat SelectObjScaleInfo { get; private set; }
        [field: SerializeField] public float FadeDuration { get; private set; } = 0.5f;
        [field: SerializeField] public Ease FadeEase { get; private set; } = Ease.InOutSine;
        [field: SerializeField] public float ButtonScaleDuration { get; private set; } = 0.2f;
        [field: SerializeField] public Ease ButtonEase { get; private set; } = Ease.OutSine;

        /// <summary>
        /// ColorUsage(true, true) shows the alpha channel and enables the HDR picker, so channel
        /// values above 1 can be entered for these six colors.
        /// </summary>
        [field: SerializeField] [field: ColorUsage(true, true)]
        public Color TextDefaultColor { get; private set; }

        [field: SerializeField] [field: ColorUsage(true, true)]
        public Color TextSelectColor { get; private set; }

        [field: SerializeField] [field: ColorUsage(true, true)]
        public Color TextClickColor { get; private set; }

        [field: SerializeField] [field: ColorUsage(true, true)]
        public Color BGDefaultColor { get; private set; }

        [field: SerializeField] [field: ColorUsage(true, true)]
        public Color BGSelectColor { get; private set; }

        [field: SerializeField] [field: ColorUsage(true, true)]
        public Color BGClickColor { get; private set; }
    }
}
