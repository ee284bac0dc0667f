using System;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// A trigger box on the Parryable layer that stands for an attack that can be parried, or for
    /// a parry window. While enabled, touching another ParryComponent of a different Core raises
    /// <see cref="OnCheckParry"/> with that component, its parry type and its Core; the side that
    /// accepts the parry then calls <see cref="Parried"/> on it, which raises
    /// <see cref="OnParried"/> with the parrying Core.
    /// </summary>
    public class ParryComponent : MonoBehaviour
    {
        private BoxCollider2D coll;

        /// <summary>The Core whose attack or parry window this box stands for.</summary>
        public Core Core { get; private set; }
        public ParryType ParryType { get; private set; }
        /// <summary>The attack hits every side, so a dash through it always counts as a dodge.</summary>
        public bool HitAll { get; private set; }
        public bool IsActive => coll && coll.enabled;

        /// <summary>Another component touched this one: (other, other's parry type, other's Core).</summary>
        public event Action<ParryComponent, ParryType, Core> OnCheckParry;
        /// <summary>This attack was parried by the given Core.</summary>
        public event Action<Core> OnParried;

        private void Awake()
        {
            EnsureCollider();
        }

        private void EnsureCollider()
        {
            if (coll)
            {
                return;
            }

            gameObject.layer = LayerMask.NameToLayer(POBLayer.Parryable.ToString());
            coll = GetComponent<BoxCollider2D>();
            if (!coll)
            {
                coll = gameObject.AddComponent<BoxCollider2D>();
            }

            coll.isTrigger = true;
            coll.enabled = false;
        }

        /// <summary>
        /// Places the box at hitBox (position is the centre offset, in this object's local space)
        /// and enables it for the given Core.
        /// </summary>
        public void SetParryColliderSize(Rect hitBox, ParryType parryType, Core owner, bool hitAll = false)
        {
            Apply(hitBox.position, hitBox.size, parryType, owner, hitAll);
        }

        /// <summary>
        /// As SetParryColliderSize, with hitBox placed around the owner's damage position and
        /// mirrored on x for the given facing direction, whatever this object's own transform is.
        /// </summary>
        public void SetCoreAlignedParryColliderSize(Rect hitBox, ParryType parryType, Core owner, bool hitAll, int facingDirection)
        {
            var local = PhysicUtilities.ConvertWorldHitBoxToLocal(transform, owner.DamagePosition, hitBox, facingDirection);
            Apply(local.position, local.size, parryType, owner, hitAll);
        }

        private void Apply(Vector2 offset, Vector2 size, ParryType parryType, Core owner, bool hitAll)
        {
            EnsureCollider();
            Core = owner;
            ParryType = parryType;
            HitAll = hitAll;
            coll.offset = offset;
            coll.size = size;
            coll.enabled = size != Vector2.zero;
        }

        public void Enable()
        {
            EnsureCollider();
            // A box that was never sized stays off.
            coll.enabled = coll.size != Vector2.zero && Core;
        }

        public void Disable()
        {
            if (coll)
            {
                coll.enabled = false;
            }
        }

        /// <summary>Called by the parrying side; raises OnParried with its Core.</summary>
        public void Parried(Core parrier)
        {
            OnParried?.Invoke(parrier);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsActive)
            {
                return;
            }

            var target = other.GetComponent<ParryComponent>();
            // Boxes of the same Core never parry each other.
            if (!target || target == this || !target.IsActive || target.Core == Core)
            {
                return;
            }

            OnCheckParry?.Invoke(target, target.ParryType, target.Core);
        }

        private void OnDisable()
        {
            Disable();
        }
    }
}
