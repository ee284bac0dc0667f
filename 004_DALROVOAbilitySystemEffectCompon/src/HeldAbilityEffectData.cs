/*
 * Serializable settings for HeldAbilityEffect: which operation to run, the child ability, and an
 * optional slot key.
 */
#nullable disable
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "维持型子 Ability 装卸",
        "在双主 Ability 方案中，根据 Started/Canceled 主 Ability 安装或卸载同一个子 Ability。",
        "适合自施放 Aura 等需要把输入保留在 Trigger 层的维持型玩法。这个 Effect 不再监听输入，而是作为双主 Ability 之间共享 registry 的装卸执行器。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class HeldAbilityEffectData : EffectComponentData<HeldAbilityEffect>
    {
        /// <summary>
        /// HeldAbilityEffect.ExecuteEffect handles only Install and Uninstall; any other value
        /// throws ArgumentOutOfRangeException there.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("当前执行安装还是卸载子能力")]
        public HeldAbilityOperation Operation { get; private set; }

        [field: SerializeField]
        [field: Tooltip("要安装或卸载的 Aura/子 Ability")]
        public AbilityDataSO ChildAbility { get; private set; }

        /// <summary>
        /// Combined with the owning core and ChildAbility into a HeldAbilityKey; defaults to an
        /// empty string rather than null.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("同一 Owner 下区分多个维持型子能力实例的可选键值")]
        public string SlotKey { get; private set; } = string.Empty;
    }
}
