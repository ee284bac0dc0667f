/*
 * Advances the raid clock each frame with paused-aware gameplay time. When the runtime service
 * reports that the raid timed out and was failed, it moves the player back to the base room.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionRaidTimeoutController : MonoBehaviour
    {
        /// <summary>
        /// Passed to the service on every advance; how it shapes the snapshot id is decided there.
        /// </summary>
        [SerializeField] string snapshotIdPrefix = "timeout";

        private readonly DALROVOExtractionRoomGateway gateway = new DALROVOExtractionRoomGateway();
        private IGameplayClock clock;

        /// <summary>远征按游戏时间计时：暂停时自动冻结。</summary>
        private IGameplayClock Clock => clock ??= GameplayClock.For(TimeDomain.Environment);

        private void Update()
        {
            TryAdvanceAndFailForTimeout(Clock.DeltaTime, gateway);
        }

        /// <summary>
        /// Returns true only when the service failed the raid for timeout on this call. A disabled
        /// feature or missing service skips the advance entirely, so the raid clock does not move.
        /// True is returned even if the return to base then fails.
        /// </summary>
        internal bool TryAdvanceAndFailForTimeout(float deltaTime, IExtractionRoomGateway gateway)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return false;
            }

            if (!service.TryAdvanceClockAndFailForTimeout(deltaTime, snapshotIdPrefix))
            {
                return false;
            }

            /* Public TimeoutController must use the active Extraction base route, not the old primitive room path. */
            TryReturnToBase(gateway);
            return true;
        }

        /// <summary>
        /// A null gateway or a refused entry returns false, the latter with a warning.
        /// </summary>
        private static bool TryReturnToBase(IExtractionRoomGateway gateway)
        {
            if (gateway == null)
            {
                return false;
            }

            ExtractionRoomRoute baseRoom = ExtractionRoomRoute.CreateBaseRoute("ExtractionBaseRoom");
            if (gateway.TryEnterExtractionBase(baseRoom))
            {
                return true;
            }

            Debug.LogWarning("[Extraction] Failed to return to base room: " + baseRoom.RoomName);
            return false;
        }
    }
}
