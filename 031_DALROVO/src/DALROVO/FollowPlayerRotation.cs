/*
 * Turns followPart about its local Z so it faces the player, easing toward a target angle each
 * frame and keeping it inside rotationRange. Update converts both positions into followPart's
 * parent space, or this object's when there is no parent, gets the target from
 * CalculateTargetLocalZ and moves toward it with LerpAngle.
 */
using UnityEngine;

namespace DALROVO
{
    public class FollowPlayerRotation : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("需要朝向玩家的 Transform；Spine 请拖入头部 SkeletonUtilityBone 节点。")]
        private Transform followPart;

        [SerializeField]
        [Tooltip("目标方向计算的基准角度。若头部朝向相反或存在固定偏转，请调整此值。")]
        private float initRotation = 180f;

        [SerializeField]
        [Tooltip("头部转向目标角度的平滑速度；数值越大，响应越快。")]
        private float rotationSpeed = 5f;

        [SerializeField]
        [Tooltip("相对初始朝向允许旋转的最小与最大角度。")]
        private MinMaxFloat rotationRange;

        private Transform player => Player.Instance.transform;

        private void Update()
        {
            Transform parentTransform = followPart.parent != null ? followPart.parent : transform;
            Vector2 localPlayerPosition = parentTransform.InverseTransformPoint(player.position);
            Vector2 localFollowPartPosition = parentTransform.InverseTransformPoint(followPart.position);
            Vector2 localDirectionToPlayer = localPlayerPosition - localFollowPartPosition;

            float targetLocalZ = CalculateTargetLocalZ(localDirectionToPlayer, initRotation, rotationRange);
            float currentLocalZ = followPart.localRotation.eulerAngles.z;
            // eulerAngles.z is in 0 to 360 while the target is in -180 to 180; LerpAngle takes the
            // shortest way across the wrap.
            float smoothedLocalZ = Mathf.LerpAngle(
                currentLocalZ,
                targetLocalZ,
                Time.deltaTime * rotationSpeed
            );

            followPart.localRotation = Quaternion.Euler(0f, 0f, smoothedLocalZ);
        }

        public static float CalculateTargetLocalZ(
            Vector2 localDirectionToPlayer,
            float initRotation,
            MinMaxFloat rotationRange
        )
        {
            // The player at the same point gives no direction, so 0 is returned instead of an
            // undefined angle.
            if (localDirectionToPlayer.sqrMagnitude <= Mathf.Epsilon)
                return 0f;

            Vector2 facingDirection = -localDirectionToPlayer;
            // The angle is taken from the direction pointing away from the player; with
            // initRotation 180 and the player directly to the right, facing is (-1, 0),
            // SignedAngle gives 180 and the raw value is 0, so the target is 0 before clamping and
            // negation.
            float rawLocalZ = Vector2.SignedAngle(Vector2.right, facingDirection) - initRotation;
            float targetLocalZ = NormalizeAngle(rawLocalZ);
            return -Mathf.Clamp(targetLocalZ, rotationRange.Min, rotationRange.Max);
        }

        private static float NormalizeAngle(float angle)
        {
            // C# remainder keeps the dividend's sign, hence the extra 360; for example -200 gives
            // -20, then 340, and returns 160, so results fall in -180 to 180.
            angle = (angle + 180f) % 360f;
            if (angle < 0f)
                angle += 360f;

            return angle - 180f;
        }
    }
}
