/*
 * Prepares and tears down the physics of a floating summon. ApplyFloatingRuntimeSetup makes the
 * body kinematic with no gravity and may turn off its colliders. It also registers the summon with
 * SummonOrbitManager when an owner exists, and CleanupFloatingRuntimeSetup unregisters any
 * floating summon.
 */
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO.Summon
{
    internal static class SummonFloatingRuntimeSetupPolicy
    {
        internal static void InitializeFloatingCollision(SummonComponent owner)
        {
            if (!owner.IsFloating || owner.FloatingConfig == null)
            {
                return;
            }

            // The Movement component is used when present. The Rigidbody2D on the root is set
            // directly only when no Movement is found.
            Movement movement = owner.Core.GetCoreComponent<Movement>();
            if (movement != null)
            {
                movement.SetBodyType(RigidbodyType2D.Kinematic);
                movement.LockGravity(0f);
            }
            else
            {
                Rigidbody2D rb = owner.Core.Root.GetComponent<Rigidbody2D>();
                if (rb != null)
                {
                    rb.bodyType = RigidbodyType2D.Kinematic;
                    rb.gravityScale = 0f;
                }
            }

            if (owner.FloatingConfig.DisablePhysicsCollision)
            {
                Collider2D[] colliders = owner.Core.Root.GetComponentsInChildren<Collider2D>();
                foreach (Collider2D col in colliders)
                {
                    // With KeepTriggerCollision set, only non-trigger colliders are disabled;
                    // without it, every collider found is disabled. Inactive children are not
                    // searched.
                    if (!owner.FloatingConfig.KeepTriggerCollision || !col.isTrigger)
                    {
                        col.enabled = false;
                    }
                }
            }
        }

        internal static void ApplyFloatingRuntimeSetup(SummonComponent owner)
        {
            if (!owner.IsFloating)
            {
                return;
            }

            InitializeFloatingCollision(owner);
            if (owner.HasOwner)
            {
                SummonOrbitManager.Instance.Register(owner);
            }
        }

        internal static void CleanupFloatingRuntimeSetup(SummonComponent owner)
        {
            if (!owner.IsFloating)
            {
                return;
            }

            SummonOrbitManager.Instance.Unregister(owner);
        }
    }
}
