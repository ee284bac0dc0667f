/*
 * Helpers for directional vitals: pick which world side of a target a marker goes on, and classify
 * incoming hits as current class-skill damage or eligible owner damage. Also registers ordered
 * callbacks on BeforeApplyDamageEvent under one shared key.
 */
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public static class DirectionalVitalSideUtility
    {
        /// <summary>
        /// Example: source 2, target 5, deadZone 0.5 gives deltaX -3, so WorldLeft. A negative
        /// deadZone counts as 0, and a gap exactly equal to deadZone still returns None.
        /// </summary>
        public static DirectionalVitalSide ResolveWorldSide(float sourceX, float targetX, float deadZone)
        {
            float deltaX = sourceX - targetX;
            if (Mathf.Abs(deltaX) <= Mathf.Max(0f, deadZone))
                return DirectionalVitalSide.None;

            return deltaX < 0f ? DirectionalVitalSide.WorldLeft : DirectionalVitalSide.WorldRight;
        }

        public static DirectionalVitalSide ResolveIncomingWorldSide(
            float sourceX,
            float targetX,
            float deadZone,
            Vector2 hitApproachDirection)
        {
            // A hit travelling toward +x came from the left, so it maps to WorldLeft. Direction
            // wins, and positions are used only when its x is within 0.0001 of zero.
            if (Mathf.Abs(hitApproachDirection.x) > 0.0001f)
                return hitApproachDirection.x > 0f ? DirectionalVitalSide.WorldLeft : DirectionalVitalSide.WorldRight;

            return ResolveWorldSide(sourceX, targetX, deadZone);
        }

        public static DirectionalVitalSide Opposite(DirectionalVitalSide side)
        {
            return side switch
            {
                DirectionalVitalSide.WorldLeft => DirectionalVitalSide.WorldRight,
                DirectionalVitalSide.WorldRight => DirectionalVitalSide.WorldLeft,
                _ => DirectionalVitalSide.None
            };
        }

        /// <summary>
        /// Returns the desired side if free, the opposite if only the desired one is blocked, and
        /// None if both are blocked or no side was wanted.
        /// </summary>
        public static DirectionalVitalSide SelectAvailableSide(
            DirectionalVitalSide desiredSide,
            bool desiredSideBlocked,
            bool oppositeSideBlocked)
        {
            if (desiredSide == DirectionalVitalSide.None)
                return DirectionalVitalSide.None;
            if (!desiredSideBlocked)
                return desiredSide;
            if (!oppositeSideBlocked)
                return Opposite(desiredSide);

            return DirectionalVitalSide.None;
        }
    }

    // Resolves the player's active class skill to the exact asset used by AttackAction/DamageData.
    public static class DirectionalVitalHitSourceUtility
    {
        public static bool IsCurrentClassSkillDamage(IncomingHitContext context, SkillDataSO currentClassSkill)
        {
            // The source must be the very same skill asset reference. Shadow replays are excluded,
            // and only Ability and Projectile origins count.
            if (context == null || !currentClassSkill || context.Source != currentClassSkill)
                return false;
            if (ShadowAttackReplayService.IsShadowReplaySource(context))
                return false;

            return context.Origin == IncomingHitOriginKind.Ability ||
                   context.Origin == IncomingHitOriginKind.Projectile;
        }

        /// <summary>
        /// Same shadow-replay exclusion, but direct weapon hitbox hits are also accepted.
        /// </summary>
        public static bool IsEligibleOwnerDamageOrigin(IncomingHitContext context)
        {
            if (context == null || ShadowAttackReplayService.IsShadowReplaySource(context))
                return false;

            return context.Origin == IncomingHitOriginKind.DirectWeaponHitbox ||
                   context.Origin == IncomingHitOriginKind.Projectile ||
                   context.Origin == IncomingHitOriginKind.Ability;
        }

        public static bool CanIgnoreDirection(IncomingHitContext context, SkillDataSO currentClassSkill, int configuredBuffStacks)
        {
            // Zero or negative configured stacks turn the bypass off even for class-skill hits.
            return configuredBuffStacks > 0 && IsCurrentClassSkillDamage(context, currentClassSkill);
        }
    }

    // Global hook relays use this exact object. Do not pass a category string or ToString() value.
    internal static class BeforeApplyDamageOrderedRelay
    {
        /// <summary>
        /// A plain object compares by reference, so every registration here shares one key that no
        /// other code can reproduce.
        /// </summary>
        private static readonly object GlobalRelayKey = new object();

        public static System.IDisposable Register(int order, System.Action<IncomingHitContext> callback)
        {
            return OrderedRelay<IncomingHitContext>.Register(
                GlobalRelayKey,
                order,
                BeforeApplyDamageEvent.Register,
                BeforeApplyDamageEvent.Unregister,
                callback);
        }
    }
}
