using System;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 时间场目标筛选策略 (bitmask  - 可同时启用多个类别).
    ///
    /// 默认 Default 保留与升级前一致的效果:
    ///   EnemyCores | AllProjectiles | Environment
    /// 玩家/召唤物需要显式 |= PlayerCore 或 SummonCores 才会被影响.
    /// </summary>
    [Flags]
    public enum TimeFieldTargetPolicy
    {
        /// <summary>
        /// Bit flags, so policies combine; Default is 1 | 8 | 16 = 25.
        /// </summary>
        None           = 0,
        EnemyCores     = 1 << 0,  // Enemy 领域, 原 Enemy 行为
        /// <summary>
        /// Must be set explicitly; Default leaves the player unaffected.
        /// </summary>
        PlayerCore     = 1 << 1,  // Player 领域, 玩家子弹时间场专用
        SummonCores    = 1 << 2,  // Summon 领域, 召唤物
        /// <summary>
        /// Matches projectiles of any domain, friend or foe.
        /// </summary>
        AllProjectiles = 1 << 3,  // 任意领域的投射物(敌我所有 Projectile)
        Environment    = 1 << 4,  // Environment 领域

        /// <summary>默认策略: EnemyCores + AllProjectiles + Environment.</summary>
        Default        = EnemyCores | AllProjectiles | Environment
    }
}
