/*
 * Carries everything one summon spawn needs and reports how it ended. SummonSpawnRequest is a
 * mutable bag of plain settings plus delegates. These let the caller check validity, open
 * measurement scopes and adjust presentation at three stages around commit and activation.
 * SummonSpawnResult is an immutable outcome built through Success or Failure.
 */
using System;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    public sealed class SummonSpawnRequest
    {
        public Core Owner { get; set; }
        public string EntityName { get; set; }
        public Vector3 DesiredPosition { get; set; }
        public string GroupKey { get; set; }
        public SummonCapacityScope CapacityScope { get; set; }
        public bool ReplaceOldestWhenFull { get; set; }
        public SummonSettings SettingsOverride { get; set; }
        /// <summary>
        /// Returns whether the caller's execution is still valid. The two Begin delegates return
        /// IDisposable scopes, so each measurement ends when its returned object is disposed.
        /// </summary>
        public Func<bool> IsExecutionValid { get; set; }
        public Func<IDisposable> BeginSpawnMeasurement { get; set; }
        public Func<IDisposable> BeginFinalizeMeasurement { get; set; }
        public Action<EntityBase, ISummonRuntimeHandle> ConfigurePresentationBeforeCommit { get; set; }
        public Action<EntityBase, ISummonRuntimeHandle> ConfigurePresentationAfterActivation { get; set; }
        public Action<EntityBase, ISummonRuntimeHandle> ResetStagedPresentation { get; set; }
        public GameObject SpawnEffect { get; set; }
        public AudioInfo SpawnAudio { get; set; }
        public bool PlayFailureFeedback { get; set; }
        public GameObject FailureEffect { get; set; }
        public AudioInfo FailureAudio { get; set; }
        /// <summary>
        /// Defaults to 1 when the caller leaves it unset.
        /// </summary>
        public int MaxCount { get; set; } = 1;
    }

    public readonly struct SummonSpawnResult
    {
        /// <summary>
        /// The constructor is private, so results come from Success or Failure.
        /// default(SummonSpawnResult) still exists, with Succeeded false and a null Summon.
        /// </summary>
        private SummonSpawnResult(
            bool succeeded,
            SummonSpawnFailureReason failureReason,
            ISummonRuntimeHandle summon)
        {
            Succeeded = succeeded;
            FailureReason = failureReason;
            Summon = summon;
        }

        public bool Succeeded { get; }
        public SummonSpawnFailureReason FailureReason { get; }
        public ISummonRuntimeHandle Summon { get; }

        public static SummonSpawnResult Success(ISummonRuntimeHandle summon)
        {
            return new(true, SummonSpawnFailureReason.None, summon);
        }

        public static SummonSpawnResult Failure(
            SummonSpawnFailureReason reason)
        {
            // Failure never carries a handle, so a result built here always has a null Summon.
            return new(false, reason, null);
        }
    }
}
