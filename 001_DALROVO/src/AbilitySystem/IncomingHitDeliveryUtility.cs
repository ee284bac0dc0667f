/*
 * Classifies an incoming hit as weapon damage and works out its delivery kind. It reads the hit's
 * origin, its source, and the runtime source context that ShadowAttackReplayService resolves from
 * the hit. IsWeaponDamage builds on TryResolveWeaponDelivery for projectile hits and adds a
 * skill-based rule, while shadow-replay hits are excluded before any of this.
 */
using DALROVO.Projectiles;
using DALROVO.Weapons;

namespace DALROVO.AbilitySystem
{
    public static class IncomingHitDeliveryUtility
    {
        public static bool IsWeaponDamage(IncomingHitContext context)
        {
            // Shadow replay hits never count as weapon damage, even when they come from a direct
            // hitbox.
            if (context == null || ShadowAttackReplayService.IsShadowReplaySource(context))
            {
                return false;
            }

            if (context.Origin == IncomingHitOriginKind.DirectWeaponHitbox)
            {
                return true;
            }

            // A projectile hit counts only when its delivery resolves to ProjectileWeapon.
            if (context.Origin == IncomingHitOriginKind.Projectile &&
                TryResolveWeaponDelivery(context, out var projectileDelivery) &&
                projectileDelivery == WeaponAttackDeliveryType.ProjectileWeapon)
            {
                return true;
            }

            // Otherwise a skill flagged CountsAsWeaponDamage counts when the hit came from an
            // ability or a projectile. For example, a projectile hit from such a skill that failed
            // the delivery check above still returns true here.
            return context.Source is SkillDataSO skill &&
                   skill.CountsAsWeaponDamage &&
                   context.Origin is IncomingHitOriginKind.Ability or IncomingHitOriginKind.Projectile;
        }

        public static bool TryResolveWeaponDelivery(
            IncomingHitContext context,
            out WeaponAttackDeliveryType delivery)
        {
            if (context == null)
            {
                delivery = WeaponAttackDeliveryType.Any;
                return false;
            }

            // Only direct-hitbox, projectile and unknown origins can resolve; every other origin
            // reports Any and false.
            switch (context.Origin)
            {
                case IncomingHitOriginKind.DirectWeaponHitbox:
                    delivery = WeaponAttackDeliveryType.DirectWeapon;
                    return true;
                case IncomingHitOriginKind.Projectile:
                    return TryResolveProjectileWeapon(context, out delivery);
                case IncomingHitOriginKind.Unknown:
                    // Unknown origin uses the broader legacy rules, which also map a weapon-data
                    // source without a projectile to DirectWeapon.
                    return TryResolveLegacyWeaponDelivery(context, out delivery);
                default:
                    delivery = WeaponAttackDeliveryType.Any;
                    return false;
            }
        }

        private static bool TryResolveProjectileWeapon(
            IncomingHitContext context,
            out WeaponAttackDeliveryType delivery)
        {
            var runtimeSourceContext = ShadowAttackReplayService.GetRuntimeSourceContext(context.SourceContext);
            // A projectile whose SpawnWeapon test passes counts as a projectile weapon regardless
            // of the hit's Source.
            if (runtimeSourceContext is Projectile sourceProjectile &&
                sourceProjectile.SpawnWeapon)
            {
                delivery = WeaponAttackDeliveryType.ProjectileWeapon;
                return true;
            }

            // Weapon data carried by a projectile also counts, even without a spawning weapon.
            if (context.Source is WeaponDataSO &&
                runtimeSourceContext is Projectile)
            {
                delivery = WeaponAttackDeliveryType.ProjectileWeapon;
                return true;
            }

            delivery = WeaponAttackDeliveryType.Any;
            return false;
        }

        private static bool TryResolveLegacyWeaponDelivery(
            IncomingHitContext context,
            out WeaponAttackDeliveryType delivery)
        {
            var runtimeSourceContext = ShadowAttackReplayService.GetRuntimeSourceContext(context.SourceContext);
            if (runtimeSourceContext is Projectile sourceProjectile &&
                sourceProjectile.SpawnWeapon)
            {
                delivery = WeaponAttackDeliveryType.ProjectileWeapon;
                return true;
            }

            if (context.Source is WeaponDataSO &&
                runtimeSourceContext is Projectile)
            {
                delivery = WeaponAttackDeliveryType.ProjectileWeapon;
                return true;
            }

            // Weapon data delivered by anything other than a projectile, including a null runtime
            // context, is treated as a direct weapon hit.
            if (context.Source is WeaponDataSO &&
                runtimeSourceContext is not Projectile)
            {
                delivery = WeaponAttackDeliveryType.DirectWeapon;
                return true;
            }

            delivery = WeaponAttackDeliveryType.Any;
            return false;
        }
    }
}
