using System;
using UnityEngine;

namespace DALROVO.Rhythm
{
    /// <summary>
    /// How a timing session is shown: whether there is a view at all, where (HUD, world or both),
    /// its placement and scale, the draw priority among sessions, and the style of each grade.
    /// </summary>
    [Serializable]
    public sealed class RhythmVisualConfig
    {
        [field: SerializeField] public bool EnableVisual { get; private set; } = true;
        [field: SerializeField] public RhythmDisplayMode DisplayMode { get; private set; } = RhythmDisplayMode.HUD;
        [field: SerializeField] public RhythmHudLayer HudLayer { get; private set; } = RhythmHudLayer.CombatHud;
        [field: SerializeField] public RhythmHudAnchor HudAnchor { get; private set; } = RhythmHudAnchor.Bottom;
        [field: SerializeField] public Vector2 HudOffset { get; private set; } = new Vector2(0f, 160f);
        [field: SerializeField] public Vector3 WorldOffset { get; private set; } = new Vector3(0f, 2f, 0f);
        [field: SerializeField] public float Scale { get; private set; } = 1f;
        [field: SerializeField] public bool ShowInputHint { get; private set; } = true;
        /// <summary>Higher priority is drawn on top of other sessions.</summary>
        [field: SerializeField] public int Priority { get; private set; }
        [field: SerializeField] public RhythmResultStyle Perfect { get; private set; } = new RhythmResultStyle();
        [field: SerializeField] public RhythmResultStyle Good { get; private set; } = new RhythmResultStyle();
        [field: SerializeField] public RhythmResultStyle Miss { get; private set; } = new RhythmResultStyle();

        public RhythmResultStyle GetResultStyle(RhythmGrade grade) => grade switch
        {
            RhythmGrade.Perfect => Perfect,
            RhythmGrade.Good => Good,
            _ => Miss
        };
    }
}
