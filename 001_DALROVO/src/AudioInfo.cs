/*
 * Serializable value holding one feedback's sound settings: a main clip, two optional layered
 * clips, and pitch and volume options. All values are set in the Unity inspector, and other code
 * can only read them.
 */
using System;
using UnityEngine;
namespace DALROVO
{
    [Serializable]
    public struct AudioInfo
    {
        /// <summary>
        /// [field: SerializeField] makes Unity serialize the auto-property's backing field, so the
        /// private setter still lets the inspector assign it.
        /// </summary>
        [field:SerializeField] public AudioClip AudioClip { get; private set; }
        [field: SerializeField, Tooltip("可选。命中数达到最大命中数的 25% 后播放一次短促、清晰的密集冲击层。")]
        public AudioClip MultiHitAudioClip { get; private set; }
        [field: SerializeField, Tooltip("可选。命中数达到最大命中数的 50% 后播放一次低频重量层；与密集层使用不同素材，避免同一音效延迟叠加造成发闷。")]
        public AudioClip MultiHitWeightAudioClip { get; private set; }
        [field: SerializeField] public bool NoRandomPitch { get; private set; }
        [field: SerializeField] public float VolumeOffset { get; private set; }
        [field: SerializeField] public bool RandomVolume { get; private set; }
    }
}
