/*
 * Names the rule type for each challenge period, from None = 0 through FixedDifficulty = 7, each
 * with an inspector tooltip; Unity saves these integers, so reordering members remaps saved rules.
 */
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 周挑战规则类型：标识“这期要额外干什么”。
    ///
    /// 与 POB.Managers.WeeklyChallengeTrackType（标准 / 爬塔）正交——
    /// Type 决定赛道（是否走 30 步 / 爬塔 11 层），Rule 决定每期的具体变化。
    /// </summary>
    public enum WeeklyChallengeRuleType
    {
        [Tooltip("无特殊规则（仅用于附加 Ability）")]
        None,
        [Tooltip("禁用/仅允许指定武器系列")]
        WeaponBan,
        [Tooltip("禁用/仅允许指定卡牌系列")]
        CardBan,
        [Tooltip("指定初始武器")]
        FixedStartWeapon,
        [Tooltip("指定初始卡牌")]
        FixedStartCards,
        [Tooltip("覆盖最大步数")]
        MaxStepsOverride,
        [Tooltip("指定初始职业与 Tier")]
        FixedStartClass,
        [Tooltip("固定本期难度")]
        FixedDifficulty,
    }
}
