using System;
using UnityEngine;

namespace DALROVO.Rhythm
{
    /// <summary>
    /// The music of a timing session: an empty Clip means no music.
    /// </summary>
    [Serializable]
    public sealed class RhythmAudioConfig
    {
        [field: SerializeField] public AudioReference Clip { get; private set; }
        [field: SerializeField, Range(0f, 1f)] public float Volume { get; private set; } = 1f;
    }
}
