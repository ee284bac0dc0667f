/*
 * Serializable settings for spawning one feedback particle. It holds up to three kinds of asset
 * reference, an offset, and flags that control parenting, position, rotation and facing.
 * HasParticle reports whether any reference is set. WithParticle copies the settings but swaps in
 * a GameObject, and because the properties have private setters, that is the only way to vary
 * them.
 */
using System;
using UnityEngine;
namespace DALROVO
{
    [Serializable]
    public struct ParticleInfo
    {
        [field:SerializeField] public ParticleType Type { get; private set; }
        [field: SerializeField] public GameObject Particle { get; private set; }
        [field: SerializeField] public Animator AnimParticle { get; private set; }
        [field: SerializeField] public ParticleSystem ParticleSystem { get; private set; }
        
        /// <summary>相对拥有者的偏移；作为子物体时为局部位置，否则为世界坐标偏移。</summary>
        [field: SerializeField] public Vector3 Offset { get; private set; }
        
        [field: SerializeField, Tooltip("作为子物体生成并跟随拥有者移动。")] public bool AsChild { get; private set; }
        [field: SerializeField, Tooltip("动作进行中作为 Core 子物体正常跟随位移与转身；触发它的动作结束、取消或被打断后重挂到实体 Root，锁定当前朝向，仅继续跟随位移。仅在 Ability 反馈（AbilityFeedBacks）路径生效。")]
        public bool IgnoreOwnerFlip { get; private set; }
        [field: SerializeField, Tooltip("忽略拥有者位置，将偏移直接作为世界坐标使用。")] public bool DontUseOwnerPos { get; private set; }
        [field: SerializeField, Tooltip("生成时使用随机的 Z 轴角度。")] public bool RandomRotation { get; private set; }
        [field: SerializeField, Tooltip("不作为子物体时，以 0° 生成，不根据拥有者朝向旋转。")] public bool NoRotation { get; private set; }
        [field: SerializeField, Tooltip("生成后将 X 轴缩放乘以拥有者朝向。")] public bool UseOwnerDir { get; private set; }
        [field: SerializeField, Tooltip("不作为子物体时，根据拥有者朝向翻转粒子。")] public bool FlipByDirection { get; private set; }
        [field: SerializeField, Tooltip("有目标时，在目标位置而不是拥有者位置生成。")] public bool OnTargetPosition { get; private set; }

        /// <summary>
        /// Each reference is converted with Unity's bool operator, which is false for null and for
        /// destroyed objects. A destroyed asset therefore counts as absent. For example, with only
        /// AnimParticle assigned, the result is true.
        /// </summary>
        public bool HasParticle => (bool)Particle || (bool)AnimParticle || (bool)ParticleSystem;

        /// <summary>
        /// Type is forced to GameObject because the new object goes into Particle. AnimParticle and
        /// ParticleSystem are kept, so HasParticle can still be true on the copy even when the
        /// particle passed in is null.
        /// </summary>
        public ParticleInfo WithParticle(GameObject particle)
        {
            return new ParticleInfo
            {
                Type = ParticleType.GameObject,
                Particle = particle,
                AnimParticle = AnimParticle,
                ParticleSystem = ParticleSystem,
                Offset = Offset,
                AsChild = AsChild, 
                IgnoreOwnerFlip = IgnoreOwnerFlip,
                DontUseOwnerPos = DontUseOwnerPos,
                RandomRotation = RandomRotation,
                NoRotation = NoRotation,
                UseOwnerDir = UseOwnerDir,
                FlipByDirection = FlipByDirection,
                OnTargetPosition = OnTargetPosition
            };
        }
    }
}
