/*
 * Creates a single DroneRuntimeService before the first scene loads and registers it with
 * DroneRuntime. At subsystem registration, which runs earlier, it clears and drops any service
 * kept in static state from a previous run.
 */
using UnityEngine;

namespace DALROVO
{
    internal static class DroneRuntimeServiceBootstrap
    {
        private static DroneRuntimeService service;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            service?.ClearAll();
            service = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            service ??= new DroneRuntimeService();
            DroneRuntime.RegisterProvider(service);
        }
    }
}
