/*
 * Dispatches one raid rule effect by its type to the code that applies it and reports whether it
 * took effect. A null service or effect gives false, and effect types without a case here report
 * true without doing anything.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO.Extraction
{
    internal static class ExtractionRaidRuleEffectRuntimeBridge
    {
        public static bool TryApply(ExtractionRuntimeService service, ExtractionRaidEffectDefinition effect)
        {
            if (service == null || effect == null)
            {
                return false;
            }

            switch (effect.EffectType)
            {
                case ExtractionRaidEffectType.StatMultiplier:
                    return ExtractionRaidEncounterBridge.ApplyRaidStatMultiplier(effect);

                case ExtractionRaidEffectType.EnemyEncounter:
                    // The spawn runs asynchronously and is not awaited, so true here means only
                    // that it was started.
                    ExtractionRaidEncounterBridge.SpawnRaidEffectEncounterAsync(service, effect.TargetId).Forget();
                    return true;

                case ExtractionRaidEffectType.ContainerSpawn:
                    return service.TryActivateRaidContainerSpawn(effect.TargetId);

                default:
                    return true;
            }
        }
    }
}
