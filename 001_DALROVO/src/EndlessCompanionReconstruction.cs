/*
 * Rebuilds endless save data from a level save, its run commit manifest and a map of shadow
 * payloads. TryRebuild runs a fixed chain of checks: the level save descriptor, the manifest state
 * and hash, the commit header, the presence and decoding of the companion snapshot, the snapshot's
 * identity, the required snapshot fields, and finally the seed. The first check that fails returns
 * a Failure result with an error code and message. Only when every check passes does it assemble
 * an EndlessSaveData from the descriptor, manifest, level save and snapshot, and HeaderMatches
 * supplies the field-by-field header comparison.
 */
using System;
using System.Collections.Generic;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    public static class EndlessCompanionReconstruction
    {
        public const string SnapshotPayloadKey = "__ENDLESS_COMPANION_SNAPSHOT_V2__";

        public static EndlessCompanionRebuildResult TryRebuild(
            LevelSaveData levelSave,
            RunCommitManifest manifest,
            IReadOnlyDictionary<string, byte[]> shadowPayloads)
        {
            // The null-conditional access sends a null levelSave into the InvalidLevelSave branch
            // instead of throwing. levelSave.saveRunMode is read only after descriptor is known to
            // be non-null, which means levelSave is non-null too.
            var descriptor = levelSave?.generationDescriptor;
            if (descriptor?.Identity == null || descriptor.RunMode != GameRunMode.Endless ||
                levelSave.saveRunMode != GameRunMode.Endless || string.IsNullOrEmpty(descriptor.RunId))
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.InvalidLevelSave,
                    "A BP2 endless LevelSave descriptor is required.");
            }

            // The manifest must be Complete and carry the same RunId at top level and in its own
            // descriptor. Its stored RunCommitHash must also equal a fresh RunCommitHasher.Compute
            // over the manifest. All comparisons are ordinal, so a difference in case counts as a
            // mismatch.
            if (manifest == null || manifest.State != RunCommitState.Complete ||
                manifest.Descriptor?.Identity == null ||
                !string.Equals(manifest.RunId, descriptor.RunId, StringComparison.Ordinal) ||
                !string.Equals(manifest.Descriptor.RunId, descriptor.RunId, StringComparison.Ordinal) ||
                !string.Equals(RunCommitHasher.Compute(manifest), manifest.RunCommitHash, StringComparison.Ordinal))
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.InvalidManifest,
                    "A valid Complete manifest for the LevelSave RunId is required.");
            }

            // The header stored in the level save must itself be Complete and agree with the
            // manifest on RunId, CheckpointId, CommitSequence and RunCommitHash, which ties the
            // level save to this exact commit.
            var header = levelSave.runCommitHeader;
            if (header == null || header.State != RunCommitState.Complete ||
                !HeaderMatches(header, manifest))
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.InvalidLevelSave,
                    "LevelSave commit header does not match the Complete manifest.");
            }

            // A null map, a missing SnapshotPayloadKey entry or a null byte array all report
            // MissingShadowPayload; an empty array is still passed on to the decoder.
            if (shadowPayloads == null ||
                !shadowPayloads.TryGetValue(SnapshotPayloadKey, out var payload) || payload == null)
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.MissingShadowPayload,
                    "The committed companion snapshot is absent.");
            }

            // A decode failure is reported as CompanionNotReconstructable, with the decoder's
            // error text appended to the message.
            if (!EndlessCompanionSnapshotCodec.TryDecode(payload, out var snapshot, out var error))
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.CompanionNotReconstructable,
                    "The companion snapshot is invalid: " + error);
            }

            // Only schema version 1 is accepted, and the snapshot must match the manifest's RunId,
            // CheckpointId and CommitSequence, so a snapshot from another commit is rejected.
            if (snapshot.SchemaVersion != 1 ||
                !string.Equals(snapshot.RunId, manifest.RunId, StringComparison.Ordinal) ||
                !string.Equals(snapshot.CheckpointId, manifest.CheckpointId, StringComparison.Ordinal) ||
                snapshot.CommitSequence != manifest.CommitSequence)
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.ShadowCommitMismatch,
                    "The companion snapshot belongs to another commit.");
            }

            // Every Has* flag must be set and the restore token must be non-empty. The result
            // below sets hasPlayerVitalsSnapshot to true unconditionally because this check has
            // already guaranteed it.
            if (!snapshot.HasPlayerVitalsSnapshot || !snapshot.HasDifficultySnapshot ||
                !snapshot.HasWeaponBanSnapshot || !snapshot.HasCardBanSnapshot ||
                !snapshot.HasRestoreStateSnapshot || !snapshot.HasSessionRestoreSnapshot ||
                string.IsNullOrEmpty(snapshot.RestoreRunToken))
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.CompanionNotReconstructable,
                    "The committed snapshot does not contain every required companion field.");
            }

            // The saved seed string must decode and equal the descriptor's RawSeed; a string that
            // fails to decode is reported the same way as a mismatch.
            if (!TALVOLIX.TALVOLIXSeedUtility.TryDecode(levelSave.saveSeed, out var seed) ||
                seed != descriptor.RawSeed)
            {
                return EndlessCompanionRebuildResult.Failure(
                    EndlessCompanionRebuildError.InvalidLevelSave,
                    "LevelSave seed does not match its generation descriptor.");
            }

            // version is always 2 here. routeGlobalStep and currentWave both come from
            // saveTotalRoomCount, but currentWave is raised to at least 1: a room count of 0 gives
            // wave 1, while a count of 5 gives wave 5.
            return new EndlessCompanionRebuildResult
            {
                Success = true,
                Error = EndlessCompanionRebuildError.None,
                Data = new EndlessSaveData
                {
                    version = 2,
                    runId = descriptor.RunId,
                    generationIdentity = descriptor.Identity,
                    checkpointId = manifest.CheckpointId,
                    commitSequence = manifest.CommitSequence,
                    runCommitHash = manifest.RunCommitHash,
                    blueprintHash = manifest.BlueprintHash,
                    hybridHash = manifest.HybridHash,
                    routeGlobalStep = levelSave.saveTotalRoomCount,
                    routeCycleCount = levelSave.endlessCycleCount,
                    currentWave = Math.Max(1, levelSave.saveTotalRoomCount),
                    seed = levelSave.saveSeed,
                    snapshotHealth = snapshot.SnapshotHealth,
                    snapshotBloodEnergy = snapshot.SnapshotBloodEnergy,
                    hasPlayerVitalsSnapshot = true,
                    snapshotDifficultyType = snapshot.SnapshotDifficultyType,
                    snapshotDifficultyInfo = new Dictionary<string, int>(snapshot.SnapshotDifficultyInfo, StringComparer.Ordinal),
                    snapshotWeaponBanV2 = new HashSet<string>(snapshot.SnapshotWeaponBanV2, StringComparer.Ordinal),
                    snapshotCardBanV2 = new HashSet<string>(snapshot.SnapshotCardBanV2, StringComparer.Ordinal),
                    snapshotDisableNegativeEffectCards = snapshot.SnapshotDisableNegativeEffectCards,
                    restoreRunToken = snapshot.RestoreRunToken,
                    restoreApplied = snapshot.RestoreApplied,
                    sessionRestorePending = snapshot.SessionRestorePending
                }
            };
        }

        /// <summary>
        /// Uses ordinal string equality, so ids that differ only by case do not match.
        /// </summary>
        private static bool HeaderMatches(RunCommitHeader header, RunCommitManifest manifest)
        {
            return string.Equals(header.RunId, manifest.RunId, StringComparison.Ordinal) &&
                   string.Equals(header.CheckpointId, manifest.CheckpointId, StringComparison.Ordinal) &&
                   header.CommitSequence == manifest.CommitSequence &&
                   string.Equals(header.RunCommitHash, manifest.RunCommitHash, StringComparison.Ordinal);
        }
    }
}
