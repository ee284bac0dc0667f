using System;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// How an input sequence shows its progress: where, in which step colours, with which icons,
    /// whether the timeout bar shows, and the particles played on a step and on completion.
    /// </summary>
    [Serializable]
    public class SequenceVisualConfig
    {
        [field: SerializeField] public bool EnableVisual { get; private set; } = true;
        [field: SerializeField] public SequenceDisplayMode DisplayMode { get; private set; }
        [field: SerializeField] public Color ActiveColor { get; private set; } = Color.white;
        [field: SerializeField] public Color PendingColor { get; private set; } = new Color(1f, 1f, 1f, 0.4f);
        [field: SerializeField] public Color CompletedColor { get; private set; } = Color.green;
        [field: SerializeField] public bool ShowTimeout { get; private set; } = true;
        [field: SerializeField] public Sprite[] StepIconOverrides { get; private set; }
        [field: SerializeField] public GameObject StepParticlePrefab { get; private set; }
        [field: SerializeField] public GameObject CompleteParticlePrefab { get; private set; }
    }
}
