/*
 * Holds the captured state of one save slot: keyed store entries, run-commit records and the
 * endless-mode save with its prior header values. EndlessCommitHeaderState copies a fixed set of
 * header fields out of an EndlessSaveData and can write them back onto it later.
 * SlotSnapshotBuilder builds a snapshot from loose entries, filtering and ordering them.
 * SlotStartupRecoveryResult reports the outcome of a startup recovery decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    public sealed class SlotSnapshotEntry
    {
        public string LogicalKey;
        public string StoreKey;
        public SaveUtilities.SaveScope Scope;
        public object Value;
        public bool Delete;
    }

    public sealed class SlotSnapshot
    {
        public int SlotIndex;
        public string LevelSaveKey;
        public List<SlotSnapshotEntry> Entries = new List<SlotSnapshotEntry>();
        public RunCommitManifest RunCommit;
        public List<RunCommitReplica> RunReplicas = new List<RunCommitReplica>();
        public RunCommitHead RunHead;
        public RunCommitHead ActiveRunPointer;
        internal LevelSaveData LevelSave;
        internal RunCommitHeader PreviousLevelSaveHeader;
        internal EndlessSaveData EndlessSave;
        internal EndlessCommitHeaderState PreviousEndlessHeader;
    }

    internal sealed class EndlessCommitHeaderState
    {
        internal int Version;
        internal string RunId;
        internal DALROVO.Utilities.BlueprintV2.BlueprintGenerationIdentity GenerationIdentity;
        internal string CheckpointId;
        internal long CommitSequence;
        internal string RunCommitHash;
        internal string BlueprintHash;
        internal string HybridHash;
        internal int RouteGlobalStep;
        internal int RouteCycleCount;

        /// <summary>
        /// Copies exactly the ten header fields. Restore writes the same ten back, so Capture
        /// followed by Restore on one save leaves those fields as captured, while its other fields
        /// keep their current values.
        /// </summary>
        internal static EndlessCommitHeaderState Capture(EndlessSaveData save)
        {
            return new EndlessCommitHeaderState
            {
                Version = save.version,
                RunId = save.runId,
                GenerationIdentity = save.generationIdentity,
                CheckpointId = save.checkpointId,
                CommitSequence = save.commitSequence,
                RunCommitHash = save.runCommitHash,
                BlueprintHash = save.blueprintHash,
                HybridHash = save.hybridHash,
                RouteGlobalStep = save.routeGlobalStep,
                RouteCycleCount = save.routeCycleCount
            };
        }

        internal void Restore(EndlessSaveData save)
        {
            save.version = Version;
            save.runId = RunId;
            save.generationIdentity = GenerationIdentity;
            save.checkpointId = CheckpointId;
            save.commitSequence = CommitSequence;
            save.runCommitHash = RunCommitHash;
            save.blueprintHash = BlueprintHash;
            save.hybridHash = HybridHash;
            save.routeGlobalStep = RouteGlobalStep;
            save.routeCycleCount = RouteCycleCount;
        }
    }

    public static class SlotSnapshotBuilder
    {
        public static SlotSnapshot Capture(int slotIndex, IEnumerable<SlotSnapshotEntry> entries)
        {
            // Slot indices start at 1, so zero or any negative index throws.
            if (slotIndex <= 0)
                throw new ArgumentOutOfRangeException(nameof(slotIndex));

            // Only SlotIndex and Entries are set. RunReplicas starts as an empty list, and the run
            // records and endless fields stay null.
            return new SlotSnapshot
            {
                SlotIndex = slotIndex,
                Entries = (entries ?? Array.Empty<SlotSnapshotEntry>())
                    .Where(entry => entry != null && !string.IsNullOrEmpty(entry.StoreKey))
                    .OrderBy(entry => entry.StoreKey, StringComparer.Ordinal)
                    .ToList()
            };
        }
    }

    public sealed class SlotStartupRecoveryResult
    {
        public SlotRecoveryDecision Decision;
        public bool Success;
        public bool IsReadOnly;
        public string Error;
    }
}
