/*
 * Serializable configuration for an effect that changes abilities themselves. AbilityModifierData
 * holds per-ability stat modifier lists and per-ability component additions, with each target
 * ability given by an addressable AbilityDataSO reference. It also keeps a hidden dictionary of
 * direct references. Through IAbilityEffectTimingData it reports whether the effect can run
 * synchronously, which is only when no asset load is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Sirenix.OdinInspector;
using UnityEngine.AddressableAssets;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.ModifierSystem;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 技能修改效果数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    [DALROVO.AbilitySystem.AbilityComponentDoc(
        DALROVO.AbilitySystem.AbilityComponentDocCategory.Ability,
        "修改 Ability",
        "通过 AA 选择目标 Ability，挂运行时数值修改器或临时组件。",
        "所有 AA 目标加载成功后才整批应用，卸载时先撤销贡献再释放资源，避免跨包实例不一致和半生效。数值目标留空保持全局修改；已填写但加载失败的目标不会退为全局。旧直接引用仅供迁移兼容。它修改 Ability 本身，不是角色属性。")]
    public class AbilityModifierData : EffectComponentData<AbilityModifier>, IAbilityEffectTimingData
    {
        [field: SerializeField]
        public List<AbilityModification> AbilityStatModifiers { get; private set; } = new();

        [field: SerializeField]
        public List<AbilityComponentModification> ComponentModifications { get; private set; } = new();

        /// <summary>
        /// 兼容旧数据：把组件挂到 AbilityDataSO 是脏数据；新代码使用强锚定的 ComponentModifications。
        /// </summary>
        [field: SerializeField, HideInInspector]
        public Dictionary<AbilityDataSO, List<ComponentData>> ComponentModifiers { get; private set; } = new();

        /// <summary>
        /// True only if every stat entry has a null reference or an empty AssetGUID, and there are
        /// no component modifications. A null list counts as empty. Example: one entry with a null
        /// reference, one with an empty GUID and an empty component list gives true. One entry with
        /// a filled GUID, or any component modification, gives false.
        /// </summary>
        public bool ExecutesSynchronously =>
            (AbilityStatModifiers == null || AbilityStatModifiers.All(item =>
                string.IsNullOrEmpty(item?.AbilityReference?.AssetGUID))) &&
            (ComponentModifications == null || ComponentModifications.Count == 0);
    }

    /// <summary>
    /// 技能修改项
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class AbilityModification
    {
        [field: SerializeField] public AssetReferenceT<AbilityDataSO> AbilityReference { get; private set; }

        /// <summary>
        /// Hidden direct reference kept beside AbilityReference. ExecutesSynchronously only
        /// inspects AbilityReference, so this field alone never forces asynchronous execution.
        /// </summary>
        [field: SerializeField, HideInInspector] public AbilityDataSO AbilityData { get; private set; }

        /// <summary>
        /// Each stat type maps to its own list, so several modifiers can stack on one stat of the
        /// same ability.
        /// </summary>
        [field: SerializeField]
        public Dictionary<AbilityStatType, List<StatModifier>> Modifiers { get; private set; } =
            new Dictionary<AbilityStatType, List<StatModifier>>();
    }

    [Serializable]
    public class AbilityComponentModification
    {
        [field: SerializeField] public AssetReferenceT<AbilityDataSO> AbilityReference { get; private set; }
        /// <summary>
        /// The components to attach to the ability named by AbilityReference in the same entry.
        /// </summary>
        [field: SerializeField] public List<ComponentData> Components { get; private set; } = new();
    }
}
