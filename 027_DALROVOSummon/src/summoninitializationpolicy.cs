/*
 * Runs a summon's setup in a fixed order. Settings, the initialized mark, condition registration
 * and pathfinding come first, followed by floating physics, body interaction and friendly-mark
 * visibility. InitializeWithSettings uses the given settings or the configured defaults.
 * AutoInitialize reads settings from the entity's data and may link a player owner found through
 * the spawn point.
 */
using UnityEngine;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;

namespace DALROVO.Summon
{
    internal static class SummonInitializationPolicy
    {
        internal static void InitializeWithSettings(SummonComponent owner, SummonSettings summonSettings)
        {
            var settings = summonSettings ?? SummonConfig.Current.DefaultSettings;

            ApplyCoreInitialization(owner, settings);
            ApplyRuntimeSetupAndRefresh(owner);
        }

        internal static void AutoInitialize(SummonComponent owner, Core selfCore)
        {
            var settings = ResolveAutoInitializeSettings(selfCore);

            ApplyCoreInitialization(owner, settings);
            // The owner is assigned between the two phases, so the runtime setup step runs with
            // the owner already in place.
            TryAssignOwnerFromSpawnPoint(owner, selfCore);
            ApplyRuntimeSetupAndRefresh(owner);
        }

        private static void ApplyCoreInitialization(SummonComponent owner, SummonSettings settings)
        {
            owner.InitializationApplySettings(settings);
            owner.InitializationMarkInitialized();
            owner.InitializationRegisterConditions();
            owner.InitializationInitPathfinding();
        }

        private static void ApplyRuntimeSetupAndRefresh(SummonComponent owner)
        {
            owner.InitializationApplyFloatingRuntimeSetup();
            owner.ApplyBodyInteractionRuntimeSetup();
            owner.InitializationRefreshFriendlyMarkVisibility();
        }

        private static SummonSettings ResolveAutoInitializeSettings(Core selfCore)
        {
            var entityBase = selfCore.Root.GetComponent<EntityBase>();
            var entityData = entityBase?.entityData;
            // The entity data settings are used only when they exist and enable summon behaviour;
            // otherwise the configured defaults apply.
            if (entityData?.SummonSettings?.EnableSummonBehavior == true)
            {
                return entityData.SummonSettings;
            }

            return SummonConfig.Current.DefaultSettings;
        }

        private static void TryAssignOwnerFromSpawnPoint(SummonComponent owner, Core selfCore)
        {
            if (selfCore.SpawnPoint == null)
            {
                return;
            }

            var ownerCore = owner.InitializationFindOwnerCoreFromSpawnPoint(selfCore.SpawnPoint);
            // Only a player core becomes the owner; any other core found through the spawn point
            // is ignored.
            if (ownerCore != null && ownerCore.IsPlayer)
            {
                owner.InitializationAssignOwnerFromSpawnPoint(ownerCore);
            }
        }
    }
}
