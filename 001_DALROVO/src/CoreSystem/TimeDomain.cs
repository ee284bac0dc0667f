namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 时间领域标签.  - 每个受影响对象预先标记自己所属领域(ITimeDomain实现),
    /// - TimeFieldUtil 根据领域标签 + targetPolicy 决定是否减速.
    ///
    /// 升级说明:
    /// - 原 TimeDomain { Enemy, Player, Projectile } 三档无法区分基础 Core、
    ///   摄像机感知系统（例如镜头遮挡触发的子弹时间减速/加速斜坡）控制器、
    ///   环境机制或召唤物实体.
    /// - 扩展到 6 档，兼容原有 enum 值的顺序语义:
    ///     Enemy = 0 保持, Projectile = 1, Player = 2 不变
    ///   新增值顺延到后 3 位
    /// </summary>
    public enum TimeDomain
    {
        /// <summary>敌方普通实体(史莱姆、骷髅等基础 Core)</summary>
        Enemy        = 0,
        /// <summary>玩家子弹/技能飞弹等投射物</summary>
        Projectile   = 1,
        /// <summary>玩家本体(受影响时必须玩家明确设置策略)</summary>
        Player       = 2,
        /// <summary>召唤物 / 友方单位(默认不受敌方时间场影响)</summary>
        Summon       = 3,
        /// <summary>环境类(平台、机关、机械、陷阱等玩家身体外的机制)</summary>
        Environment  = 4,
        /// <summary>第三方/微观部件/中性装饰/VFX 等, 默认策略为 None</summary>
        Neutral      = 5
    }
}
