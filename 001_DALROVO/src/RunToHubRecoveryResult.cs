/*
 * Carries the outcome of a recovery from a run back to the hub as plain fields, with two
 * convenience flags derived from Status.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    public sealed class RunToHubRecoveryResult
    {
        public RunToHubRecoveryStatus Status;
        public RunToHubRecoveryTrigger Trigger;
        public LevelSaveData LevelSave;
        public Dictionary<ResourceType, int> PreservedResources;
        public List<string> ClearedStoreKeys = new List<string>();
        public SlotTransactionResult Transaction;
        public string EvidenceDirectory;
        public string Error;

        public bool WasRepaired => Status == RunToHubRecoveryStatus.Repaired;
        /// <summary>
        /// Every status except Failed counts as able to continue, Repaired included.
        /// </summary>
        public bool CanContinue => Status != RunToHubRecoveryStatus.Failed;
    }
}
