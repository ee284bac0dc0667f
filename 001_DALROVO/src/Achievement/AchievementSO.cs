using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.Achievement
{
    /// <summary>
    /// An achievement's definition: what the panel shows and the conditions that unlock it. Each
    /// condition counts the events named EventName; a string event counts 1 when its value equals
    /// Target (or the achievement id when Target is empty), a numeric event counts its amount.
    /// </summary>
    [CreateAssetMenu(fileName = "Achievement", menuName = "TelnoLio/Achievement")]
    public class AchievementSO : ScriptableObject
    {
        [Serializable]
        public sealed class Condition
        {
            public string EventName;
            [Tooltip("Value a string event must carry; empty means the achievement id.")]
            public string Target;
            [Min(1)] public int TargetCount = 1;
        }

        [SerializeField] private string achievementId;
        [SerializeField] private string displayName;
        [SerializeField, TextArea] private string description;
        [SerializeField] private Sprite icon;
        [SerializeField] private bool isHidden;
        [SerializeField] private AchievementCategory category;
        [SerializeField] private int sortOrder;
        [SerializeField] private List<Condition> conditions = new List<Condition>();

        public string AchievementId => achievementId;
        public string DisplayName => displayName;
        public string Description => description;
        public Sprite Icon => icon;
        public bool IsHidden => isHidden;
        public AchievementCategory Category => category;
        public int SortOrder => sortOrder;
        public IReadOnlyList<Condition> Conditions => conditions ??= new List<Condition>();
    }
}
