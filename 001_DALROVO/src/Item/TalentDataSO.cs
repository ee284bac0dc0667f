/*
 * Data asset for an in-run talent that adds to the base item data an icon, a cost per resource
 * type, a grid row and column or a custom position, a stack limit and prerequisite talents. It
 * also holds a visibility requirement, which defaults to AlwaysUnlocked, so a talent shows unless
 * a requirement is set.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.Item
{
    /// <summary>
    /// 局内天赋数据资产。
    /// 复用 POBItemDataSO 的 ID/名称/描述字段；资源消耗使用 ResourceType。
    /// </summary>
    [CreateAssetMenu(fileName = "NewTalentData", menuName = "POB/ItemData/TalentData")]
    [ManageableData]
    public class TalentDataSO : POBItemDataSO
    {
        [field: SerializeField] public Sprite TalentIcon { get; private set; }
        [field: SerializeField] public Dictionary<ResourceType, int> ResourcesCost { get; private set; }
        /// <summary>
        /// Min only clamps values entered in the Inspector; nothing checks Row, Column or MaxStacks
        /// at runtime.
        /// </summary>
        [field: SerializeField, Min(0)] public int Row { get; private set; }
        [field: SerializeField, Min(0)] public int Column { get; private set; }
        [field: SerializeField] public bool UseCustomPosition { get; private set; }
        [field: SerializeField] public Vector2 CustomPosition { get; private set; }
        [field: SerializeField, Min(1)] public int MaxStacks { get; private set; } = 1;
        [field: SerializeField, Tooltip("Talents that need to be unlocked before this one can be.")] public TalentDataSO[] PrerequisiteTalents { get; private set; }
        [field: SerializeField] public QuestUnlockRequirement VisibilityRequirement { get; private set; } = QuestUnlockRequirement.AlwaysUnlocked;
    }
}
