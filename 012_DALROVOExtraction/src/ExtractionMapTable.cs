/*
 * Starts a raid on an unlocked map through the runtime service, then grants the raid starter
 * weapon.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ExtractionMapTable : MonoBehaviour
    {
        [SerializeField] private string mapId = "starter-map";
        [SerializeField] private string raidIdPrefix = "starter-raid";
        [SerializeField] private int seed = 1;
        /// <summary>
        /// Created once per table and handed to the service each time a raid starts.
        /// </summary>
        private readonly IExtractionRoomGateway gateway = new DALROVOExtractionRoomGateway();

        public bool TryStartRaid()
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return false;
            }

            var nowSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The raid id is the prefix plus the current Unix time in seconds. For example, prefix
            // 'starter-raid' at 1234 s gives 'starter-raid-1234'.
            var raidId = $"{raidIdPrefix}-{nowSeconds}";
            var start = service.TryStartUnlockedRaidAndEnter(mapId, raidId, seed, nowSeconds, gateway, out _);
            // The starter weapon is granted only after the service reports that the raid started.
            if (start)
            {
                ExtractionWeaponLoadoutBridge.TryGrantRaidStarterWeapon(service);
            }
            return start;
        }
    }
}
