using System;
using System.Collections.Generic;

namespace TelnoLio.ModSystem
{
    /// <summary>
    /// The subscribed items a query found (never null) and why it failed, if it did.
    /// </summary>
    public sealed class WorkshopQueryResult
    {
        public WorkshopOperationStatus Status { get; }
        public IReadOnlyList<WorkshopItemInfo> Items { get; }
        public string ReasonCode { get; }
        public bool Succeeded => Status == WorkshopOperationStatus.Succeeded;

        public WorkshopQueryResult(WorkshopOperationStatus status, IReadOnlyList<WorkshopItemInfo> items, string reasonCode)
        {
            Status = status;
            Items = items ?? Array.Empty<WorkshopItemInfo>();
            ReasonCode = reasonCode ?? string.Empty;
        }
    }
}
