using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.Utilities;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldBlueprintTests
    {
        // Sets an inspector-only auto-property ([field: SerializeField] … { get; private set; }) as the asset would.
        internal static T Set<T>(T target, string property, object value)
        {
            object boxed = target;
            boxed.GetType().GetField($"<{property}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(boxed, value);
            return (T)boxed;
        }

        // Level 1: start room, three battle rooms, a shop from step 2 to 9, a transition room fixed at step 5 into
        // Level 2 (its own start and two battle rooms); a unique end room; the endless cycle ends at step 11.
        internal static LevelConfig Levels()
        {
            var config = ScriptableObject.CreateInstance<LevelConfig>();
            foreach (var (name, type) in new[] { ("Start1", RoomType.StartRoom), ("Start2", RoomType.StartRoom), ("B1", RoomType.Battle),
                ("B2", RoomType.Battle), ("B3", RoomType.Battle), ("C1", RoomType.Battle), ("C2", RoomType.Battle), ("Shop1", RoomType.Shop),
                ("Trans1", RoomType.TransitionRoom), ("End", RoomType.EndRoom), ("Room_End", RoomType.CycleEndRoom) })
                config.RoomNameToType[name] = type;
            config.StartRooms[LevelType.Level_1] = "Start1";
            config.StartRooms[LevelType.Level_2] = "Start2";
            config.BattleRooms[LevelType.Level_1] = new Dictionary<string, float> { ["B1"] = 1, ["B2"] = 1, ["B3"] = 1 };
            config.BattleRooms[LevelType.Level_2] = new Dictionary<string, float> { ["C1"] = 1, ["C2"] = 1 };
            config.LastLevelRooms["Trans1"] = LevelType.Level_2;
            config.UniqueRoom[RoomType.EndRoom] = "End";
            config.StaticRooms["Trans1"] = new[] { Set(Set(new StaticInfo(), "ShowUpTotalRoom", 5), "Weight", 1f) };
            config.StaticRooms["End"] = new[] { Set(Set(new StaticInfo(), "ShowUpTotalRoom", 11), "Weight", 1f) };
            config.SpecialRooms["Shop1"] = Set(new SpecialRoomInfo(), "Range", new MinMaxInt(2, 9));
            config.RoomCD[RoomType.Shop] = 3;
            config.RewardWeight[RewardType.Gold] = 0.2f;
            config.RewardWeight[RewardType.MainWeapon] = 0.1f;
            config.RewardWeight[RewardType.Tarot] = 0.1f;
            return config;
        }

        // The request as POBSceneManager.GenerateBlueprint builds it from a seed.
        internal static BlueprintGenerationResult Generate(LevelConfig levels, uint seed, int maxSteps, bool endless, string revision = null)
        {
            var snapshot = BlueprintContentSnapshotBuilder.Build(levels, ScriptableObject.CreateInstance<EndlessConfig>(), null);
            var request = new BlueprintGenerationRequest
            {
                Descriptor = new RunGenerationDescriptor
                {
                    RunId = "run", RunMode = endless ? GameRunMode.Endless : GameRunMode.Basic, RawSeed = seed, MaxSteps = maxSteps,
                    Identity = new BlueprintGenerationIdentity
                    {
                        AlgorithmId = "pob.blueprint", AlgorithmVersion = 2, ContentSetId = snapshot.ContentSetId,
                        ContentRevision = revision ?? BlueprintFingerprint.ComputeContentRevision(snapshot),
                        ProfileId = endless ? "endless" : "basic", ProfileVersion = 2, RulesetRevision = "speedrun-rules-v2",
                    },
                },
                MaxSteps = maxSteps,
                VariantPolicy = BlueprintVariantPolicy.Automatic,
                VariantOverrides = new Dictionary<VariantSelectionCoordinate, string>(),
                EndlessProfile = endless ? new BlueprintEndlessProfile(true, 0) : null,
            };
            return BlueprintFactory.Generate(request, snapshot);
        }

        private static string Rooms(Blueprint blueprint) =>
            string.Join(" ", blueprint.Steps.Select(step => string.Join("|", step.Doors.Select(door => door.RoomName + ":" + door.Reward))));

        [Fact]
        public void ASeedAlwaysLaysOutTheSameRunThroughBothLevelsToTheEndRoom()
        {
            var levels = Levels();
            var run = Generate(levels, 12345, 10, false);
            Assert.True(run.Success, run.Error?.Message);
            var steps = run.Blueprint.Steps;

            Assert.Equal(10, steps.Count);
            Assert.Equal(Enumerable.Range(1, 10), steps.Select(step => step.Index));
            Assert.Same(steps[3], run.Blueprint.GetStep(3));
            Assert.Equal(("Start1", LevelType.Level_1, true), (steps[0].Doors.Single().RoomName, steps[0].Level, steps[0].SingleDoor));
            Assert.Equal(("Trans1", LevelType.Level_1), (steps[4].Doors[0].RoomName, steps[4].Level));
            Assert.Equal(("Start2", LevelType.Level_2), (steps[5].Doors.Single().RoomName, steps[5].Level));
            Assert.Equal("End", steps[9].Doors.Single().RoomName);
            foreach (var step in steps.Where(step => !step.SingleDoor))
            {
                // The second door is always a battle room of the step's level; battle doors carry two different rewards.
                var pool = step.Level == LevelType.Level_1 ? new[] { "B1", "B2", "B3" } : new[] { "C1", "C2" };
                Assert.Contains(step.Doors[1].RoomName, pool);
                Assert.Equal(RoomType.Battle, step.Doors[1].RoomType);
                if (step.Doors[0].RoomType == RoomType.Battle)
                    Assert.NotEqual(step.Doors[0].Reward, step.Doors[1].Reward);
                Assert.NotEqual(RewardType.NULL, step.Doors[1].Reward);
            }
            // The shop waits out its cooldown of 3 steps between showings.
            var shops = steps.Where(step => step.Doors[0].RoomName == "Shop1").Select(step => step.Index).ToList();
            Assert.All(shops.Zip(shops.Skip(1)), pair => Assert.True(pair.Second - pair.First >= 3));

            var again = Generate(Levels(), 12345, 10, false);
            Assert.Equal(run.BlueprintHash, again.BlueprintHash);
            Assert.Equal(Rooms(run.Blueprint), Rooms(again.Blueprint));
            var other = Generate(levels, 54321, 10, false);
            Assert.NotEqual(run.BlueprintHash, other.BlueprintHash);
            Assert.NotEqual(Rooms(run.Blueprint), Rooms(other.Blueprint));

            // A request made for other content is refused.
            var stale = Generate(levels, 12345, 10, false, new string('0', 64));
            Assert.Equal(BlueprintGenerationErrorCode.ContentRevisionMismatch, stale.Error.Code);
        }

        [Fact]
        public void AnEndlessRunOpensEachLaterCycleWithTheCycleEndRoomBackOnLevelOne()
        {
            var run = Generate(Levels(), 777, 25, true);
            Assert.True(run.Success, run.Error?.Message);
            var steps = run.Blueprint.Steps;

            // The end room at step 11 makes cycles of 10 steps; an endless run never stops at an end room.
            Assert.Equal(25, steps.Count);
            Assert.DoesNotContain(steps, step => step.Doors[0].RoomName == "End");
            Assert.Equal((1, 1), (steps[10].CycleIndex, steps[10].StepInCycle));
            var boundary = steps[10].Doors.Single();
            Assert.Equal(("Room_End", true), (boundary.RoomName, boundary.IsCycleBoundary));
            Assert.True(EndlessUtilities.IsCycleBoundaryDoor(boundary));
            Assert.False(EndlessUtilities.IsCycleBoundaryDoor(steps[9].Doors[0]));
            Assert.Equal(LevelType.Level_1, steps[11].Level);
            Assert.Equal(("Trans1", "Start2"), (steps[14].Doors[0].RoomName, steps[15].Doors[0].RoomName));
        }

        [Fact]
        public void ASharedRunCodeCarriesTheRunAndRefusesTamperedOrMismatchedCodes()
        {
            var payload = new SharedRunCodePayload
            {
                RawSeed = 0xDEADBEEF, AlgorithmId = "pob.blueprint", AlgorithmVersion = 2, ContentRevision = new string('a', 64),
                ProfileId = "endless", ProfileVersion = 2, RulesetRevision = "endless-rules-v2",
            };
            var code = SharedRunCodeCodec.Encode(payload);
            Assert.StartsWith("BR2-", code);
            Assert.True(SharedRunCodeCodec.TryDecode(" " + code + " ", out var read, out var error));
            Assert.Equal((0xDEADBEEFu, "endless", 2, "endless-rules-v2", new string('a', 64), SharedRunCodeError.None),
                (read.RawSeed, read.ProfileId, read.ProfileVersion, read.RulesetRevision, read.ContentRevision, error));

            var body = code.ToCharArray();
            body[6] = body[6] == 'A' ? 'B' : 'A';
            Assert.False(SharedRunCodeCodec.TryDecode(new string(body), out _, out error));
            Assert.Equal(SharedRunCodeError.ChecksumMismatch, error);
            Assert.False(SharedRunCodeCodec.TryDecode(code.Substring(0, 4) + code.Substring(4).ToLowerInvariant(), out _, out error));
            Assert.False(SharedRunCodeCodec.TryDecode("XX9-" + code.Substring(4), out _, out error));
            Assert.Equal(SharedRunCodeError.InvalidPrefix, error);
            Assert.False(SharedRunCodeCodec.TryDecode(code.Substring(0, code.Length - 1), out _, out error));
            Assert.Equal(SharedRunCodeError.InvalidFormat, error);

            // The weekly profile needs its rules; a code without them is not made.
            payload.ProfileId = "weekly";
            Assert.Throws<ArgumentException>(() => SharedRunCodeCodec.Encode(payload));
        }
    }
}
