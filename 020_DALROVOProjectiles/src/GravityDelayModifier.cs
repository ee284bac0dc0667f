/*
 * Answers ModProjectileGravity by turning the incoming delay into a new one. It starts from a
 * base, which is the value of the state vector matching the weapon state or else MinDelayDist, and
 * adds the incoming delay, scaled by the draw value when a draw modifier exists.
 */
using DALROVO.Projectiles;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class GravityDelayModifier : ComponentModifier<GravityDelayModifierData>
    {
        protected override void HandleBeforeEnable()
        {
            SubjectFuncEvent<ModProjectileGravity, Projectile, float, float>.Register(projectile, ModifyDelay);
        }

        protected override void HandleDisable()
        {
            SubjectFuncEvent<ModProjectileGravity, Projectile, float, float>.Unregister(projectile, ModifyDelay);
        }

        private float ModifyDelay(float delay)
        {
            // The base used when there is no weapon state or no vector matches it.
            var result = data.MinDelayDist;

            // 상태 변화량 갱신
            if (projectile.TryGetModifier<WeaponStateModifier>(out var weaponStateModifier))
            {
                // The first vector whose AttackState matches wins, and later matches are ignored.
                foreach (var sv in data.StateVectors)
                {
                    if (weaponStateModifier.ModifierValue != sv.AttackState)
                        continue;

                    result = sv.Value;
                    break;
                }
            }

            // 보정치 반영
            if (projectile.TryGetModifier<DrawModifier>(out var drawModifier))
                return result + delay * drawModifier.ModifierValue;

            // 최종 값 반환
            return result + delay;
        }
    }
}
