/*
 * Data model for a generated run layout, plus the entry point that produces it.
 * BlueprintFactory.Generate hands the request and content snapshot to BlueprintV2Generator. On
 * success it stamps the returned Blueprint with seed, descriptor, hashes, weekly rules and variant
 * decisions. A Blueprint holds its rooms as RoomStep entries, each with a one-based global Index,
 * cycle coordinates and a DoorInfo list, and GetStep maps a zero-based step onto that Index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;

namespace DALROVO.Utilities
{
    [Serializable]
    public class Blueprint
    {
        public string SeedString;
        public uint RawSeed;
        public RunGenerationDescriptor GenerationDescriptor;
        public string BlueprintHash;
        public string GenerationIdentityHash;
        public SelectedWeeklyRuleSet SelectedWeeklyRules;
        public RunCommitManifest InitialCommitManifest;
        public readonly List<RoomStep> Steps = new();
        public readonly Dictionary<RewardType, int> RewardCounts = new();
        public List<SpecialStepInfo> SpecialStepList = new();
        public List<VariantDecision> VariantDecisionLog = new();
        /// <summary>
        /// Per level type, the variant id the generator chose, filled by Generate from the decision
        /// log.
        /// </summary>
        public Dictionary<LevelType, string> VariantChoices = new();

        public RoomStep GetStep(int step)
        {
            // step is zero-based. Index is the durable one-based global cycle index.
            // Guard the shifted value because step=int.MaxValue cannot create the next global index.
            if (step < 0)
            {
                return null;
            }

            // checked makes step int.MaxValue throw OverflowException instead of wrapping.
            // Example: step 4 gives globalStep 5, and if Steps[4].Index is 5 that entry is
            // returned at once; otherwise the list is scanned, and null comes back when nothing
            // matches.
            var globalStep = checked(step + 1);
            if (step < Steps.Count && Steps[step].Index == globalStep)
            {
                return Steps[step];
            }

            // Keep defensive recovery for hand-built or deserialized legacy blueprints whose
            // list entries are not in index order.
            return Steps.FirstOrDefault(value => value.Index == globalStep);
        }
    }

    [Serializable]
    public class SpecialStepInfo
    {
        public string Room;
        public List<int> Steps = new();
    }

    [Serializable]
    public class DoorInfo
    {
        public string RoomName;
        public RoomType RoomType;
        public RewardType Reward;
        public bool IsCycleBoundary;

        /// <summary>
        /// Only three reward types have their own colour; any other reward falls back to white.
        /// </summary>
        private Color GetRewardColor() => Reward switch
        {
            RewardType.Gold => new Color(1f, 0.84f, 0f), // 金黄
            RewardType.MainWeapon => new Color(0.28f, 1f, 0.28f), // 亮绿
            RewardType.Tarot => new Color(0.25f, 0.8f, 1f), // 明亮天蓝色（科技感）
            _ => Color.white
        };

        /// <summary>
        /// IsCycleBoundary is checked before RoomType, so a boundary door shows the same sky blue
        /// as a Tarot reward whatever its room type.
        /// </summary>
        private Color GetRoomTypeColor() => IsCycleBoundary
            ? new Color(0.25f, 0.8f, 1f)
            : RoomType switch
            {
                RoomType.Battle => new Color(0.9f, 0.9f, 0.9f), // 灰白
                RoomType.Shop => new Color(0.4f, 1f, 0.4f), // 绿色
                RoomType.Boss => new Color(1f, 0.5f, 0.5f), // 浅红
                RoomType.StartRoom => Color.cyan, // 起始房
                RoomType.EndRoom => Color.red, // 终点房
                _ => Color.yellow // 默认
            };
    }

    public static class BlueprintFactory
    {
        public static BlueprintGenerationResult Generate(BlueprintGenerationRequest request,
            BlueprintContentSnapshot content)
        {
            var result = BlueprintV2Generator.Generate(request, content);
            // A failed result goes back untouched, so its Blueprint receives none of the fields
            // set below.
            if (!result.Success)
            {
                return result;
            }

            // Seed, descriptor and weekly rules come from the request, and both hashes from the
            // result.
            result.Blueprint.RawSeed = request.Descriptor.RawSeed;
            result.Blueprint.GenerationDescriptor = request.Descriptor;
            result.Blueprint.BlueprintHash = result.BlueprintHash;
            result.Blueprint.GenerationIdentityHash = result.GenerationIdentityHash;
            result.Blueprint.SelectedWeeklyRules = request.SelectedWeeklyRules;
            result.Blueprint.VariantDecisionLog = result.VariantDecisionLog.ToList();
            foreach (var decision in result.VariantDecisionLog)
            {
                // Indexing rather than Add means a repeated level type overwrites the earlier
                // choice instead of throwing.
                result.Blueprint.VariantChoices[decision.Coordinate.LevelType] = decision.VariantId;
            }

            return result;
        }
    }

    [Serializable]
    public class RoomStep
    {
        public readonly List<DoorInfo> Doors = new();

        /// <summary>
        /// One-based global position; GetStep finds a step by comparing this with step + 1.
        /// </summary>
        public int Index;

        /// <summary>One zero-based shortest-cycle container in the infinite loop.</summary>
        public int CycleIndex;

        /// <summary>One zero-based stair within <see cref="CycleIndex"/>.</summary>
        public int StepInCycle;

        public bool SingleDoor;

        public LevelType Level;
    }
}
