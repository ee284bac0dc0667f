/*
 * Configures one buff as an asset: its type, category, series, icon, particle, audio,
 * stack-refresh and room-change flags, damage-over-time settings and the stat modifiers each stack
 * grants. InitMod registers the base stat table with the modifier manager under this asset.
 * GetBuffValue then reads modified values back from BuffModifierManager. The text methods build a
 * display name and a rich-text description from TextConfig, using the BuffType enum name as the
 * lookup key.
 */
using System.Collections.Generic;
using DALROVO.ModifierSystem;
using DALROVO.POBUtilities;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using TelnoLio.Formula;
using static DALROVO.ConfigInitSingleton<DALROVO.TextConfig>;

namespace DALROVO.BuffSystem
{
    [CreateAssetMenu(fileName = "NewBuff", menuName = "POB/Buff Data/Buff ")]
    [ManageableData]
    public class BuffData : TriggerDataSO
    {
        [SerializeField] public DamageType DotDamageType;

        [field: SerializeField] public BuffType BuffType { get; private set; }

        [field: SerializeField] public BuffCategoryType BuffCategoryType { get; private set; }

        [field: SerializeField] public BuffSeries[] BuffSeries { get; private set; }

        [field: SerializeField] public Sprite BuffIcon { get; private set; }

        [field: SerializeField] public GameObject Particle { get; private set; }

        [field: SerializeField] public AudioClip AudioClip { get; private set; }

        [field: SerializeField]
        public bool RefreshWhenAddStack { get; private set; }

        [field: SerializeField]
        public bool RefreshWhenRemoveStack { get; private set; }

        [field: SerializeField] public bool ReMoveWhenRoomChange { get; private set; }

        [field: SerializeField] public bool RemoveAllWhenRoomChange { get; private set; }

        [field: Header("DOT")]
        [field: SerializeField]
        public bool DamageOverTime { get; private set; }

        [field: SerializeField] public FormulaAsset ExtraDamageFormula { get; private set; }
        /// <summary>
        /// When set, BuffHandler grows each damage tick from the previous tick's damage instead of
        /// adding a fixed step per hit.
        /// </summary>
        [field: SerializeField] public bool MultiplyDamageIncreasePerTick { get; private set; }

        /// <summary>
        /// 是否在无尽模式重进时保存此 DoT Buff。
        /// </summary>
        [field: SerializeField] [field: Tooltip("是否在无尽模式重进时保存此 DoT Buff")]
        public bool SaveDoT { get; private set; }

        /// <summary>
        /// Seeds five stats with a base value of 1; InitMod registers exactly these keys. Other
        /// stats that BuffHandler reads, such as Haste or CriticalChance, are not seeded here.
        /// </summary>
        [SerializeField] private Dictionary<BuffStatType, float> baseStats = new()
        {
            { BuffStatType.Duration, 1 },
            { BuffStatType.MaxStacks, 1 },
            { BuffStatType.DamageAmount, 1 },
            { BuffStatType.DamageVector, 1 },
            { BuffStatType.TimePerTick, 1 },
        };

        /// <summary>
        /// Maps each stat to the modifiers one stack applies; BuffHandler repeats each list once
        /// per stack when it adds or removes stacks in batches.
        /// </summary>
        [field: SerializeField]
        public Dictionary<StatType, List<StatModifier>> StatModifiers { get; private set; } = new Dictionary<StatType,List<StatModifier>>();

        private static TextConfig textConfig => Current;
        public void InitMod()
        {
            // Each base stat gets a new Stat instance and its base value, keyed by this asset and
            // the stat type.
            foreach (var stat in baseStats)
                StatModifierManagerBase<BuffData, BuffStatType>.RegisterStat(this, stat.Key, new DALROVO.CoreSystem.StatsSystem.Stat(), stat.Value);
        }

        /// <summary>
        /// 获取Buff属性值
        /// </summary>
        public float GetBuffValue(BuffStatType statType)
        {
            // The value is looked up by asset and stat, so modifiers registered for this BuffData
            // affect every handler that uses the same asset.
            return BuffModifierManager.GetModifiedValue(this, statType);
        }

        #region GetBuffText

        /// <summary>
        /// One builder is shared by all buffs; GetBuffDes clears it first and returns a new string,
        /// so earlier calls do not leak into the result.
        /// </summary>
        private static System.Text.StringBuilder sb = new System.Text.StringBuilder();

        /// <summary>
        /// 获取Buff显示名称。
        /// </summary>
        public string GetBuffName(int stacks)
        {
            // Produces text such as "[Name] :  3", with the stack count after the colon.
            return $"[{textConfig.BuffName.GetText(BuffType.ToString())}] :  {stacks}";
        }


        /// <summary>
        /// 获取Buff描述。
        /// </summary>
        public string GetBuffDes(int stacks)
        {
            var type = BuffType.ToString();
            sb.Clear();
            // The name is colored with IDColor and wrapped in brackets before it is placed in the
            // sized header.
            string buffName = "[" + textConfig.BuffName.StringColor(type, textConfig.IDColor) + "]";

            sb.AppendLine($"<size=120%>{buffName} :  {stacks}</size>");

            // The line ending from AppendLine plus this extra newline leaves a blank line between
            // the header and the description.
            sb.Append("\n");

            sb.AppendLine(textConfig.BuffDes.StringColor(type, textConfig.DesColor));

            return sb.ToString();
        }

        #endregion
    }
}
