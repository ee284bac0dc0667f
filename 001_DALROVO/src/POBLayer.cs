using System;
namespace DALROVO
{
    /// <summary>
    /// These are ordinal indexes, with Default at 16. Do not assume they equal Unity layer numbers.
    /// </summary>
    public enum POBLayer
    {
        Platform,//平台
        OneWayPlatform,//单向平台
        Player,//玩家
        PlayerDamageable,//玩家受击
        Damageable,//可受击
        Parryable,//可弹反
        PlayerDown,//玩家受击
        AirPlatform,//无摩擦力平台 
        Interactable,//可交互
        NPC,
        Environment,//环境
        DamageTrigger,//伤害触发器
        Item,
        None,
        PlayerInteractable,
        Sharp,
        Default,
        AuraSensor,
        Particle//特效
    }
}
