/*
 * Keeps a projectile locked to its owning core's position and facing. On enable it records its
 * offset from the core, with the x part stored as if the core faced +1, along with its starting z
 * angle. Each FixedUpdate and LateUpdate then rebuilds the position and rotation from those two
 * values and the core's current facing. When the data asks for it and the spawning weapon is found
 * in the core's weapon table, it subscribes to that weapon's hold-release event and disables or
 * fades the projectile when the input is let go. HandleDisable removes that subscription and
 * clears the cached references.
 */
using DALROVO.CoreSystem;
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// 持续跟随所属 Core 的 Transform（位置 + 朝向）
    /// 适用于：蓄力光环、激光炮（按住蓄力时矩形始终贴在玩家身前）等
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileFollowOwner : ProjectileComponent<ProjectileFollowOwnerData>
    {
        private Transform ownerTransform;
        private Movement movement;
        private int initialFacing;

        // 相对 Core 的本地偏移（左右方向已归一化为 +facingDir 时的坐标系，方便 flip 后镜像）
        private Vector3 normalizedOffset;
        // 初始本地机位角度（相对 Core）
        private float initialAngle;

        // 监听的武器（用于 HoldRelease 销毁）
        private DALROVO.Weapons.Weapon linkedWeapon;

        protected override void HandleEnable()
        {
            ownerTransform = core.transform;
            movement = core.GetCoreComponent<Movement>();

            // Returning here also skips the Kinematic switch and the weapon link, so the body
            // stays dynamic and SyncTransform exits on its null movement check.
            if (!movement)
            {
                Debug.LogWarning("[ProjectileFollowOwner] Core 缺少 Movement 组件，跟随功能失效");
                return;
            }

            initialFacing = movement.FacingDirection;

            // 记录"以 +facingDir 为参考轴"的局部偏移
            normalizedOffset = transform.position - ownerTransform.position;
            // Multiplying x by the facing stores the offset as if the core faced +1. For example,
            // with a facing of -1 and the projectile 2 units to the core's left, the stored x
            // becomes +2, which SyncTransform multiplies back by whatever facing is current.
            normalizedOffset.x *= initialFacing;

            initialAngle = transform.eulerAngles.z;

            // 使用 Kinematic 避免物理引擎干预跟随
            if (data.UseKinematic)
                rb.bodyType = RigidbodyType2D.Kinematic;

            // 监听武器（可选）
            if (data.DespawnOnHoldRelease && projectile.SpawnWeapon)
            {
                if (core.Weapons.TryGetValue(projectile.SpawnWeapon.WeaponType, out var w))
                {
                    linkedWeapon = w;
                    // This subscription is paired with the removal in HandleDisable; linkedWeapon
                    // stays null when the option is off or the weapon isn't in the table.
                    linkedWeapon.OnHoldInputRelease += HandleHoldRelease;
                }
            }
        }

        protected override void HandleDisable()
        {
            if (linkedWeapon != null)
            {
                linkedWeapon.OnHoldInputRelease -= HandleHoldRelease;
                linkedWeapon = null;
            }
            ownerTransform = null;
            movement = null;
        }

        /// <summary>
        /// Syncing in both FixedUpdate and LateUpdate places the projectile on the core for physics
        /// steps and again after the frame's other updates have moved the core.
        /// </summary>
        private void FixedUpdate()
        {
            SyncTransform();
        }

        private void LateUpdate()
        {
            SyncTransform();
        }

        private void SyncTransform()
        {
            if (!ownerTransform || !movement) return;

            // With IgnoreFlip the spawn facing is reused, so both the offset and the angle stay
            // exactly as they were at spawn.
            int currentFacing = data.IgnoreFlip ? initialFacing : movement.FacingDirection;

            // 跟随位置
            Vector3 offset = normalizedOffset;
            offset.x *= currentFacing;
            transform.position = ownerTransform.position + offset;

            // 跟随角度（朝向竖直轴反转时翻转角度）
            float angle = (currentFacing != initialFacing) ? (180f - initialAngle) : initialAngle;
            // A flip mirrors the angle across the vertical axis as 180 minus the spawn angle, e.g.
            // spawned at 30 degrees, it shows 150 after the core turns around. The rotation is
            // rebuilt on z only, discarding any x or y tilt.
            transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }

        private void HandleHoldRelease()
        {
            // This guard skips the disable when the projectile is already disabled, e.g. by a hit
            // before the button was released.
            if (projectile.isDisable) return;

            if (data.FadeOnRelease)
                projectile.FadeDisable();
            else
                projectile.Disable();
        }
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileFollowOwnerData : ProjectileComponentData<ProjectileFollowOwner>
    {
        [field: SerializeField]
        [field: Tooltip("设为 Kinematic 以消除物理模拟开销（激光类推荐开启）")]
        public bool UseKinematic { get; private set; } = true;

        [field: SerializeField]
        [field: Tooltip("释放时淡出而非立即消失")]
        public bool FadeOnRelease { get; private set; }

        [field: SerializeField]
        [field: Tooltip("勾选后子弹不跟随玩家朝向反转")]
        public bool IgnoreFlip { get; private set; } = false;

        [field: SerializeField]
        [field: Tooltip("松开攻击键时自动销毁子弹")]
        public bool DespawnOnHoldRelease { get; private set; } = true;
    }
}
