/*
 * Each physics step turns the projectile to face along its 2D rigidbody velocity. The data class
 * holds no settings.
 */
using DALROVO.Projectiles;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

[MovedFrom(true, null, "DALROVO.Runtime")]
public class RotateTowardsMovement : ProjectileComponent<RotateTowardsMovementData>
{
    Vector2 velocity;

    void FixedUpdate()
    {
        velocity = projectile.RB.velocity;

        // Atan2(0,0) yields 0, so a stopped projectile would snap to face right. Returning keeps
        // its last heading.
        if(velocity == Vector2.zero)
        {
            return;
        }

        // For example, velocity (0,1) gives 90 degrees about Z.
        float angle = Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;
        transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
    }

}
[MovedFrom(true, null, "DALROVO.Runtime")]
public class RotateTowardsMovementData : ProjectileComponentData<RotateTowardsMovement>
{
}
