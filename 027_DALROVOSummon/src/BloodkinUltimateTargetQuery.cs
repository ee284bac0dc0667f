/*
 * Filters candidate Cores down to those a Bloodkin Ultimate may hit. A candidate must be active,
 * combat-targetable, an enemy, boss or dummy, not dying, and carry a DamageReceiver. Its entity
 * name must map to an eligible catalog entry, and its damage position must be on screen.
 * CollectEligibleTargets runs IsEligible over each candidate and fills a caller-owned list,
 * skipping repeats.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    public static class BloodkinUltimateTargetQuery
    {
        public static int CollectEligibleTargets(
            BloodkinVariantCatalogSO catalog,
            Camera camera,
            IEnumerable<Core> candidates,
            List<Core> results)
        {
            // Clearing first means a null catalog, camera or candidate set still leaves the
            // caller's list empty.
            results.Clear();

            if (catalog == null || camera == null || candidates == null)
            {
                return 0;
            }

            foreach (var candidate in candidates)
            {
                if (IsEligible(candidate, catalog, camera) && !results.Contains(candidate))
                {
                    results.Add(candidate);
                }
            }

            return results.Count;
        }

        public static bool IsEligible(Core candidate, BloodkinVariantCatalogSO catalog, Camera camera)
        {
            if (candidate == null || candidate.Root == null || !candidate.Root.activeInHierarchy)
            {
                return false;
            }

            if (!candidate.IsCombatTargetable || !IsEligibleEntityType(candidate.EntityType))
            {
                return false;
            }

            if (candidate.TryGetCoreComponent(out Death death) && death.IsDying)
            {
                return false;
            }

            if (!candidate.TryGetCoreComponent(out DamageReceiver _))
            {
                return false;
            }

            var entityName = candidate.EntityData?.EntityName;
            // This fails for a null or blank name, an unknown name, an entry marked ineligible, or
            // an entry with no summon name.
            if (!catalog.TryGetEligibleEntry(entityName, out _))
            {
                return false;
            }

            // Viewport x and y run 0..1 across the visible area and z is the distance in front of
            // the camera. For example, (0.5, 0.5, 10) passes, (0.5, 1.2, 10) fails, and any point
            // behind the camera fails.
            Vector3 viewportPoint = camera.WorldToViewportPoint(candidate.DamagePosition);
            return viewportPoint.z > 0f
                   && viewportPoint.x is >= 0f and <= 1f
                   && viewportPoint.y is >= 0f and <= 1f;
        }

        private static bool IsEligibleEntityType(EntityType entityType)
        {
            return entityType == EntityType.Enemy
                   || entityType == EntityType.BossEnemy
                   || entityType == EntityType.Dummy;
        }
    }
}
