/*
 * Grants one growth count for the player's current class tier, then spawns a pooled pickup at the
 * given position that carries the tier's growth buff type. It returns false only when nothing was
 * granted. Once the count is granted it returns true, even if no pickup could be made.
 */
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 掉落成长物的生产门面。它先授予计数，再生成共享拾取物；生成
    /// 失败时保留已授予的计数，并直接打开全部待选。
    /// </summary>
    public static class ClassGrowthDropService
    {
        public static bool TryGrantAndSpawn(Core playerCore, Vector3 position)
        {
            Player player = PersistentSingleton<Player>.Instance;
            // The core must belong to the persistent player. Drops for any other core are refused
            // before any state changes.
            if (!player || !playerCore || player.Core != playerCore)
            {
                return false;
            }

            ClassTierData tierData = player.CurrentTierData;
            if (tierData == null || !tierData.HasGrowth)
            {
                return false;
            }

            BuffType growthBuffType = tierData.GrowthBuffType;
            // The grant fails when the counter is already at its configured max or the stack did
            // not land. Nothing has been granted at that point, so returning false is safe.
            if (!ClassGrowthSelectionService.TryGrantEntitlement(playerCore, growthBuffType))
            {
                return false;
            }

            ClassGrowthPickup prefab = ConfigInitSingleton<POBPrefabConfig>.Current
                ? ConfigInitSingleton<POBPrefabConfig>.Current.ClassGrowthPickup
                : null;
            // From here on the count is already granted. A missing prefab or failed spawn falls
            // back to opening selection for every pending count, so the earned choice is not lost.
            if (!prefab)
            {
                Debug.LogWarning("[ClassGrowth] ClassGrowthPickup prefab is missing; the selection entitlement was preserved.");
                ClassGrowthSelectionService.TryOpenAllPending(playerCore);
                return true;
            }

            var pickup = AssetsManager.Spawn(prefab, position, PoolType.Item, false);
            if (!pickup)
            {
                Debug.LogWarning("[ClassGrowth] ClassGrowthPickup spawn failed; the selection entitlement was preserved.");
                ClassGrowthSelectionService.TryOpenAllPending(playerCore);
                return true;
            }

            // The pickup is told which counter it resolves against, so picking it up routes back
            // through that counter's selection.
            pickup.SetGrowthBuffType(growthBuffType);
            return true;
        }
    }
}
