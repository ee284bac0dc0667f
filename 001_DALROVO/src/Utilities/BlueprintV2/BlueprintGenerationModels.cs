/*
 * Serializable data types for one blueprint generation run. They cover the identity and run
 * descriptor that feed hashing and seeding, an optional prefix recovered from a legacy run, the
 * request that bundles them, and the result with its error, diagnostics and metrics. Only
 * RunGenerationDescriptor.ToRandomRoot and BlueprintGenerationResult.Failure contain logic; the
 * rest are fields with defaults.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Sirenix.Serialization;

namespace DALROVO.Utilities.BlueprintV2
{
    /// <summary>
    /// BlueprintFingerprint hashes these seven fields in a fixed order, both for the
    /// generation-identity hash and inside the blueprint hash.
    /// </summary>
    [Serializable]
    public sealed class BlueprintGenerationIdentity
    {
        public string AlgorithmId;
        public int AlgorithmVersion;
        public string ContentSetId;
        public string ContentRevision;
        public string ProfileId;
        public int ProfileVersion;
        public string RulesetRevision;
    }

    [Serializable]
    public sealed class RunGenerationDescriptor
    {
        public string RunId;
        public GameRunMode RunMode;
        public uint RawSeed;
        public int MaxSteps;
        public string CompetitiveBoardKey;
        public BlueprintGenerationIdentity Identity;
        public MigrationKind Migration;
        public CompetitiveEligibility Eligibility;
        public int EligibilityRevision;
        public bool IsModded;
        public string ActiveModSetFingerprint;

        /// <summary>
        /// Copies the seed and the algorithm and profile ids and versions into a random root.
        /// ContentSetId, ContentRevision and RulesetRevision are not carried over, so they play no
        /// part in that root. Throws InvalidOperationException when Identity is null.
        /// </summary>
        public BlueprintRandomRoot ToRandomRoot()
        {
            if (Identity == null)
            {
                throw new InvalidOperationException("Generation identity is required.");
            }

            return new BlueprintRandomRoot(
                RawSeed,
                Identity.AlgorithmId,
                Identity.AlgorithmVersion,
                Identity.ProfileId,
                Identity.ProfileVersion);
        }
    }

    [Serializable]
    public sealed class BlueprintEndlessProfile
    {
        public bool Enabled;
        public int InitialCycleIndex;

        public BlueprintEndlessProfile(bool enabled, int initialCycleIndex = 0)
        {
            Enabled = enabled;
            InitialCycleIndex = initialCycleIndex;
        }
    }

    [Serializable]
    public readonly struct SelectedDoorCoordinate
    {
        public readonly int GlobalStep;
        public readonly int DoorIndex;

        public SelectedDoorCoordinate(int globalStep, int doorIndex)
        {
            GlobalStep = globalStep;
            DoorIndex = doorIndex;
        }
    }

    /// <summary>
    /// Every collection defaults to an empty instance, so an initializer that omits a field still
    /// leaves it non-null; room-id keys use ordinal comparison.
    /// </summary>
    [Serializable]
    public sealed class LegacyRunPrefix
    {
        public IReadOnlyList<string> VisitedRoomIds = Array.Empty<string>();
        public IReadOnlyList<SelectedDoorCoordinate> SelectedDoors =
            Array.Empty<SelectedDoorCoordinate>();
        public PrefixCompleteness Completeness;
        public ResumeCursor ResumeCursor;
        public string PrefixHash;
        public IReadOnlyDictionary<RoomType, int> NextEligibleStepByType =
            new Dictionary<RoomType, int>();
        public IReadOnlyDictionary<string, int> NextEligibleStepByRoomId =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public IReadOnlyDictionary<VariantSelectionCoordinate, string> KnownVariantDecisions =
            new Dictionary<VariantSelectionCoordinate, string>();
    }

    /// <summary>
    /// BlueprintFingerprint hashes this MaxSteps, not Descriptor.MaxSteps. VariantOverrides may be
    /// null and is then hashed as empty. EndlessProfile and MigrationPrefix may be null and are
    /// hashed behind a presence flag.
    /// </summary>
    [Serializable]
    public sealed class BlueprintGenerationRequest
    {
        public RunGenerationDescriptor Descriptor;
        public int MaxSteps;
        public BlueprintVariantPolicy VariantPolicy;
        public IReadOnlyDictionary<VariantSelectionCoordinate, string> VariantOverrides;
        public BlueprintEndlessProfile EndlessProfile;
        public SelectedWeeklyRuleSet SelectedWeeklyRules;
        public LegacyRunPrefix MigrationPrefix;
    }

    [Serializable]
    public readonly struct VariantDecision
    {
        public readonly VariantSelectionCoordinate Coordinate;
        public readonly string VariantId;

        public VariantDecision(VariantSelectionCoordinate coordinate, string variantId)
        {
            Coordinate = coordinate;
            VariantId = variantId;
        }
    }

    [Serializable]
    public sealed class BlueprintGenerationError
    {
        public BlueprintGenerationErrorCode Code;
        public string Context;
        public string Message;
    }

    [Serializable]
    public sealed class BlueprintGenerationDiagnostics
    {
        /// <summary>
        /// The fields are readonly references, but the list and dictionary they hold can still be
        /// filled.
        /// </summary>
        public readonly List<string> HardInvariantFailures = new();
        public readonly Dictionary<RoomType, int> TypeAxisSelections = new();
        public int PrefixRoomsOverwritten;
    }

    [Serializable]
    public sealed class BlueprintDistributionMetrics
    {
        public int StepCount;
        public int DoorCount;
        public int SpecialRoomCount;
    }

    /// <summary>
    /// Diagnostics, Metrics and the decision log default to empty instances, so even a failure
    /// result has non-null values there; Blueprint, both hashes and Error stay null unless set.
    /// </summary>
    [Serializable]
    public sealed class BlueprintGenerationResult
    {
        public bool Success;
        public Blueprint Blueprint;
        public string BlueprintHash;
        public string GenerationIdentityHash;
        public IReadOnlyList<VariantDecision> VariantDecisionLog = Array.Empty<VariantDecision>();
        public BlueprintGenerationDiagnostics Diagnostics = new();
        public BlueprintGenerationError Error;
        public BlueprintDistributionMetrics Metrics = new();

        /// <summary>
        /// Builds an unsuccessful result holding only the error; Blueprint and both hashes stay
        /// null.
        /// </summary>
        public static BlueprintGenerationResult Failure(
            BlueprintGenerationErrorCode code,
            string context,
            string message)
        {
            return new BlueprintGenerationResult
            {
                Success = false,
                Error = new BlueprintGenerationError { Code = code, Context = context, Message = message }
            };
        }
    }
}
