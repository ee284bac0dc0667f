/*
 * Blocks interaction while the drone system is missing or still locked: it plays the "Locked"
 * denial feedback and returns, and only otherwise passes the interaction on to the panel pickup
 * base.
 */
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;

namespace DALROVO
{
    public class DroneSelectorPickup : PanelPickup
    {
        public override void HandleInteract(Core core)
        {
            if (POBAssets.DroneConfig == null || !POBAssets.DroneConfig.IsSystemUnlocked)
            {
                EffectManager.Instance.LockDeniedFeedBacks("Locked");
                return;
            }

            base.HandleInteract(core);
        }
    }
}
