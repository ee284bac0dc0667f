/*
 * Holds the settings for a recallable projectile and checks whether a projectile asset's other
 * component data can work with it. Validate returns null when the setup is usable and otherwise a
 * message about the first problem it finds. It checks in this order: positive numeric settings, a
 * list of conflicting component types, the damage data, then the hitbox data.
 */
using System;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [Serializable]
    public sealed class RecallableProjectileData : ProjectileComponentData<RecallableProjectile>
    {
        [field: SerializeField] public ProjectileRetentionMode Retention { get; private set; }
        [field: SerializeField] public string Group { get; private set; } = "";
        [field: SerializeField] public ProjectileRecallDamage RecallDamage { get; private set; }
            = ProjectileRecallDamage.ReturnPath;
        [field: SerializeField, Min(.1f)] public float OutboundDistance { get; private set; } = 8f;
        [field: SerializeField, Min(.1f)] public float ReturnSpeed { get; private set; } = 24f;
        [field: SerializeField, Min(.01f)] public float ArrivalRadius { get; private set; } = .15f;
        [field: SerializeField, Min(.1f)] public float Lifetime { get; private set; } = 15f;
        public override int GetOrder() => 100;

        public string Validate(ProjectileDataSO projectileData)
        {
            // Min attributes limit inspector input only, so the sign check runs again here on the
            // stored values.
            if (OutboundDistance <= 0f || ReturnSpeed <= 0f || ArrivalRadius <= 0f || Lifetime <= 0f)
                return "距离、速度、半径和寿命必须为正数。";
            // Every entry in the asset's ComponentData values is scanned, and the first one of a
            // listed type ends validation with its name in the message.
            foreach (var component in projectileData.ComponentData.Values)
            {
                if (component is StickInEnvironmentData || component is ProjectileFollowOwnerData
                    || component is ParabolaData || component is DirectTowardsAccessibleTargetData
                    || component is RotateProjectileData || component is DelayedGravityData
                    || component is DespawnProjectileOnStickData || component is DespawnOnTouchLayerData
                    || component is ReflectOnTouchLayerData || component is ProjectileRicochetModifierData
                    || component is ProjectilePenetrationModifierData)
                    return $"不能与 {component.GetType().Name} 同时使用；停留、穿透与召回由可召回组件管理。";
            }
            var damage = projectileData.GetComponentData<ProjectileDamageData>();
            // A missing ProjectileDamageData fails, and so does one set to continue or to despawn
            // after hits.
            if (damage == null || damage.Continues || damage.DespawnAfterHits)
                return "需要非持续、非命中立即销毁的 ProjectileDamageData。";
            var hitbox = projectileData.GetComponentData<HitboxData>();
            // The hitbox must exist, must not disable on hits and must have DontCheckOnEnable
            // turned on; failing any one of these returns the message.
            if (hitbox == null || hitbox.DisableWhenHits || !hitbox.DontCheckOnEnable)
                return "需要 HitboxData，关闭命中即销毁并开启 DontCheckOnEnable。";
            return null;
        }
    }
}
