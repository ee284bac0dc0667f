using Sirenix.OdinInspector;
using System;
using UnityEngine;

[Serializable]
public struct SpecialAchievement
{
    public SpecialAchievementType Type;
    public string AchievementId;
    /// <summary>
    /// Only some types use the threshold, such as damage totals, maximum health and crit damage.
    /// </summary>
    public float Threshold; // 阈值（伤害类/生命上限/暴击伤害）
}

/// <summary>
/// 特殊成就的类型枚举。
/// </summary>
public enum SpecialAchievementType
{
    OnePunch, // 一击达成
    RunDamageDealt, // 累计对敌人造成总伤害达到阈值
    RunDamageTaken, // 累计受到总伤害达到阈值
    MaxHealth, // 最大生命上限达到阈值
    /// <summary>
    /// Despite the name, the cutoff comes from Threshold.
    /// </summary>
    CritOver100, // 暴击伤害超过阈值的暴击
    PachinkoJackpot, // 弹珠获奖
    GachaLastPrize, // 扭蛋最后一格
    WeeklyComplete, // 本周通关
    ClassSecondForm, // 职业进化第二形态
    SummonCount, // 召唤次数
    WeaponEnhanceLevel, // 武器强化等级
    WeaponForgeCount, // 武器锻造次数
    NirvanaFirst, // 第一个浴火武器
    SlideKillBoss, // 滑铲击杀BOSS
    LinCoinpurseKill, // 击杀林大人
    EndlessFinish, // 完成无尽
    ClearNormal,     // 普通及以上通关
    ClearNoCard,     // 不拿卡牌通关
    ClearNoWeapon,   // 不拿武器通关
    Overload150,     // 累积 — 最高累积 ≥ 150 通关
    DodgeMaster,     // 滑铲 — 闪避
    DrinkVariety,    // 酒 — 本局饮酒种类
    MoonPoem,        // 诗
}
