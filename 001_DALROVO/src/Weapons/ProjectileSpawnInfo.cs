/*
 * Serializable options for spawning a projectile: which projectile data to use, where to place it
 * and which way to send it. Most options are private serialized fields behind properties with
 * private setters. AimAtTarget alone has a public setter, so outside code can switch aiming on or
 * off. As a struct it is copied on assignment, so such a change affects only the copy it was made
 * on. GetProjectileDataSafe is the only logic; it picks the projectile data, possibly at random,
 * and falls back to projectileData when the random pool cannot supply one.
 */
using System;
using DALROVO.Projectiles;
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO.Weapons
{
    /// <summary>
    /// 投射物生成配置结构体。
    /// 定义武器发射投射物时的完整参数：投射物数据、生成偏移、飞行方向、
    /// 随机方向、角度偏移、目标锁定等。用于武器数据中"发射投射物"行为。
    /// </summary>
    [Serializable]
    public struct ProjectileSpawnInfo
    {
        /// <summary>投射物数据资产。定义子弹的伤害、速度、特效等属性</summary>
        [Tooltip("投射物数据资产。定义子弹的伤害、速度、特效等属性")]
        public ProjectileDataSO projectileData;

        /// <summary>启用后从 randomProjectileData 数组中随机选一个投射物数据，实现多弹种随机发射</summary>
        [SerializeField, Tooltip("启用后从 randomProjectileData 数组中随机选一个投射物数据，实现多弹种随机发射")]
        private bool randomData;

        /// <summary>随机投射物数据池。randomData 启用时，每次发射随机选一个。为空时回退到默认 projectileData</summary>
        [SerializeField, Tooltip("随机投射物数据池。randomData 启用时，每次发射随机选一个。为空时回退到默认 projectileData")]
        private ProjectileDataSO[] randomProjectileData;

        /// <summary>启用后即使发射者已死亡也会生成投射物（例如死亡爆炸弹幕）</summary>
        [SerializeField, Tooltip("启用后即使发射者已死亡也会生成投射物（例如死亡爆炸弹幕）")]
        private bool forceSpawnAfterDeath;
        /// <summary>
        /// A readonly getter lets these properties be read on readonly fields or in-parameters
        /// without the compiler making a defensive copy of the struct.
        /// </summary>
        public bool ForceSpawnAfterDeath { readonly get=> forceSpawnAfterDeath; private set=> forceSpawnAfterDeath = value; }

        /// <summary>投射物生成位置相对于发射者的偏移量 (x, y)。会根据 FacingDirection 镜像 X 轴</summary>
        [Tooltip("投射物生成位置相对于发射者的偏移量 (x, y)。会根据 FacingDirection 镜像 X 轴")]
        public Vector2 offset;

        /// <summary>非 0 时，投射物生成 Z = 生成基准 Z + 该值。正值朝场景后方；0 保持旧行为（世界 Z=0）</summary>
        [SerializeField, Tooltip("非 0 时，投射物生成 Z = 生成基准 Z + 该值。正值朝场景后方；0 保持旧行为（世界 Z=0）")]
        private float depthOffset;
        public float DepthOffset { readonly get => depthOffset; private set => depthOffset = value; }

        /// <summary>投射物的默认飞行方向 (x, y)。通常 (1,0) 表示水平向前。AimAtTarget 启用时此值被覆盖</summary>
        [Tooltip("投射物的默认飞行方向 (x, y)。通常 (1,0) 表示水平向前。AimAtTarget 启用时此值被覆盖")]
        public Vector2 direction;

        /// <summary>启用后投射物在目标位置生成（而非发射者位置+offset）。适用于天降陨石、脚下爆炸等效果</summary>
        [FormerlySerializedAs("targetTransform")]
        [Tooltip("启用后投射物在目标位置生成（而非发射者位置+offset）。适用于天降陨石、脚下爆炸等效果")]
        public bool OntargetPosition;

        /// <summary>启用后投射物在 Core 组件位置生成（而非 CollisionSenses 位置）。适用于从身体中心发射的情况</summary>
        [SerializeField, Tooltip("启用后投射物在 Core 组件位置生成（而非 CollisionSenses 位置）。适用于从身体中心发射的情况")]
        private bool onCorePosition;
        public bool OnCorePosition { readonly get => onCorePosition; private set => onCorePosition = value; }

        /// <summary>使用触发源（如命中子弹）的位置而非 Core 位置。需配合 ProjectileTrigger 等传递上下文的 Trigger 使用。</summary>
        [SerializeField, Tooltip("使用触发源（如命中子弹）的位置而非 Core 位置。需配合 ProjectileTrigger 等传递上下文的 Trigger 使用。")]
        private bool useSourcePosition;
        public bool UseSourcePosition { readonly get => useSourcePosition; private set => useSourcePosition = value; }

        /// <summary>启用后投射物朝目标方向发射，覆盖默认飞行方向(direction)。目标不存在时回退到默认方向。
        /// <para>• 技能(Ability)：使用效果目标</para>
        /// <para>• 敌人状态机 / 玩家武器：使用 CurrentTargetCore</para>
        /// <para>• 子弹派生(SpawnProjectiles)：使用 CurrentTargetCore（玩家武器发射后会清空 target，可能失效）</para></summary>
        [SerializeField, Tooltip("启用后投射物朝目标方向发射，覆盖默认飞行方向(direction)。目标不存在时回退到默认方向。\n• 技能(Ability)：使用效果目标\n• 敌人状态机 / 玩家武器：使用 CurrentTargetCore\n• 子弹派生(SpawnProjectiles)：使用 CurrentTargetCore（玩家武器发射后会清空 target，可能失效）")]
        private bool aimAtTarget;
        public bool AimAtTarget { readonly get => aimAtTarget; set => aimAtTarget = value; }

        /// <summary>启用后在 minAngle~maxAngle 范围内随机偏转射击角度，实现散射效果</summary>
        [Tooltip("启用后在 minAngle~maxAngle 范围内随机偏转射击角度，实现散射效果")]
        public bool randomDirection;

        /// <summary>随机散射的最大角度（顺时针方向为正）</summary>
        [Tooltip("随机散射的最大角度（顺时针方向为正）")]
        public float maxAngle;

        /// <summary>随机散射的最小角度（逆时针方向为负）</summary>
        [Tooltip("随机散射的最小角度（逆时针方向为负）")]
        public float minAngle;

        /// <summary>启用后投射物继承父级旋转角度（如旋转武器的朝向）。与 randomDirection 配合时叠加偏移</summary>
        [Tooltip("启用后投射物继承父级旋转角度（如旋转武器的朝向）。与 randomDirection 配合时叠加偏移")]
        public bool InheritParentRotation;

        /// <summary>角度收缩率。每次攻击后 minAngle/maxAngle 会按此比率收窄，实现连射精准化效果。0=不收缩</summary>
        [SerializeField, Tooltip("角度收缩率。每次攻击后 minAngle/maxAngle 会按此比率收窄，实现连射精准化效果。0=不收缩")]
        private float angleShrinkRate;
        public float AngleShrinkRate { readonly get => angleShrinkRate; private set => angleShrinkRate = value; }

        /// <summary>生成位置的随机偏移范围 (x, y)。在 offset 基础上额外加 ±randomX, ±randomY 的随机值</summary>
        [SerializeField, Tooltip("生成位置的随机偏移范围 (x, y)。在 offset 基础上额外加 ±randomX, ±randomY 的随机值")]
        private Vector2 randomPosition;
        /// <summary>
        /// The Vector2 holds the half-ranges; the tooltip gives the rule that the random offset is
        /// added on top of offset.
        /// </summary>
        public Vector2 RandomPosition { readonly get => randomPosition; private set => randomPosition = value; }


        /// <summary>获取投射物数据。randomData=true 时随机选一个，否则返回 projectileData</summary>
        public ProjectileDataSO GetProjectileDataSafe()
        {
            if (randomData)
            {
                // A null or empty pool logs a warning on every call and then falls back to
                // projectileData.
                if (randomProjectileData == null || randomProjectileData.Length == 0)
                {
                    Debug.LogWarning("[ProjectileSpawnInfo] randomProjectileData 为空，退回默认 projectileData");
                    return projectileData;
                }
                // The int overload of Random.Range excludes its max, so a pool of 3 gives index 0,
                // 1 or 2 with equal chance.
                int index = UnityEngine.Random.Range(0, randomProjectileData.Length);
                // Unity's bool conversion treats a null or destroyed entry as false, so an empty
                // slot in the pool falls back to projectileData rather than returning null.
                return randomProjectileData[index] ? randomProjectileData[index] : projectileData;
            }

            // With randomData off, the pool is ignored even when it is filled.
            return projectileData;
        }
    }
}
