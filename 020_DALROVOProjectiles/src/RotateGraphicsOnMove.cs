/*
 * Spins the sprite's transform each physics step by RotateAngle, scaled by the step time and by
 * the facing sign. It skips this while isStuck is set, unless RotateOnStick is true.
 */
using DALROVO.Projectiles;
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

[MovedFrom(true, null, "DALROVO.Runtime")]
public class RotateGraphicsOnMove : ProjectileComponent<RotateGraphicsOnMoveData>
{
    // Some components like the stick in environment need to prevent rotating the object in FixedUpdate
    StickInEnvironment stickInEnvironment;

    private void FixedUpdate()
    {
        if(isStuck && data.RotateOnStick == false)
        {
            return;
        }

        // A facing with right.x of zero or below gives -1, which reverses the spin. With
        // RotateAngle (0,0,360) and a 0.02 step, that is 7.2 degrees per step.
        float directionMultiplyer = transform.right.x > 0 ? directionMultiplyer = 1f : -1;

        sr.transform.Rotate(data.RotateAngle * (ProjectileFixedDeltaTime * directionMultiplyer));
    }
}
[MovedFrom(true, null, "DALROVO.Runtime")]
[Serializable]
public class RotateGraphicsOnMoveData : ProjectileComponentData<RotateGraphicsOnMove>
{
    [field: SerializeField]
    public Vector3 RotateAngle { get; private set; }
    [field: SerializeField]
    public bool RotateOnStick { get; private set; }
}
