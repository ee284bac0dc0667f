/*
 * Sorts a level save into Invalid, Legacy, FutureUnsupported or Bp2 by checking its generation
 * descriptor. The decision rests on the algorithm version and, for version 2, on the algorithm ID.
 * Reason is filled only when the save is rejected or has no descriptor.
 */
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    /// <summary>
    /// Result of Read: Descriptor is null for a null save or a missing descriptor, and Reason stays
    /// null on the Legacy-by-version and Bp2 paths.
    /// </summary>
    public sealed class BlueprintSaveReadResult
    {
        public BlueprintSaveReadKind Kind;
        public RunGenerationDescriptor Descriptor;
        public string Reason;
    }

    public static class BlueprintSaveCompatibility
    {
        public static BlueprintSaveReadResult Read(LevelSaveData save)
        {
            if (save == null)
            {
                return new BlueprintSaveReadResult
                {
                    Kind = BlueprintSaveReadKind.Invalid,
                    Reason = "LevelSaveData is null."
                };
            }
            var descriptor = save.generationDescriptor;
            // A missing descriptor or a missing identity both count as a legacy save rather than
            // an invalid one.
            if (descriptor?.Identity == null)
            {
                return new BlueprintSaveReadResult
                {
                    Kind = BlueprintSaveReadKind.Legacy,
                    Reason = "Generation descriptor is absent."
                };
            }
            var identity = descriptor.Identity;
            var version = identity.AlgorithmVersion;
            if (version < 0)
            {
                return new BlueprintSaveReadResult
                {
                    Kind = BlueprintSaveReadKind.Invalid,
                    Descriptor = descriptor,
                    Reason = "AlgorithmVersion cannot be negative."
                };
            }
            // Versions 0 and 1 are legacy, any version above 2 is newer than this build, and only
            // version 2 continues to the algorithm ID check.
            if (version <= 1)
            {
                return new BlueprintSaveReadResult
                {
                    Kind = BlueprintSaveReadKind.Legacy,
                    Descriptor = descriptor
                };
            }
            if (version > 2)
            {
                return new BlueprintSaveReadResult
                {
                    Kind = BlueprintSaveReadKind.FutureUnsupported,
                    Descriptor = descriptor,
                    Reason =
                        $"AlgorithmVersion {version} is newer than this build."
                };
            }
            // Version 2 is accepted as Bp2 only when the ID matches "pob.blueprint" exactly,
            // compared ordinally and therefore case-sensitively.
            if (!System.StringComparer.Ordinal.Equals(
                    identity.AlgorithmId,
                    "pob.blueprint"))
            {
                return new BlueprintSaveReadResult
                {
                    Kind = BlueprintSaveReadKind.Invalid,
                    Descriptor = descriptor,
                    Reason = "AlgorithmId does not match BP2."
                };
            }
            return new BlueprintSaveReadResult
            {
                Kind = BlueprintSaveReadKind.Bp2,
                Descriptor = descriptor
            };
        }
    }
}
