/*
 * Exposes one console command whose action word chooses between entering the extraction base,
 * starting or resuming a raid, granting backpack items, clearing items, printing status, and
 * abandoning the active raid. Each action returns its result as a string for the console. Only the
 * base action turns the extraction feature switch on, and base is also the default action, which
 * is why the failure messages point at the bare command. Raid, give and clear first pass through
 * TryGetPlayerRuntime. Status reads whatever runtime and wallet are present, and abandon is handed
 * to the termination bridge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DALROVO.Extraction;
using QFSW.QC;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Console commands for entering and fast-testing the Extraction runtime.
    /// </summary>
    internal static class ExtractionConsoleCommands
    {
        private enum ExtractionAction
        {
            /// <summary>
            /// The @ prefix lets the C# keyword base be used as the member name.
            /// </summary>
            @base,
            raid,
            give,
            clear,
            status,
            abandon
        }

        /// <summary>
        /// 进入基地房间或直接开始一局副本内外撤。
        /// pob-extraction base
        /// pob-extraction raid [map_name = starter-map]
        /// pob-extraction give [item | all] [quantity = 1]
        /// pob-extraction clear
        /// pob-extraction status
        /// pob-extraction abandon
        /// </summary>
        /// <returns>Console command result text.</returns>
        [Command("pob-extraction")]
        private static string RunExtraction(
            ExtractionAction action = ExtractionAction.@base,
            [POBConsoleId(POBConsoleIdKind.ExtractionArgument)]
            string argument = "",
            int quantity = 1)
        {
            // The default case throws for enum values outside the named members, such as a cast
            // integer.
            switch (action)
            {
                case ExtractionAction.@base:
                    return EnterPlayerBase();
                case ExtractionAction.raid:
                    return EnterPlayerRaid(argument);
                case ExtractionAction.give:
                    return GrantBackpackItem(argument, quantity);
                case ExtractionAction.clear:
                    return ClearAllItems();
                case ExtractionAction.status:
                    return Status();
                case ExtractionAction.abandon:
                    return AbandonActiveRaid();
                default:
                    throw new ArgumentOutOfRangeException(nameof(action), action, null);
            }
        }

        private static string EnterPlayerBase()
        {
            // The feature switch is turned on before the entry attempt and stays on even if
            // entering the base fails.
            ExtractionFeatureSwitch.SetEnabled(true);
            IExtractionFacade facade = ExtractionFacadeProvider.GetFacade();
            return facade.TryEnterExtractionBase()
                ? "Entered player Extraction base room: ExtractionBaseRoom"
                : "Failed to enter player Extraction base room: ExtractionBaseRoom";
        }

        private static string EnterPlayerRaid(string mapId)
        {
            if (!TryGetPlayerRuntime(out ExtractionRuntimeService service, out string failureMessage))
            {
                return failureMessage;
            }

            // When the profile already has an active raid, that raid is resumed and the mapId
            // argument is ignored.
            if (service.Profile?.ActiveRaid != null)
            {
                var continuation = new DALROVOExtractionRoomGateway();
                if (service.TryContinueActiveRaidAndEnter(
                        continuation,
                        out ExtractionResumeDecision decision))
                {
                    return $"Continued Extraction raid: {decision.ActiveRaidId}";
                }

                // The resume decision may be null after a failure, so both shapes of failure text
                // are handled.
                return decision == null
                    ? "Failed to continue Extraction raid: no resume decision."
                    : $"Failed to continue Extraction raid: {decision.Kind}/{decision.FallbackReason}";
            }

            // A blank map id falls back to "starter-map". Any other id is trimmed, so " forest "
            // becomes "forest".
            string resolvedMapId = string.IsNullOrWhiteSpace(mapId)
                ? "starter-map"
                : mapId.Trim();
            // The raid start time is passed as Unix seconds in UTC.
            long startedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var gateway = new DALROVOExtractionRoomGateway();
            if (!service.TryStartRaidForMapAndEnter(
                    resolvedMapId,
                    gateway,
                    startedAt,
                    out ExtractionRaidSession session))
            {
                return $"Failed to enter Extraction raid for map: {resolvedMapId}";
            }

            return $"Entered Extraction raid: {session.RaidId} map={session.MapId}";
        }

        private static string GrantBackpackItem(string definitionId, int quantity)
        {
            if (!TryGetPlayerRuntime(out ExtractionRuntimeService service, out string failureMessage))
            {
                return failureMessage;
            }

            // A blank id is replaced by the first configured item id, or by null when nothing is
            // configured.
            if (string.IsNullOrWhiteSpace(definitionId))
            {
                definitionId = ResolveDefaultConfiguredItemId(service);
            }

            // This catches the null that ResolveDefaultConfiguredItemId returns when the
            // configured list is empty.
            if (string.IsNullOrEmpty(definitionId))
            {
                return "No configured Extraction item is available.";
            }

            // The 1–999 range is checked before the "all" branch, so it also bounds the
            // per-definition quantity there. For example, 0 and 1000 are both rejected.
            if (quantity <= 0 || quantity > 999)
            {
                return "Grant quantity must be between 1 and 999.";
            }

            // "all" is matched after trimming and ignoring case, so " ALL " also grants every
            // configured item, and no item whose id is "all" can be granted individually.
            if (string.Equals(definitionId.Trim(), "all", StringComparison.OrdinalIgnoreCase))
            {
                return GrantAllConfiguredBackpackItems(service, quantity);
            }

            definitionId = definitionId.Trim();
            if (!service.IsConfiguredItemDefinitionIdForConsole(definitionId))
            {
                return $"Item id '{definitionId}' is not registered. Use the item's stable id from the Item table (not displayNameKey), or Tab completion.";
            }

            // Each grant call gets a fresh operation id built from a GUID in "N" format (32 hex
            // digits, no hyphens).
            string grantOperationId = ExtractionOperationId.Create(
                "console.grant",
                Guid.NewGuid().ToString("N"));
            if (!service.TryGrantBackpackItemForConsole(
                    definitionId,
                    quantity,
                    grantOperationId,
                    out ExtractionInventoryContainerType container,
                    out List<string> addedItemIds))
            {
                return $"Failed to grant {definitionId} x{quantity}. Check the current backpack space.";
            }

            // The stack count is the number of item ids the service reports as added, not the
            // quantity requested.
            return $"Granted {definitionId} x{quantity} to Extraction {container} ({addedItemIds.Count} stack(s)).";
        }

        private static string GrantAllConfiguredBackpackItems(
            ExtractionRuntimeService service,
            int quantityPerDefinition)
        {
            string grantOperationId = ExtractionOperationId.Create(
                "console.grant.all",
                Guid.NewGuid().ToString("N"));
            if (!service.TryGrantAllConfiguredBackpackItemsForConsole(
                    quantityPerDefinition,
                    grantOperationId,
                    out ExtractionInventoryContainerType container,
                    out int grantedDefinitionCount,
                    out int skippedDefinitionCount,
                    out List<string> grantedStackIds))
            {
                // On failure, definitionsAdded and stacksAdded are printed as the fixed value 0.
                // Only the skipped count comes from the service.
                return $"Failed to grant configured Extraction items x{quantityPerDefinition}: definitionsAdded=0, stacksAdded=0, skipped={skippedDefinitionCount}. Check current backpack space/configuration.";
            }

            return $"Granted configured Extraction items x{quantityPerDefinition} to {container}: definitionsAdded={grantedDefinitionCount}, stacksAdded={grantedStackIds.Count}, skipped={skippedDefinitionCount}.";
        }

        private static string ResolveDefaultConfiguredItemId(ExtractionRuntimeService service)
        {
            IReadOnlyList<string> configuredIds =
                service.GetConfiguredItemDefinitionIdsForConsole();
            // The first configured id is the default. The method returns null on an empty list,
            // and the caller checks for that.
            return configuredIds.Count > 0 ? configuredIds[0] : null;
        }

        private static string ClearAllItems()
        {
            if (!TryGetPlayerRuntime(out ExtractionRuntimeService service, out string failureMessage))
            {
                return failureMessage;
            }

            if (!service.TryClearAllItemsForConsole(out int clearedCount))
            {
                return "Failed to clear Extraction items. Return to base and ensure no raid is active.";
            }

            return $"Cleared {clearedCount} Extraction item(s) from the player profile.";
        }

        private static string AbandonActiveRaid()
        {
            // When the bridge fails without a message, a generic failure text is returned instead.
            return ExtractionRaidTerminationBridge.TryAbandonActiveRaid(out string failureMessage)
                ? "Active Extraction raid abandoned; failure settlement complete."
                : failureMessage ?? "Failed to abandon the active Extraction raid.";
        }

        private static string Status()
        {
            var builder = new StringBuilder("Extraction status:");
            builder.Append($" feature={ExtractionFeatureSwitch.Enabled}");
            builder.Append($" route={ExtractionRouteRuntime.Current}");
            builder.Append($" runMode={POBSceneManager.CurrentRunMode}");

            // The service is null-checked even when TryGetService succeeds, and base status is
            // appended only if it can be read.
            if (ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service)
                && service != null
                && service.TryGetBaseStatus(out ExtractionBaseStatusView status))
            {
                builder.Append($" stash={status.StashItemCount}");
                builder.Append($" secure={status.SecureContainerItemCount}");
                builder.Append($" recovery={status.RecoveryHoldingItemCount}");
                builder.Append($" activeRaid={(string.IsNullOrEmpty(status.ActiveRaidId) ? "none" : status.ActiveRaidId)}");
                builder.Append($" activeMap={(string.IsNullOrEmpty(status.ActiveRaidMapId) ? "none" : status.ActiveRaidMapId)}");
            }
            else
            {
                builder.Append(" runtime=none");
            }

            // The blood sample balance is reported on its own, so it can show even when no runtime
            // is available.
            if (ExtractionBloodSampleWallet.TryGetCurrentSlotSummary(out ExtractionBloodSampleWalletSummary walletSummary))
            {
                builder.Append($" bloodSample={walletSummary.Balance}");
            }
            else
            {
                builder.Append(" bloodSample=unavailable");
            }

            return builder.ToString();
        }

        private static bool TryGetPlayerRuntime(
            out ExtractionRuntimeService service,
            out string message)
        {
            // Both outputs are set first so that every early return leaves them in a defined
            // state.
            service = null;
            message = null;

            if (!ExtractionFeatureSwitch.Enabled)
            {
                message = "Extraction is not initialized. Run pob-extraction first.";
                return false;
            }

            // A demo runtime is refused even while the feature switch is on, so console actions
            // never run against it.
            if (ExtractionRuntimeContext.IsDemoRuntime)
            {
                message = "A legacy demo runtime is active. Run pob-extraction first to switch to the player profile.";
                return false;
            }

            // Success requires both a true result and a non-null service. Otherwise the
            // not-initialized message is returned.
            if (ExtractionRuntimeContext.TryGetService(out service) && service != null)
            {
                return true;
            }

            message = "Extraction player runtime is not initialized. Run pob-extraction first.";
            return false;
        }
    }
}
