/*
 * Registers projectile replacement rules for an ability, with each rule swapping an original
 * projectile asset for a replacement. OnAdd preloads the addressable references.
 * ExecuteEffectAsync resolves every configured pair first and registers none of them unless all
 * resolutions succeed and the run is still current. OnRemove clears the shared targets object,
 * which also holds each registration's undo action. That object's Version ties each asynchronous
 * resolve to the add/remove lifetime in which it started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.Projectiles;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ProjectileOverrideEffect : EffectComponent<ProjectileOverrideEffectData>
    {
        /// <summary>
        /// Shared by OnAdd, ExecuteEffectAsync and OnRemove, so loads, version checks and applied
        /// registrations all go through one instance.
        /// </summary>
        private readonly AddressableModifierTargets<ProjectileDataSO> targets;

        /// <summary>
        /// The parameterless path builds its own targets object, while the internal constructor
        /// lets code in this assembly inject one.
        /// </summary>
        public ProjectileOverrideEffect() : this(new(null)) { }

        internal ProjectileOverrideEffect(AddressableModifierTargets<ProjectileDataSO> targets) { this.targets = targets; }

        public override void OnAdd()
        {
            if (data.Overrides == null) return;
            // Null config entries pass null references to Preload instead of being skipped here;
            // ExecuteEffectAsync skips them later.
            foreach (ProjectileOverrideConfig config in data.Overrides) { targets.Preload(config?.OriginalReference); targets.Preload(config?.ReplacementReference); }
        }

        /// <summary>
        /// Starts the asynchronous path without awaiting it, so the caller returns before any asset
        /// has resolved.
        /// </summary>
        public override void ExecuteEffect(Core target) => ExecuteEffectAsync(target).Forget();

        public override async UniTask ExecuteEffectAsync(Core target)
        {
            // Version, execution token and source are captured before the first await, because the
            // ambient execution token and the targets version can change while assets load.
            int version = targets.Version;
            AbilityHandler.AbilityExecutionToken execution = AbilityHandler.CurrentExecutionToken;
            AbilityDataSO source = abilityDataSo;
            // Pairs are collected in full before anything is registered, so a failure partway
            // through leaves no partial override applied.
            List<(ProjectileDataSO original, ProjectileDataSO replacement, ProjectileOverrideConfig config)> changes = new();
            try
            {
                // ToArray snapshots the list, so edits made during the awaits cannot disturb the
                // enumeration.
                foreach (ProjectileOverrideConfig config in data.Overrides?.ToArray() ?? Array.Empty<ProjectileOverrideConfig>())
                {
                    if (config == null) continue;
                    ProjectileDataSO original = await targets.ResolveAsync(config.OriginalReference, config.Original, version);
                    ProjectileDataSO replacement = await targets.ResolveAsync(config.ReplacementReference, config.Replacement, version);
                    // When either side has an addressable GUID, both sides must resolve. For
                    // example, an Original GUID set with a replacement that resolves null throws
                    // here, so no pair is applied.
                    if ((!string.IsNullOrEmpty(config.OriginalReference?.AssetGUID) || !string.IsNullOrEmpty(config.ReplacementReference?.AssetGUID)) &&
                        (!original || !replacement)) throw new InvalidOperationException("An AA projectile override requires both targets.");
                    // A pair with no GUIDs and only one legacy direct reference is dropped
                    // silently instead of throwing.
                    if (original && replacement) changes.Add((original, replacement, config));
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception) { AbortEffectChain($"{source?.name}: target preparation failed; no overrides applied. {exception.Message}"); return; }
            // Results are discarded if OnRemove or a newer load moved the version, or if this
            // execution token has been superseded during the awaits.
            if (!targets.IsCurrent(version) || (execution != null && !execution.IsCurrent)) return;
            foreach ((ProjectileDataSO original, ProjectileDataSO replacement, ProjectileOverrideConfig config) change in changes)
                targets.Apply(() => ProjectileOverrideManager.Register(change.original, change.replacement, source, change.config.Priority, change.config.ScopeWeaponIds is { Count: > 0 } ? change.config.ScopeWeaponIds : null),
                    () => ProjectileOverrideManager.Unregister(change.original, source));
        }

        public override void OnRemove() => targets.Clear();
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Gameplay,
        "覆盖投射物",
        "通过 AA 选择原始及替换投射物，替换整套弹体配置。",
        "全部原始和替换目标准备成功后才注册规则；失败不进行部分替换，卸载先撤销再释放资源。优先级和武器限定保持原语义，旧直接引用仅供迁移兼容。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ProjectileOverrideEffectData : EffectComponentData<ProjectileOverrideEffect>, IAbilityEffectTimingData
    {
        [field: SerializeField] public List<ProjectileOverrideConfig> Overrides { get; private set; } = new();
        /// <summary>
        /// True when no entry carries an addressable GUID on either side, with null entries and a
        /// null list both counting as having none. One GUID anywhere makes the effect asynchronous.
        /// </summary>
        public bool ExecutesSynchronously => Overrides == null || Overrides.All(item => string.IsNullOrEmpty(item?.OriginalReference?.AssetGUID) && string.IsNullOrEmpty(item?.ReplacementReference?.AssetGUID));
    }

    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ProjectileOverrideConfig
    {
        [field: SerializeField] public AssetReferenceT<ProjectileDataSO> OriginalReference { get; private set; }
        [field: SerializeField] public AssetReferenceT<ProjectileDataSO> ReplacementReference { get; private set; }
        /// <summary>
        /// Hidden legacy direct references that ResolveAsync receives alongside the addressable
        /// references.
        /// </summary>
        [field: SerializeField, HideInInspector] public ProjectileDataSO Original { get; private set; }
        [field: SerializeField, HideInInspector] public ProjectileDataSO Replacement { get; private set; }
        [field: SerializeField, Tooltip("高值优先，同优先级后注册胜")] public int Priority { get; private set; }
        [field: SerializeField, Tooltip("留空 = 全局生效"), SearchableString(nameof(POBUtilities.WeaponIdSelection.GetWeaponIdOptions), typeof(POBUtilities.WeaponIdSelection))] public List<string> ScopeWeaponIds { get; private set; } = new();
    }
}
