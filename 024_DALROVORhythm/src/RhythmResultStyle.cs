using System;
using UnityEngine;

namespace DALROVO.Rhythm
{
    /// <summary>
    /// How one grade is shown: its text key (blank uses the default key), colour, sound and
    /// particle.
    /// </summary>
    [Serializable]
    public sealed class RhythmResultStyle
    {
        [field: SerializeField] public string TextKey { get; private set; }
        [field: SerializeField] public Color Color { get; private set; } = Color.white;
        [field: SerializeField] public AudioReference Audio { get; private set; }
        [field: SerializeField] public GameObject ParticlePrefab { get; private set; }
    }
}
