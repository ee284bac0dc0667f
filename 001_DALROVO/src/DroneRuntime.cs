using System;
using System.Collections.Generic;

namespace DALROVO
{
    /// <summary>
    /// Static entry point to the drone runtime: holds the registered service and forwards each call to
    /// it. With no service registered it is not ready and reports no abilities.
    /// </summary>
    public static class DroneRuntime
    {
        private static IDroneRuntimeService service;

        private static readonly IReadOnlyList<DroneRuntimeAbilitySnapshot> EmptyAbilities = Array.Empty<DroneRuntimeAbilitySnapshot>();

        public static event Action Ready;

        public static bool IsReady => service != null && service.IsReady;

        /// <summary>
        /// Clears statics when the play session starts, so the service and listeners do not survive
        /// when domain reload is disabled in the editor.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticState()
        {
            service = null;
            Ready = null;
        }

        public static void RegisterProvider(IDroneRuntimeService provider)
        {
            if (provider == null || ReferenceEquals(service, provider))
                return;

            service = provider;
            if (service.IsReady)
                Ready?.Invoke();
        }

        public static void RefreshSelection(CoreSystem.Core ownerCore)
        {
            service?.RefreshSelection(ownerCore);
        }

        public static void Clear(CoreSystem.Core ownerCore)
        {
            service?.Clear(ownerCore);
        }

        public static IReadOnlyList<DroneRuntimeAbilitySnapshot> GetActiveAbilities(CoreSystem.Core ownerCore)
        {
            return service != null ? service.GetActiveAbilities(ownerCore) : EmptyAbilities;
        }
    }
}
