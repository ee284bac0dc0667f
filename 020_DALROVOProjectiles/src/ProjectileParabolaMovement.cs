/*
 * Flies a projectile along an arc to the damage receiver position of a target core. On enable it
 * makes the body kinematic with no gravity, picks a target and derives a flight time from
 * gravity-based rise and fall legs. FixedUpdate then moves the transform directly along a straight
 * line from start to target with a parabolic bump added, and disables the projectile with
 * ReachedEndpoint at the end. With no target, this component doesn't move it at all.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileParabolaMovement : ComponentModifier<ParabolaData>
    {
        // 抛物线起始结束坐标
        private Vector3 startPos;
        private Vector3 targetPos;

        private float flightTime;
        private float elapsedTime;

        // 飞行高度
        private float maxHeight;
        private bool isFlying = false;

        protected override void HandleEnable()
        {
            CalculateParabola();
        }

        private void CalculateParabola()
        {
            projectile.RB.bodyType = RigidbodyType2D.Kinematic;
            projectile.RB.gravityScale = 0;
            // 确定终点
            Transform target = DetermineTarget();
            if (!target) { isFlying = false; return; }

            // 初始化起始位置
            startPos = transform.position;

            // 确定目标位置
            targetPos = PhysicUtilities.GetCore(target).GetCoreComponent<DamageReceiver>().Position;

            // 通过运动方程计算
            float gravity = Mathf.Abs(Physics2D.gravity.y * data.ParabolaGravity);

            // 上升
            float A2;
            // 下降
            float B2;
            // When the target is higher, the rise leg covers the height difference plus ParabolaY
            // and the fall leg covers just ParabolaY; otherwise the two legs are reversed.
            if (targetPos.y > startPos.y)
            {
                A2 = (data.ParabolaY + targetPos.y - startPos.y);
                B2 = (data.ParabolaY);
            }
            else
            {
                A2 = (data.ParabolaY);
                B2 = (startPos.y + data.ParabolaY - targetPos.y);
            }

            // Each leg takes sqrt(2h/g). With ParabolaY 5, ParabolaGravity 5 and a gravity y of
            // -9.81, g is about 49.05, so a level target gives 2*sqrt(10/49.05), about 0.90
            // seconds.
            flightTime = Mathf.Sqrt(2 * A2 / gravity) + Mathf.Sqrt(2 * B2 / gravity);

            // 高度
            maxHeight = data.ParabolaY;

            elapsedTime = 0;
            isFlying = true;
        }

        private void FixedUpdate()
        {
            if (!isFlying || flightTime <= 0) { return; }

            elapsedTime += ProjectileFixedDeltaTime;
            float t = Mathf.Clamp01(elapsedTime / flightTime);

            Vector3 horizonPos = Vector3.Lerp(startPos, targetPos, t);
            // The added 4*maxHeight*t*(1-t) is zero at both ends and maxHeight at t = 0.5. The
            // apex therefore sits ParabolaY above the straight line at the midpoint, independent
            // of the gravity used only for timing.
            float verticalBasePos = Mathf.Lerp(startPos.y, targetPos.y, t);
            // 在线性插值高度上叠加抛物线高度 4 * maxHeight * t * (1 - t)
            horizonPos.y = verticalBasePos + 4 * maxHeight * t * (1f - t);

            transform.position = horizonPos;

            // t is clamped to 1, so the last step lands exactly on the target before the
            // projectile is disabled.
            if (t >= 1f)
            {
                isFlying = false;
                projectile.Disable(ProjectileDisableReason.ReachedEndpoint);
            }
        }
    }

    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ParabolaData : ProjectileComponentData<ProjectileParabolaMovement>
    {
        [field: SerializeField]
        public float ParabolaY { get; private set; } = 5f;
        [field: SerializeField]
        public float ParabolaGravity { get; private set; } = 5f;
    }
}
