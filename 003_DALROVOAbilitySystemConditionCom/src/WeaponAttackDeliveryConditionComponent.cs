/*
 * Passes an incoming hit only when the hit context's weapon delivery can be resolved and matches
 * the configured delivery type.
 */
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class WeaponAttackDeliveryCondition : ConditionComponent<WeaponAttackDeliveryConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            if (source is not IncomingHitContext hitContext)
            {
                return false;
            }

            // Hits whose weapon delivery cannot be resolved fail, even when Any is configured.
            if (!IncomingHitDeliveryUtility.TryResolveWeaponDelivery(hitContext, out var actualDelivery))
            {
                return false;
            }

            // Any accepts every resolved delivery; any other setting needs an exact match.
            return data.AttackDelivery == WeaponAttackDeliveryType.Any
                || data.AttackDelivery == actualDelivery;
        }
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "武器命中方式条件",
        "按直接武器命中或投射物武器命中过滤受击上下文。",
        "WeaponAttackDeliveryCondition 只在 source 是 IncomingHitContext 时生效。运行时显式 Origin 优先：DirectWeaponHitbox 只表示武器 hitbox 直接命中；Projectile 会继续校验是否由武器生成；Ability、ShadowReplay 和 Other 均不会伪装成武器直击。Origin=Unknown 时保留旧版 Source/SourceContext 推断以兼容既有调用方。Any 只放行成功识别出的武器命中。")]
    public class WeaponAttackDeliveryConditionData : ConditionComponentData<WeaponAttackDeliveryCondition>
    {
        /// <summary>
        /// The configured delivery that is compared against the resolved one; Any turns the
        /// comparison off.
        /// </summary>
        [field: SerializeField]
        public WeaponAttackDeliveryType AttackDelivery { get; private set; }
    }
}
