/*
 * Static event hub for extraction changes. Most Trigger methods raise their specific event first,
 * then OnGameplayAction with a category, action, subject and value, then OnProfileChanged. Item
 * sold, facility upgraded and corpse recovery do not raise OnProfileChanged. Handlers run
 * synchronously inside the caller, and a handler that throws stops the handlers after it.
 */
using System;

namespace DALROVO.Extraction
{
/// <summary>撤离货仓业务域事件总线。</summary>
/// <remarks>
/// 当撤离业务数据发生变化时，会触发相应的事件，视图层可以监听这些事件来自动更新UI。
/// </remarks>
public static class ExtractionEvents
{
    public static event Action<string, string> OnRaidStarted;
    public static event Action<string, string> OnItemPickedUp;
    public static event Action<ExtractionRaidSettlementReport> OnRaidEnded;
    public static event Action OnProfileChanged;
    public static event Action<int> OnItemSold;
    public static event Action OnFacilityUpgraded;
    public static event Action<string> OnCorpseItemRecovered;
    public static event Action<string> OnContainerOpened;
    public static event Action<string, string> OnContainerEntryRevealed;
    public static event Action<string> OnLockOpened;
    public static event Action<string> OnLeverActivated;
    /// <summary>
    /// Arguments are category, action, subject id and value. The value is the count revealed or
    /// picked up, the proceeds for a sale, and zero otherwise.
    /// </summary>
    public static event Action<string, string, string, int> OnGameplayAction;

    internal static void TriggerRaidStarted(string mapId, string raidId)
    {
        OnRaidStarted?.Invoke(mapId, raidId);
        TriggerGameplayAction("raid", "started", mapId, 0);
        OnProfileChanged?.Invoke();
    }

    internal static void TriggerItemPickedUp(string itemInstanceId, string definitionId)
    {
        OnItemPickedUp?.Invoke(itemInstanceId, definitionId);
        TriggerGameplayAction("item", "picked-up", definitionId, 1);
        OnProfileChanged?.Invoke();
    }

    internal static void TriggerRaidEnded(ExtractionRaidSettlementReport report)
    {
        OnRaidEnded?.Invoke(report);
        // A null report is reported as "failed" with an empty subject.
        TriggerGameplayAction("raid", report?.Success == true ? "extracted" : "failed", report?.Reason, 0);
        OnProfileChanged?.Invoke();
    }

    internal static void TriggerItemSold(int grantedProceedsQuantity, string definitionId = null)
    {
        OnItemSold?.Invoke(grantedProceedsQuantity);
        // Passes the proceeds as the value and does not raise OnProfileChanged.
        TriggerGameplayAction("merchant", "sold", definitionId, grantedProceedsQuantity);
    }

    /// <summary>
    /// Raises only its own event, with no gameplay action or profile change.
    /// </summary>
    internal static void TriggerFacilityUpgraded() => OnFacilityUpgraded?.Invoke();

    internal static void TriggerCorpseItemRecovered(string itemInstanceId)
        => OnCorpseItemRecovered?.Invoke(itemInstanceId);
    internal static void TriggerContainerOpened(string containerId)
    {
        OnContainerOpened?.Invoke(containerId);
        TriggerGameplayAction("container", "opened", containerId, 0);
        OnProfileChanged?.Invoke();
    }

    internal static void TriggerContainerEntryRevealed(string containerId, string entryId)
    {
        OnContainerEntryRevealed?.Invoke(containerId, entryId);
        TriggerGameplayAction("container", "revealed", containerId, 1);
        OnProfileChanged?.Invoke();
    }
    internal static void TriggerLockOpened(string lockId)
    {
        OnLockOpened?.Invoke(lockId);
        TriggerGameplayAction("lock", "opened", lockId, 0);
        OnProfileChanged?.Invoke();
    }

    internal static void TriggerLeverActivated(string leverId)
    {
        OnLeverActivated?.Invoke(leverId);
        TriggerGameplayAction("lever", "activated", leverId, 0);
        OnProfileChanged?.Invoke();
    }
    internal static void TriggerGameplayAction(
        string category, string action, string subjectId, int value)
        => OnGameplayAction?.Invoke(category, action, subjectId ?? string.Empty, value);

    internal static void TriggerProfileChanged() => OnProfileChanged?.Invoke();
}
}
