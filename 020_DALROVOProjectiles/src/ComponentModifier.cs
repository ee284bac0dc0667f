/*
 * Base class for projectile modifiers. It holds the weapon-state, charge and draw modifier slots
 * that subclasses fill through TryGetModifier, and it offers a shared nearest-target pick over the
 * AccessibleTargetModifier list on the projectile.
 */
using DALROVO.Utilities;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ComponentModifier<T> : ProjectileComponent<T> where T : ProjectileComponentData
    {
        protected WeaponStateModifier WeaponStateModifier;
        protected ChargeModifier      chargeModifier;
        protected  DrawModifier       drawModifier;

        // 타겟을 결정하는 메소드
        // - 이 메소드는 여러 자식들과 중복되어서 부모를 만들어 놓음
        protected UnityEngine.Transform DetermineTarget()
        {
            if (!projectile.TryGetModifier<AccessibleTargetModifier>(out var accessibleTargets))
                return null;

            var accessibleTargetsValue = accessibleTargets.ModifierValue;

            // 플레이어 주변에 검사될 타겟들이 없다면
            if (accessibleTargetsValue == null || accessibleTargetsValue.Count == 0)
                return null;

            var position = transform.position;

            var dist      = float.PositiveInfinity;
            var nearestTf = null as UnityEngine.Transform;

            for (var i = 0; i < accessibleTargetsValue.Count; i++)
            {
                var t = accessibleTargetsValue[i];
                // Skips destroyed or inactive transforms and any the projectile has already
                // damaged.
                if (!t || !t.gameObject.activeInHierarchy || projectile.DamageList.Contains(t))
                    continue;

                var core = t.GetCore();
                // Transforms without a core stay eligible; only cores flagged as not
                // combat-targetable are dropped.
                if (core && !core.IsCombatTargetable)
                    continue;

                // Compares squared distances, so the 0.5 threshold means about 0.71 units; a
                // target at offset (0.5,0.5) gives exactly 0.5 and is returned at once.
                var detect = (t.position - position).sqrMagnitude;
                if (detect >= dist)
                    continue;

                // 찾은 적들 중 적이 바로 근접해 있다면
                if (detect <= 0.5f)
                    return t;

                dist      = detect;
                nearestTf = t;
            }

            return nearestTf;
        }
    }
}
