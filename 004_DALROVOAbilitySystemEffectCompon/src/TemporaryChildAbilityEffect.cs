/*
 * Attaches a configured child ability to the resolved target for a limited time through
 * TemporaryChildAbilityRegistry. ExecuteEffect checks the target, the child ability and the
 * duration. It then gives the registry a key built from the target, the ability and the slot key,
 * along with this instance as owner, the duration, and a callback that does the actual install.
 * OnRemove asks the registry to uninstall every window this instance owns.
 */
using System;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 给目标挂载一个限时 runtime 子 Ability，到时自动卸载。
    /// 适合完美闪避后的短时反击窗口。
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        displayName: "临时子 Ability 窗口",
        summary: "给目标挂载一个限时 runtime 子 Ability，到时自动卸载。",
        detail: "适合完美闪避后的短时反击窗口。它只负责把配置好的子 Ability 附着到目标 Core 一段时间，并在到期、目标失活或宿主能力移除时自动清理，不改变 HeldAbilityEffect 的原有语义。")]
    public class TemporaryChildAbilityEffectData : EffectComponentData<TemporaryChildAbilityEffect>
    {
        [field: SerializeField]
        [field: Tooltip("要临时挂载到目标 Core 的子 Ability")]
        public AbilityDataSO ChildAbility { get; private set; }

        [field: SerializeField]
        [field: Tooltip("临时子 Ability 保留的秒数")]
        [field: Min(0.01f)]
        public float Duration { get; private set; } = 0.1f;

        /// <summary>
        /// The same target and ability with different SlotKey values make different registry keys.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("同一目标上区分多个临时子 Ability 窗口的可选键值")]
        public string SlotKey { get; private set; } = string.Empty;
    }

    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class TemporaryChildAbilityEffect : EffectComponent<TemporaryChildAbilityEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            var targetCore = base.ResolveTarget(target);
            if (!targetCore)
            {
                Debug.LogWarning($"[TemporaryChildAbilityEffect] 无法解析目标: {data.Target}");
                return;
            }

            if (data.ChildAbility == null)
            {
                Debug.LogWarning("[TemporaryChildAbilityEffect] ChildAbility 未配置，无法安装临时子 Ability。");
                return;
            }

            // Min(0.01) only limits inspector input, so serialized data can still hold 0 or less,
            // and it is checked at runtime too.
            if (data.Duration <= 0f)
            {
                Debug.LogWarning("[TemporaryChildAbilityEffect] Duration 必须大于 0，无法安装临时子 Ability。");
                return;
            }

            // The install is deferred to the callback, and the out result is discarded.
            TemporaryChildAbilityRegistry.TryInstall(
                new TemporaryChildAbilityKey(targetCore, data.ChildAbility, data.SlotKey),
                this,
                data.Duration,
                () => InstallChildAbility(targetCore),
                out _);
        }

        public override void OnRemove()
        {
            TemporaryChildAbilityRegistry.TryUninstallAllOwned(this);
        }

        private AbilityHandler InstallChildAbility(Core targetCore)
        {
            // The new child ability is installed with spawnSource and this effect passed along,
            // together with the target core.
            return AbilityHandler.InstallRuntimeChildAbility(
                spawnSource,
                targetCore,
                data.ChildAbility,
                this);
        }
    }
}
