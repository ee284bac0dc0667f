/*
 * Applies projectile stat modifiers to ProjectileDataSO assets that may first have to be loaded
 * through Addressables. OnAdd preloads the references. ExecuteEffectAsync resolves every target
 * before applying any modifier, and it passes each change to targets.Apply together with a
 * matching removal action. OnRemove calls targets.Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO;
using DALROVO.ModifierSystem;
using DALROVO.Projectiles;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ProjectileModifier : EffectComponent<ProjectileModifierData>
    {
        private readonly AddressableModifierTargets<ProjectileDataSO> targets;
        public ProjectileModifier() : this(new AddressableModifierTargets<ProjectileDataSO>(null)) { }
        /// <summary>
        /// The internal constructor lets a different targets object be supplied; the public one
        /// passes null to AddressableModifierTargets.
        /// </summary>
        internal ProjectileModifier(AddressableModifierTargets<ProjectileDataSO> targets) { this.targets = targets; }
        public override void OnAdd() { foreach (var m in data.ProjectileModifications ?? new()) targets.Preload(m?.ProjectileReference); }
        public override void ExecuteEffect(CoreSystem.Core target) => ExecuteEffectAsync(target).Forget();
        public override async UniTask ExecuteEffectAsync(CoreSystem.Core target)
        {
            // The version and the execution token are captured before any await, so the results
            // can be discarded if either goes stale meanwhile.
            int version = targets.Version;
            var execution = DALROVO.AbilitySystem.AbilityHandler.CurrentExecutionToken;
            var source = abilityDataSo;
            var changes = new List<(ProjectileDataSO, ProjectileModification)>();
            // The list is copied before awaiting, entries without modifiers are skipped, and
            // targets are resolved one at a time.
            try { foreach (var m in data.ProjectileModifications?.ToArray() ?? Array.Empty<ProjectileModification>())
                    if (m != null && m.Modifiers is { Count: > 0 }) changes.Add((await targets.ResolveAsync(m.ProjectileReference, m.ProjectileData, version), m)); }
            catch (OperationCanceledException) { return; }
            catch (Exception exception) { AbortEffectChain($"{source?.name}: target preparation failed; no modifiers applied. {exception.Message}"); return; }
            // A version change or a superseded execution drops the resolved targets without
            // applying anything.
            if (!targets.IsCurrent(version) || (execution != null && !execution.IsCurrent)) return;
            foreach (var change in changes) targets.Apply(() => StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.AddModifiers(change.Item1, change.Item2.Modifiers, source), () => StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RemoveModifiers(change.Item1, change.Item2.Modifiers, source));
        }
        public override void OnRemove() => targets.Clear();
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "修改投射物",
        "通过 AA 选择投射物，运行时调整穿透、伤害、击退等参数。",
        "所有目标准备成功后才整批应用；卸载先撤销贡献再释放资源。目标留空保持全局修改，已填写但加载失败的 AA 不会退为全局。旧直接引用仅供迁移兼容。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ProjectileModifierData : EffectComponentData<ProjectileModifier>, IAbilityEffectTimingData
    {
        /// <summary>
        /// True when no entry names an Addressable GUID, which includes an empty or null list.
        /// </summary>
        public bool ExecutesSynchronously => ProjectileModifications?.All(item => string.IsNullOrEmpty(item?.ProjectileReference?.AssetGUID)) ?? true;
        [field: SerializeField] public List<ProjectileModification> ProjectileModifications { get; private set; } = new();
    }

    [System.Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ProjectileModification
    {
        [field: SerializeField] public AssetReferenceT<ProjectileDataSO> ProjectileReference { get; private set; }
        /// <summary>
        /// Hidden in the inspector; it is passed to ResolveAsync alongside the reference.
        /// </summary>
        [field: SerializeField, HideInInspector] public ProjectileDataSO ProjectileData { get; private set; }
        [field: SerializeField] public Dictionary<ProjectileStatType, List<StatModifier>> Modifiers { get; private set; } = new();
    }
}
