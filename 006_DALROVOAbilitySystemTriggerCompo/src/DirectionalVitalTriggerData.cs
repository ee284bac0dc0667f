/*
 * Holds the serialized configuration read by DirectionalVitalTrigger: which targets qualify, which
 * kinds of owner damage may break a mark, how long marks live and respawn, and where the marker
 * prefab is placed around a target. NeedValidate repairs out-of-range values in place and reports
 * whether it changed anything, so callers can tell when the asset needs saving.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    // AbilityComponentDoc supplies the title, summary and long description shown for this
    // component, and MovedFrom lets Unity resolve serialized references that still name the type
    // under the DALROVO.Runtime namespace.
    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Trigger, "横版方向破绽", "由 Ability 持有者批量管理合格目标的世界左/右破绽；可配置 Buff 让当前普通职业技能无视方向击破一个活动破绽，也可通过 TryInjectVital 从外部注入一次性破绽。",
        "DirectionalVitalTrigger 安装在玩家等 Ability 持有者上，安装时（DisableAutoFill 关闭时）扫描场景中已激活的 Core（包括未注册进 CoreManager 的预置 Dummy），并监听后续 Core 启用；每个通过 TargetEntityTypes、RequireHostileToOwner 与 MaxMarkedTargets 过滤的目标都有独立破绽状态，不会给目标安装子 Ability。初始破绽优先生成在背离持有者的一侧，持有者与目标重合时交替分配世界左右；持续时间到期或成功击破后，标记隐藏 RespawnDelay，再在对侧生成。一次武器 hitbox 或武器投射物命中多个实体时，各目标独立判定和去重。武器投射物优先使用物理检测时快照的水平来向判侧，碰撞质心只在没有水平来向时兜底，因此高速、穿透或连续弹幕越过目标后不会翻到反侧。只有已通过 BeforeReceiveDamage 拦截、未被消费且 SourceCore 是 Ability 持有者本人的命中才参与判定。默认可击破来源为 DirectWeaponHitbox、可确认由武器生成的 Projectile，以及 CountsAsWeaponDamage 开启的 SkillDataSO 所产生的 Ability 直伤和技能投射物；技能标记只增加武器伤害资格，不改写 Origin 或武器攻击方式。AllowClassSkillDamage 开启后，还会额外放行未标记为武器伤害的当前普通职业技能；它按玩家 SkillState 当前 SkillData 精确识别，不包含未标记的终极技能、卡牌、遗物或其他 Ability 追加伤害。AllowAnyOwnerDamage 开启后放行持有者任意 DirectWeaponHitbox / Projectile / Ability 来源的命中，不再要求武器标记或技能匹配；与 AllowClassSkillDamage 互斥优先，二者都不叠加判定。影子回放在任何模式下都不能击破。DisableAutoFill 开启时不做自动选取/换边/重生，只接受 TryInjectVital 的外部注入，用于终极技能等一次性铺场场景。外部注入的破绽独立于自动循环维持的破绽：不占用 MaxMarkedTargets 配额、打破或到期（InjectedVitalLifetime）后直接消失、不会重生；若自动循环占用了注入所在的同一侧，自动循环的标记具有更高优先级并会驱逐该侧的注入标记。同一目标左右两侧最多各维持一个破绽（自动或注入各一个），注入时优先选择空闲的目标侧，期望侧被占用则尝试对侧，两侧都被占用则本次注入失败。击破会先原子收标，再把原 IncomingHitContext 同步交给后续 ModifyIncomingDamageInfo、ChangeCurrentStats 和 AbilityFeedBacks。Conditions 只门控奖励，不会回滚击破。标记不读取目标 Facing；期望侧靠墙时尝试另一侧，双侧都堵则移除该目标状态并尝试补位。TriggerAfterDelay 会错过本次 DamageInfo 修改窗口，因此固定使用同步 TriggerImmediate 并忽略该字段。该 Ability 只应组合同步 Effect；异步 Effect 应拆到独立 Ability。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class DirectionalVitalTriggerData : TriggerComponentData<DirectionalVitalTrigger>
    {
        // Each setting is an auto-property whose backing field is serialized through [field:
        // SerializeField], so inspector values persist while runtime code can only read them
        // through the private setter.
        [field: SerializeField, Tooltip("允许自动挂破绽的实体类型；空列表表示不按 EntityType 限制。")]
        public List<EntityType> TargetEntityTypes { get; private set; }

        [field: SerializeField, Tooltip("只标记与 Ability 持有者敌对阵营的实体。关闭后仍会排除持有者自身。")]
        public bool RequireHostileToOwner { get; private set; }

        [field: SerializeField, Tooltip("额外允许玩家当前普通职业技能（不含终极技能）从正确侧击破；即使该 SkillData 未标记为武器伤害也会放行。默认关闭。")]
        public bool AllowClassSkillDamage { get; private set; }

        [field: SerializeField, Tooltip("开启后放行持有者任意 DirectWeaponHitbox / Projectile / Ability 来源命中（影子回放除外），不再要求武器标记或技能匹配；优先于 AllowClassSkillDamage。默认关闭。")]
        public bool AllowAnyOwnerDamage { get; private set; }

        // This flag and the buff type below are two separate fields, so an asset with no stored
        // value for the flag deserializes it as false and ignores whatever buff type is set.
        [field: Tooltip("默认关闭，兼容未配置该字段的既有资产。开启后才读取 IgnoreDirectionForClassSkillBuff。")]
        [field: SerializeField] public bool EnableIgnoreDirectionForClassSkillBuff { get; private set; }

        [field: Tooltip("持有者拥有该 Buff 时，仅当前普通职业技能可无视命中侧击破一个活动破绽；其他来源仍按方向判定。")]
        [field: SerializeField] public BuffType IgnoreDirectionForClassSkillBuff { get; private set; }

        // NeedValidate raises negative values to 0, so a negative cap ends up with the same
        // meaning as 0.
        [field: SerializeField, Tooltip("同时维持的目标数上限；0 表示全部合格目标。有限额时优先选择离持有者最近的目标，并在目标离场后自动补位。只统计自动循环维持的破绽，不含外部注入。")]
        public int MaxMarkedTargets { get; private set; }

        [field: SerializeField, Tooltip("开启后不再自动挑选合格目标维持破绽循环（跳过初始生成、换边、重生、补位），只接受 TryInjectVital 的外部注入。默认关闭（保持自动循环，兼容未配置此字段的既有资产）。")]
        public bool DisableAutoFill { get; private set; }
        // NeedValidate floors ActiveDuration and RespawnDelay at 0.01 seconds rather than 0, so
        // both timers always stay strictly positive.
        [field: SerializeField, Tooltip("单次破绽可击破的持续时间；到期后隐藏并在同一目标对侧重生。仅用于自动循环维持的破绽。")]
        public float ActiveDuration { get; private set; }
        [field: SerializeField, Tooltip("成功击破或自然轮换后隐藏标记，再在同一目标的期望对侧重新生成。仅用于自动循环维持的破绽。")]
        public float RespawnDelay { get; private set; }
        // ActivationDelay, HitSideDeadZone and WallProbeDistance are clamped only at 0, so a value
        // of exactly 0 is kept.
        [field: SerializeField, Tooltip("标记出现后最短不可击破时间；与 HitSequenceId 一起阻止同一刀多回调立即破标。自动循环与外部注入的破绽都遵守该延迟。")]
        public float ActivationDelay { get; private set; }
        [field: SerializeField, Tooltip("攻击者与目标中心 X 距离不超过该值时视为中心死区，不能击破。")]
        public float HitSideDeadZone { get; private set; }
        [field: SerializeField, Tooltip("生成/重生时向目标世界左右探测实墙的距离；0 表示不做墙侧兜底。")]
        public float WallProbeDistance { get; private set; }
        [field: SerializeField, Tooltip("外部注入破绽在未被击破时的存活时长，到期后自动消失（不重生）。")]
        public float InjectedVitalLifetime { get; private set; }
        // MarkerPrefab is not checked by NeedValidate, so it may still be unassigned after
        // validation.
        [field: SerializeField] public GameObject MarkerPrefab { get; private set; }
        [field: SerializeField, Tooltip("在 DamageReceiver collider 世界外沿之外追加的水平距离。")]
        public float MarkerEdgeOffset { get; private set; }
        // The vertical and depth offsets have no clamp and may be negative, unlike
        // MarkerEdgeOffset.
        [field: SerializeField] public float MarkerVerticalOffset { get; private set; }
        [field: SerializeField] public float MarkerDepthOffset { get; private set; }

        // Every check runs independently and none of them returns early, so a single call repairs
        // all bad fields at once. For example, ActiveDuration 0 and MarkerEdgeOffset -2 become
        // 0.01 and 0, and the method returns true. TargetEntityTypes and the boolean flags are
        // never examined here.
        public override bool NeedValidate()
        {
            bool changed = false;
            if (MaxMarkedTargets < 0)
            {
                MaxMarkedTargets = 0;
                changed = true;
            }
            if (ActiveDuration < 0.01f)
            {
                ActiveDuration = 0.01f;
                changed = true;
            }
            if (RespawnDelay < 0.01f)
            {
                RespawnDelay = 0.01f;
                changed = true;
            }
            if (ActivationDelay < 0f)
            {
                ActivationDelay = 0f;
                changed = true;
            }
            if (HitSideDeadZone < 0f)
            {
                HitSideDeadZone = 0f;
                changed = true;
            }
            if (WallProbeDistance < 0f)
            {
                WallProbeDistance = 0f;
                changed = true;
            }
            // InjectedVitalLifetime shares the same 0.01 floor as the auto-cycle durations, so
            // injected marks cannot be configured to vanish instantly.
            if (InjectedVitalLifetime < 0.01f)
            {
                InjectedVitalLifetime = 0.01f;
                changed = true;
            }
            if (MarkerEdgeOffset < 0f)
            {
                MarkerEdgeOffset = 0f;
                changed = true;
            }
            // The result is true if at least one field was clamped, and false when the data was
            // already in range.
            return changed;
        }
    }
}
