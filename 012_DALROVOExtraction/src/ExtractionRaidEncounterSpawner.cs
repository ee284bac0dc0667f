/*
 * Sits on a raid room, starts encounter setup when enabled, and lets room entry wait for that
 * setup. OnEnable cancels any earlier run, then StartRaidRoomAsync waits for a late player-loop
 * timing, configures extraction point selection around the player and asks the bridge to spawn
 * encounters. The initialized flag is set only if that run was not cancelled. PrepareEntryAsync
 * waits on that flag and then defers to the demand spawn driver on the same object. Disabling
 * cancels the run and resets the flag.
 */
using System.Threading;
using System.Threading.Tasks;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class ExtractionRaidEncounterSpawner : MonoBehaviour, IRoomEntryPreparation
    {
        private CancellationTokenSource spawnCancellation;
        private bool initialized;

        private void OnEnable()
        {
            CancelSpawn();
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            spawnCancellation = new CancellationTokenSource();
            StartRaidRoomAsync(service, spawnCancellation.Token).Forget();
        }

        private async Cysharp.Threading.Tasks.UniTask StartRaidRoomAsync(ExtractionRuntimeService service, CancellationToken cancellationToken)
        {
            // Yields until the LastPostLateUpdate timing of the player loop before doing any work.
            await Cysharp.Threading.Tasks.UniTask.Yield(Cysharp.Threading.Tasks.PlayerLoopTiming.LastPostLateUpdate, cancellationToken);
            if (cancellationToken.IsCancellationRequested) return;
            // Uses the player's position when a player exists, and the room's own position
            // otherwise.
            Vector3 origin = Player.Instance != null ? Player.Instance.transform.position : transform.position;
            ExtractionPointActor.TryConfigureRandomPointSelection(service, transform, origin);
            await ExtractionRaidEncounterBridge.SpawnRaidEncountersAsync(service, transform, cancellationToken);
            if (!cancellationToken.IsCancellationRequested) initialized = true;
        }

        public async Task<bool> PrepareEntryAsync(Vector3 entryPosition)
        {
            if (!ExtractionFeatureSwitch.Enabled) return true;
            // With no run in progress a pre-cancelled token is used, so waiting for a frame throws
            // OperationCanceledException and the method returns false.
            CancellationToken token = spawnCancellation?.Token ?? new CancellationToken(true);
            // Waits at most 60 seconds of real time for setup to finish.
            double deadline = GameplayClock.Realtime.Now + 60.0;
            try
            {
                while (!initialized && isActiveAndEnabled && GameplayClock.Realtime.Now < deadline)
                    await Cysharp.Threading.Tasks.UniTask.NextFrame(token);
                // Returns false on timeout, cancellation or a disabled component; a missing driver
                // also gives false.
                if (!initialized || token.IsCancellationRequested || !isActiveAndEnabled) return false;
                ExtractionDemandSpawnDriver driver = GetComponent<ExtractionDemandSpawnDriver>();
                return driver && await driver.PrepareEntryAsync(entryPosition, token);
            }
            catch (System.OperationCanceledException) { return false; }
        }

        /// <summary>
        /// Shows an alert and, when a scene manager exists, returns the player to the extraction
        /// base room.
        /// </summary>
        public void RecoverEntryFailure()
        {
            POBAlert.ShowUnique(
                DALROVO.BasePanel.LocalizeUIContent("Extraction_LaunchFailed"),
                "extraction-content-entry-failed",
                8f);
            if (POBSceneManager.Instance)
                POBSceneManager.Instance.TryChangeToExtractionBase("ExtractionBaseRoom");
        }

        private void OnDisable()
        {
            CancelSpawn();
        }

        private void CancelSpawn()
        {
            // The flag is reset before cancelling, so PrepareEntryAsync cannot see a cancelled run
            // as finished.
            initialized = false;
            spawnCancellation?.Cancel();
            spawnCancellation?.Dispose();
            spawnCancellation = null;
        }
    }
}
