/*
 * Ends an Extraction raid when the player dies or chooses to abandon it, then sends the player
 * back to the fixed base room. Two handlers are attached to the player death events only while the
 * Extraction feature switch is on. The death handler settles the active raid as failed, and the
 * later death-finish handler returns to base only once no raid is active. Abandonment does the
 * same settlement with its own reason and returns at once. Settlement first reclaims the granted
 * weapon, then builds a failure context whose snapshot id and corpse seed come from the raid id
 * and the reason.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using DALROVO;
namespace DALROVO.Extraction
{
    /// <summary>
    /// 继续完整 RaidRun 已经预留的死亡终止出口。
    /// </summary>
    public static class ExtractionRaidTerminationBridge
    {
        /// <summary>协调入口使用的固定房间，不依赖当前部署点或虚构的二级入口路线。</summary>
        private const string ExtractionBaseRoomName = "ExtractionBaseRoom";

        /// <summary>
        /// Tracks whether the two death handlers are attached, so a second subscribe, or a removal
        /// of handlers that were never added, is skipped.
        /// </summary>
        private static bool deathHookSubscribed;

        internal static bool IsDeathHookSubscribedForTests => deathHookSubscribed;

        /// <summary>
        /// Runs at subsystem registration, before the scene-load hook below, so a session that
        /// keeps static fields from the previous one starts detached and without a stale switch
        /// handler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticState()
        {
            SetDeathHookSubscribed(false);
            ExtractionFeatureSwitch.EnabledChanged -= HandleFeatureEnabledChanged;
        }

        /// <summary>
        /// Removing before adding keeps exactly one switch handler however often this runs; the
        /// death hooks then follow the switch's current value.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        internal static void RegisterRuntimeHooks()
        {
            ExtractionFeatureSwitch.EnabledChanged -= HandleFeatureEnabledChanged;
            ExtractionFeatureSwitch.EnabledChanged += HandleFeatureEnabledChanged;
            SetDeathHookSubscribed(ExtractionFeatureSwitch.Enabled);
        }

        private static void HandleFeatureEnabledChanged(bool enabled)
        {
            SetDeathHookSubscribed(enabled);
        }

        /// <summary>
        /// Attaches or detaches both death handlers together; a request matching the current flag
        /// does nothing, so turning the switch on twice still leaves one subscription.
        /// </summary>
        private static void SetDeathHookSubscribed(bool subscribed)
        {
            if (subscribed == deathHookSubscribed)
            {
                return;
            }

            if (subscribed)
            {
                PlayerDeathState.OnPlayerDeath += HandlePlayerDeath;
                PlayerDeathState.OnPlayerDeathFinish += TryHandlePlayerDeathFinish;
            }
            else
            {
                PlayerDeathState.OnPlayerDeath -= HandlePlayerDeath;
                PlayerDeathState.OnPlayerDeathFinish -= TryHandlePlayerDeathFinish;
            }

            deathHookSubscribed = subscribed;
        }

        /// <summary>
        /// 只处理提取 RaidRun 中玩家成功死亡的事件。
        /// </summary>
        internal static void HandlePlayerDeath()
        {
            try
            {
                // Each guard returns quietly: deaths outside Extraction mode, without a runtime
                // service, or without an active raid leave raid state untouched.
                if (POBSceneManager.CurrentRunMode != GameRunMode.Extraction)
                {
                    return;
                }

                if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) ||
                    service == null)
                {
                    return;
                }

                if (!service.TryGetBaseStatus(out ExtractionBaseStatusView status) ||
                    !status.HasActiveRaid)
                {
                    return;
                }

                TryFailActiveRaidForDeath(service);
            }
            catch (Exception exception)
            {
                /* 死亡事件异常不能反向中断死亡流程或传播到死亡系统。*/
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Uses the default room gateway; the overload below takes a gateway so a different one can
        /// be passed.
        /// </summary>
        internal static bool TryHandlePlayerDeathFinish()
        {
            return TryHandlePlayerDeathFinish(new DALROVOExtractionRoomGateway());
        }

        /// <summary>
        /// Returns false only when the game is not in Extraction mode or the route is not
        /// ExtractionRaid. Every other outcome returns true after logging, including an unresolved
        /// runtime, a still-active raid and caught exceptions.
        /// </summary>
        internal static bool TryHandlePlayerDeathFinish(IExtractionRoomGateway gateway)
        {
            if (POBSceneManager.CurrentRunMode != GameRunMode.Extraction ||
                ExtractionRouteRuntime.Current != ExtractionRouteState.ExtractionRaid)
            {
                return false;
            }

            try
            {
                if (!ExtractionFeatureSwitch.Enabled ||
                    !ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) ||
                    service == null ||
                    !service.TryGetBaseStatus(out ExtractionBaseStatusView status))
                {
                    Debug.LogError("[Extraction] Player death finish cannot resolve the current Extraction runtime.");
                    return true;
                }

                // The raid should already have been failed by HandlePlayerDeath; if it is still
                // active, the player is left in place rather than moved to base mid-raid.
                if (status.HasActiveRaid)
                {
                    Debug.LogError("[Extraction] Player death finish cannot return to base while the raid is still active.");
                    return true;
                }

                TryReturnToBaseSafely(gateway);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return true;
            }
        }

        public static bool TryAbandonActiveRaid(out string failureReason)
        {
            return TryAbandonActiveRaid(new DALROVOExtractionRoomGateway(), out failureReason);
        }

        /// <summary>
        /// Returns true only when the raid was settled; failureReason stays null on success and
        /// otherwise holds a short message. A failed return to base afterwards only logs and does
        /// not change the result.
        /// </summary>
        internal static bool TryAbandonActiveRaid(
            IExtractionRoomGateway gateway,
            out string failureReason)
        {
            failureReason = null;

            try
            {
                if (!ExtractionFeatureSwitch.Enabled)
                {
                    failureReason = "Extraction is disabled.";
                    return false;
                }

                if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) || service == null)
                {
                    failureReason = "Extraction runtime is not initialized.";
                    return false;
                }

                if (!service.TryGetBaseStatus(out ExtractionBaseStatusView status) || !status.HasActiveRaid)
                {
                    failureReason = "No active Extraction raid to abandon.";
                    return false;
                }

                // As on death, the granted weapon is reclaimed before settlement, whether or not
                // settlement then succeeds.
                ExtractionWeaponLoadoutBridge.TryReclaimGrantedWeapon();
                if (!TryFailActiveRaid(service, "Abandon", out _))
                {
                    failureReason = "Failed to settle Extraction raid abandonment.";
                    return false;
                }

                TryReturnToBaseSafely(gateway);

                return true;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                failureReason = "Unexpected error while abandoning the active Extraction raid.";
                return false;
            }
        }

        /// <summary>
        /// An exception while changing rooms is logged here, so it cannot turn an already settled
        /// abandonment into a reported failure through the caller's catch.
        /// </summary>
        private static void TryReturnToBaseSafely(IExtractionRoomGateway gateway)
        {
            try
            {
                TryReturnToBase(gateway);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private static void TryFailActiveRaidForDeath(ExtractionRuntimeService service)
        {
            ExtractionWeaponLoadoutBridge.TryReclaimGrantedWeapon();
            if (!TryFailActiveRaid(service, "PlayerDeath", out _))
            {
                Debug.LogError("[Extraction] Failed to settle active raid after player death.");
            }
        }

        /// <summary>
        /// Settles the active raid as failed with the given reason. For raid id R and reason
        /// PlayerDeath, both the snapshot id and the corpse seed are derived only from (R,
        /// PlayerDeath), not from time or room.
        /// </summary>
        private static bool TryFailActiveRaid(
            ExtractionRuntimeService service,
            string reason,
            out string snapshotId)
        {
            long failedAt = service.CurrentRaidUnixSeconds;
            string failureRoomName = POBSceneManager.CurrentRoom != null
                ? POBSceneManager.CurrentRoom.name
                : string.Empty;
            // The status result is not checked. A null status gives a null raid id, which makes
            // the snapshot id null while a corpse seed is still computed.
            service.TryGetBaseStatus(out ExtractionBaseStatusView status);
            string raidId = status?.ActiveRaidId;
            int corpseSeed = ExtractionRaidOperationIds.CreateFailureCorpseSeed(raidId, reason);
            ExtractionFailureContext context = new ExtractionFailureContext(
                failedAt,
                reason,
                failureRoomName,
                0,
                corpseSeed);
            snapshotId = ExtractionRaidOperationIds.CreateFailureSnapshotId(raidId, reason);

            // The same snapshot id fills both of the first two arguments, and the lost-run
            // snapshot output is not used here.
            return service.TryFailRaid(
                snapshotId,
                snapshotId,
                context,
                out ExtractionLostRunSnapshot lostRun);
        }

        /// <summary>
        /// Builds the base route from the fixed room name rather than from the current deployment
        /// point. A null gateway does nothing, and a refused entry only logs a warning.
        /// </summary>
        private static void TryReturnToBase(IExtractionRoomGateway gateway)
        {
            if (gateway == null)
            {
                return;
            }

            ExtractionRoomRoute baseRoom = ExtractionRoomRoute.CreateBaseRoute(ExtractionBaseRoomName);
            if (gateway.TryEnterExtractionBase(baseRoom))
            {
                return;
            }

            Debug.LogWarning(
                "[Extraction] Failed to return to base room after raid termination: " + baseRoom.RoomName);
        }
    }
}
