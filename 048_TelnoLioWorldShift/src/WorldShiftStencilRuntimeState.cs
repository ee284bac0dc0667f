/*
 * Keeps a static registry of controllers that use the stencil render path, plus at most one active
 * scan state naming its owner, mode and layers. Controllers add themselves when enabled or when
 * their profile changes, and they publish a state on each scan frame. Queries go through
 * HasRegisteredController and TryGetActiveState. Both first prune destroyed or disabled
 * controllers and drop the state if its owner is gone, so stale entries vanish even without an
 * Unregister call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.WorldShift
{
    public static class WorldShiftStencilRuntimeState
    {
        /// <summary>
        /// A set makes repeated Register calls from the same controller harmless.
        /// </summary>
        private static readonly HashSet<MonoBehaviour> RegisteredControllers = new HashSet<MonoBehaviour>();

        public static bool HasRegisteredController
        {
            get
            {
                RemoveInactiveControllers();
                return RegisteredControllers.Count > 0;
            }
        }

        /// <summary>
        /// The default value has a null Owner, which every check here treats as no active scan.
        /// </summary>
        private static State activeState;

        public static bool TryGetActiveState(out State state)
        {
            RemoveInactiveControllers();

            if (activeState.Owner != null &&
                activeState.Owner.isActiveAndEnabled &&
                RegisteredControllers.Contains(activeState.Owner))
            {
                state = activeState;
                return true;
            }

            state = default;
            return false;
        }

        public static void Register(MonoBehaviour controller)
        {
            if (controller != null)
            {
                RegisteredControllers.Add(controller);
            }
        }

        public static void RegisterRadialScan(
            MonoBehaviour controller,
            WorldShiftLayer currentLayer,
            WorldShiftLayer targetLayer)
        {
            RegisterScan(controller, WorldShiftTransitionMode.RadialScan, currentLayer, targetLayer);
        }

        public static void RegisterScan(
            MonoBehaviour controller,
            WorldShiftTransitionMode mode,
            WorldShiftLayer currentLayer,
            WorldShiftLayer targetLayer)
        {
            if (controller == null)
            {
                return;
            }

            RegisteredControllers.Add(controller);
            // Last caller wins: a second controller starting a scan replaces the first one's
            // state, while both stay registered.
            activeState = new State(controller, mode, currentLayer, targetLayer);
        }

        public static void ClearActiveState(MonoBehaviour controller)
        {
            // Only the owner can clear the state, so a controller finishing late cannot wipe
            // another controller's newer scan.
            if (controller != null && activeState.Owner == controller)
            {
                activeState = default;
            }
        }

        public static void Unregister(MonoBehaviour controller)
        {
            if (controller != null)
            {
                RegisteredControllers.Remove(controller);
                ClearActiveState(controller);
            }
        }

        public static void ClearForTests()
        {
            RegisteredControllers.Clear();
            activeState = default;
        }

        private static void RemoveInactiveControllers()
        {
            // Unity's null comparison also catches destroyed controllers, not only null
            // references.
            RegisteredControllers.RemoveWhere(controller => controller == null || !controller.isActiveAndEnabled);

            if (activeState.Owner == null ||
                !activeState.Owner.isActiveAndEnabled ||
                !RegisteredControllers.Contains(activeState.Owner))
            {
                activeState = default;
            }
        }

        /// <summary>
        /// Readonly struct, so a copy returned by TryGetActiveState cannot be changed and cannot
        /// alter the registry.
        /// </summary>
        public readonly struct State
        {
            public State(
                MonoBehaviour owner,
                WorldShiftTransitionMode mode,
                WorldShiftLayer currentLayer,
                WorldShiftLayer targetLayer)
            {
                Owner = owner;
                Mode = mode;
                CurrentLayer = currentLayer;
                TargetLayer = targetLayer;
            }

            public MonoBehaviour Owner { get; }
            public WorldShiftTransitionMode Mode { get; }
            public WorldShiftLayer CurrentLayer { get; }
            public WorldShiftLayer TargetLayer { get; }
        }
    }
}
