/*
 * Defines plain serializable records for run commit state: a commit header, a prefix snapshot of a
 * legacy run, migration progress, and a shadow manifest for the endless mode. Enum-based
 * coordinates are stored as ints. `VariantDecisionRecord` converts between the stored form and the
 * runtime `VariantDecision`, checking the level type on the way back. List fields start empty, so
 * a newly built record has no null lists.
 */
using System;
using System.Collections.Generic;
using ES3Types;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public sealed class VariantDecisionRecord
    {
        public int    CycleIndex;
        public int    LevelTypeValue;
        public int    EntryOrdinal;
        public int    EntryStep;
        public string VariantId;

        /// <summary>
        /// Rebuilds the runtime decision from the flattened fields, in the order cycle, level type,
        /// entry ordinal, entry step.
        /// </summary>
        public VariantDecision ToDecision()
        {
            // The int is checked before the cast, because casting an undefined value to an enum
            // would succeed without any error. `Enum.IsDefined` accepts only values that match a
            // declared member, so combined flag values are rejected as well.
            if (!Enum.IsDefined(typeof(LevelType), LevelTypeValue))
                throw new InvalidOperationException($"Unknown LevelType value: {LevelTypeValue}");

            return new VariantDecision(
                new VariantSelectionCoordinate(
                    CycleIndex,
                    (LevelType)LevelTypeValue,
                    EntryOrdinal,
                    EntryStep),
                VariantId);
        }

        /// <summary>
        /// The inverse of `ToDecision`: the level type is stored as its underlying int. A record
        /// made here passes the `IsDefined` check later, unless that member is removed from
        /// `LevelType`.
        /// </summary>
        public static VariantDecisionRecord FromDecision(VariantDecision decision)
        {
            return new VariantDecisionRecord
            {
                CycleIndex = decision.Coordinate.CycleIndex,
                LevelTypeValue = (int)decision.Coordinate.LevelType,
                EntryOrdinal = decision.Coordinate.EntryOrdinal,
                EntryStep = decision.Coordinate.EntryStep,
                VariantId = decision.VariantId
            };
        }
    }

    [Serializable]
    public sealed class RunCommitHeader
    {
        public string RunId;
        public string CheckpointId;
        public long CommitSequence;
        public string RunCommitHash;
        public RunCommitState State;
    }

    [Serializable]
    public sealed class SelectedDoorSnapshot
    {
        public int GlobalStep;
        public int DoorIndex;
    }

    [Serializable]
    public sealed class RoomTypeEligibilitySnapshot
    {
        public int RoomTypeValue;
        public int NextEligibleStep;
    }

    [Serializable]
    public sealed class RoomEligibilitySnapshot
    {
        public string RoomId;
        public int NextEligibleStep;
    }

    [Serializable]
    public sealed class LegacyRunPrefixSnapshot
    {
        public PrefixCompleteness Completeness;
        public int GlobalStep;
        public int CycleIndex;
        public int LevelIndex;
        public int StepInCycle;
        /// <summary>
        /// The lists hold the rooms visited so far, the door chosen at each global step, and the
        /// next step at which each room type or room may appear again. Variant decisions are stored
        /// in the int-based record form.
        /// </summary>
        public List<string> VisitedRoomIds = new List<string>();
        public List<SelectedDoorSnapshot> SelectedDoors = new List<SelectedDoorSnapshot>();
        public List<RoomTypeEligibilitySnapshot> TypeEligibility = new List<RoomTypeEligibilitySnapshot>();
        public List<RoomEligibilitySnapshot> RoomEligibility = new List<RoomEligibilitySnapshot>();
        public List<VariantDecisionRecord> KnownVariantDecisions = new List<VariantDecisionRecord>();
        public string PrefixHash;
    }

    [Serializable]
    public sealed class RunMigrationState
    {
        public RunMigrationPhase Phase;
        public string SourceSaveHash;
        public byte[] SourceBackupPayload;
        public string TargetRunId;
        public string TargetIdentityHash;
        public string PrefixHash;
        public LegacyRunPrefixSnapshot PrefixSnapshot;
        public string HybridHash;
        public string CommitId;
        public string Error;
    }

    [Serializable]
    public sealed class EndlessShadowManifestV2
    {
        /// <summary>
        /// A new instance starts at schema 2, the value written with a manifest built in code.
        /// </summary>
        public int SchemaVersion = 2;
        public string RunId;
        public long CommitSequence;
        public string RunCommitHash;
        public List<string> StoreKeys = new List<string>();
    }
}
