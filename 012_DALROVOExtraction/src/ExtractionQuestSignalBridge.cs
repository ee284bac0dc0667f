/*
 * Turns extraction events into quest objective signals: raid outcomes, item sales, facility
 * upgrades and corpse recoveries each emit a named objective with a count. The event handlers stay
 * attached only while the extraction feature switch is on, tracked by one static flag. The hooks
 * are reset at subsystem registration and registered again before the first scene loads.
 */
namespace DALROVO.Extraction
{
    public static class ExtractionQuestSignalBridge
    {
        private static bool subscribed;

        internal static bool IsSubscribedForTests => subscribed;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            SetSubscribed(false);
            ExtractionFeatureSwitch.EnabledChanged
                -= HandleFeatureEnabledChanged;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        internal static void RegisterRuntimeHooks()
        {
            // Removing first keeps a repeated call from attaching the switch handler twice.
            ExtractionFeatureSwitch.EnabledChanged
                -= HandleFeatureEnabledChanged;
            ExtractionFeatureSwitch.EnabledChanged
                += HandleFeatureEnabledChanged;
            SetSubscribed(ExtractionFeatureSwitch.Enabled);
        }

        private static void HandleFeatureEnabledChanged(bool enabled)
        {
            SetSubscribed(enabled);
        }

        private static void SetSubscribed(bool value)
        {
            // The flag makes this idempotent, so handlers are added or removed at most once per
            // state change.
            if (value == subscribed)
            {
                return;
            }

            if (value)
            {
                ExtractionEvents.OnRaidEnded += HandleRaidEnded;
                ExtractionEvents.OnItemSold += HandleItemSold;
                ExtractionEvents.OnFacilityUpgraded += HandleFacilityUpgraded;
                ExtractionEvents.OnCorpseItemRecovered += HandleCorpseItemRecovered;
            }
            else
            {
                ExtractionEvents.OnRaidEnded -= HandleRaidEnded;
                ExtractionEvents.OnItemSold -= HandleItemSold;
                ExtractionEvents.OnFacilityUpgraded -= HandleFacilityUpgraded;
                ExtractionEvents.OnCorpseItemRecovered -= HandleCorpseItemRecovered;
            }

            subscribed = value;
        }

        internal static void HandleRaidEnded(ExtractionRaidSettlementReport report)
        {
            // A null report counts as a failed raid.
            POBQuestSignalRuntimeFacade.EmitObjectiveAny(
                report != null && report.Success
                    ? "DALROVO.Quest.RaidExtracted"
                    : "DALROVO.Quest.RaidFailed",
                1);
        }

        internal static void HandleItemSold(int grantedProceedsQuantity)
        {
            // Zero or negative proceeds emit nothing; a positive amount is reported as the count.
            if (grantedProceedsQuantity <= 0)
            {
                return;
            }

            POBQuestSignalRuntimeFacade.EmitObjectiveAny(
                "DALROVO.Quest.ExtractionItemSold",
                grantedProceedsQuantity);
        }

        internal static void HandleFacilityUpgraded()
        {
            POBQuestSignalRuntimeFacade.EmitObjectiveAny(
                "DALROVO.Quest.ExtractionFacilityUpgraded",
                1);
        }

        internal static void HandleCorpseItemRecovered(string itemInstanceId)
        {
            POBQuestSignalRuntimeFacade.EmitObjectiveAny(
                "DALROVO.Quest.ExtractionCorpseRecovered",
                1);
        }
    }
}
