/*
 * Holds the mode flags and Value for SkillUltEffect and upgrades data saved with the older single
 * integer Mode. That integer is read into legacyMode through the old backing-field name. It is
 * then converted to a flag and reset to -1 by the first serialization callback or HasMode call,
 * whichever comes first.
 */
using DALROVO.Skill;
using UnityEngine;
using Sirenix.Serialization;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.Serialization;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "改技能/大招资源",
        "重置或按秒数/剩余比例缩短技能 CD，增加层数或调整大招能量。",
        "适合做职业循环返还、释放奖励、命中充能和大招期间资源调节。" +
        "Mode 可多选；ReduceSkillCD 使用 CooldownReductionUnit 解释 Value，" +
        "PercentRemaining 下 0.8 表示减少当前剩余 CD 的 80%。" +
        "其他模式仍直接使用 Value；常与 SkillUltTrigger 或 SkillUltCondition 配套使用。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class SkillUltEffectData : EffectComponentData<SkillUltEffect>, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Sentinel meaning there is nothing to migrate.
        /// </summary>
        private const int NoLegacyMode = -1;

        [SerializeField]
        [Tooltip("可多选；Value 会同时用于缩短 CD、增减层数和增减大招能量。")]
        public SkillUltEffectMode Mode = SkillUltEffectMode.ResetSkillCD;
        [SerializeField]
        [Tooltip("仅用于 ReduceSkillCD。Seconds 按固定秒数减少；PercentRemaining 按当前剩余 CD 比例减少，Value 会限制在 0~1。")]
        public SkillCooldownReductionUnit CooldownReductionUnit;
        /// <summary>
        /// Both rename attributes let Unity's and Sirenix's serializers load the old auto-property
        /// field into this int.
        /// </summary>
        [SerializeField, HideInInspector]
        [FormerlySerializedAs("<Mode>k__BackingField")]
        [PreviouslySerializedAs("<Mode>k__BackingField")]
        private int legacyMode = NoLegacyMode;
        [field: SerializeField] public float Value { get; private set; }

        public bool HasMode(SkillUltEffectMode mode)
        {
            MigrateLegacyModeIfNeeded();
            // Migration runs first, so a query sees converted flags even before a serialization
            // callback. None never matches, and a combined mode matches only if all its bits are
            // set: with Mode = ResetSkillCD | ReduceSkillCD, HasMode(ReduceSkillCD) is true.
            return mode != SkillUltEffectMode.None && (Mode & mode) == mode;
        }

        public void OnBeforeSerialize()
        {
            MigrateLegacyModeIfNeeded();
        }

        public void OnAfterDeserialize()
        {
            MigrateLegacyModeIfNeeded();
        }

        private void MigrateLegacyModeIfNeeded()
        {
            if (legacyMode == NoLegacyMode)
            {
                return;
            }

            Mode = ConvertLegacyMode(legacyMode);
            legacyMode = NoLegacyMode;
        }

        private static SkillUltEffectMode ConvertLegacyMode(int legacyMode)
        {
            // Old values 0 to 4 map one to one onto single flags.
            return legacyMode switch
            {
                0 => SkillUltEffectMode.ResetSkillCD,
                1 => SkillUltEffectMode.ReduceSkillCD,
                2 => SkillUltEffectMode.AddSkillStacks,
                3 => SkillUltEffectMode.AddUltEnergy,
                4 => SkillUltEffectMode.ReduceUltEnergy,
                _ => ConvertUnknownLegacyMode(legacyMode)
            };
        }

        /// <summary>
        /// Any other value logs a warning and falls back to ResetSkillCD, so migration always
        /// yields a mode.
        /// </summary>
        private static SkillUltEffectMode ConvertUnknownLegacyMode(int legacyMode)
        {
            Debug.LogWarning($"[{nameof(SkillUltEffectData)}] Unknown legacy Mode {legacyMode}; defaulting to ResetSkillCD.");
            return SkillUltEffectMode.ResetSkillCD;
        }
    }
}
