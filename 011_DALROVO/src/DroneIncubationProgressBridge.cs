/*
 * While enabled, listens for the scene manager's room-exit event and, unless training is active,
 * passes the current room type to DronePartManufacturingManager.AddRoomAcceleration.
 */
using UnityEngine;

namespace DALROVO
{
    public sealed class DroneIncubationProgressBridge : MonoBehaviour
    {
        private void OnEnable()
        {
            POBSceneManager.OnExitRoom += HandleExitRoom;
        }

        private void OnDisable()
        {
            POBSceneManager.OnExitRoom -= HandleExitRoom;
        }

        private static void HandleExitRoom()
        {
            if (TrainingService.IsTrainingActive)
            {
                return;
            }

            DronePartManufacturingManager.AddRoomAcceleration(POBSceneManager.CurrentRoomType);
        }
    }
}
