/*
 * A static registry holds one soul-effect service. TrySpawnSoul forwards spawns to it and returns
 * false when none is registered, so callers can react to the missing service. Only the registered
 * instance can unregister itself, and Reset clears the registry at subsystem registration.
 */
using UnityEngine;

namespace DALROVO
{
    public static class POBSoulEffectPresentation
    {
        private static IPOBSoulEffectPresentationService service;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => service = null;

        public static void Register(IPOBSoulEffectPresentationService soulEffectService) => service = soulEffectService;

        public static void Unregister(IPOBSoulEffectPresentationService soulEffectService)
        {
            if (ReferenceEquals(service, soulEffectService)) service = null;
        }

        public static bool TrySpawnSoul(GameObject target, Vector3 slashDirection, int facingDirection)
        {
            if (service == null) return false;
            service.SpawnSoul(target, slashDirection, facingDirection);
            return true;
        }
    }
}
