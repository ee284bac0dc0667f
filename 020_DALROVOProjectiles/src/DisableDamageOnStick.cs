/*
 * When the projectile sticks, raises a can-damage event with false so listeners turn its damage
 * off. The stuck subscription is added before enable and removed on disable.
 */
using UnityEngine.Scripting.APIUpdating;
using UnityEngine;

namespace DALROVO.Projectiles
{ 
    [MovedFrom(true, null, "DALROVO.Runtime")]
    
    public class DisableDamageOnStick : ProjectileComponent<DisableDamageOnStickData>
    {
        protected override void HandleBeforeEnable()
        {
            SubjectEvent<ProjectileStuckEvent, Projectile>.Register(projectile, HandleStick);
        }

        protected override void HandleDisable()
        {
            SubjectEvent<ProjectileStuckEvent, Projectile>.Unregister(projectile, HandleStick);
        }

        private void HandleStick()
        {
            SubjectEvent
                <ProjectileCanDamageEvent, Projectile, bool>.Trigger(projectile, false);
        }
    }
}
