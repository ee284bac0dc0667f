/*
 * Pairs a storage status with an optional message. Success is true only for Supported, so
 * Unsupported and Failed both mean the step did not happen.
 */
namespace DALROVO
{
    public readonly struct SlotStorageOperationResult
    {
        public SlotStorageOperationResult(SlotStorageOperationStatus status, string error = null)
        {
            Status = status;
            Error = error;
        }

        public SlotStorageOperationStatus Status { get; }
        public string Error { get; }

        public bool Success => Status == SlotStorageOperationStatus.Supported;
    }
}
