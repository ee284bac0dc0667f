/*
 * Checks the run blueprint generator, the step layout it builds and the shared run code format.
 * Generate builds a small two-level LevelConfig and turns it into a content snapshot. It then
 * sends a generation request whose identity carries the snapshot's content revision, unless the
 * test supplies a different one. The tests check determinism per seed, the fixed and special room
 * rules, endless cycles and the round trip of run codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        internal static T Set<T>(T target, string property, object value) => EntityTests.Set(target, (property, value));

        // Level 1: a start room, battle rooms B1-B3, a shop at steps 2-9 (cooldown 3), a transition room fixed at step 5
        // into Level 2 (start room, battle rooms C1-C2); a unique end room, fixed at step 11 for endless cycles.
        private static BlueprintGenerationResult Generate(uint seed, int maxSteps, bool endless, string revision = null)
        {
            var levels = ScriptableObject.CreateInstance<LevelConfig>();
            foreach (var (name, type) in new[] { ("Start1", RoomType.StartRoom), ("Start2", RoomType.StartRoom), ("Shop1", RoomType.Shop),
                ("Trans1", RoomType.TransitionRoom), ("End", RoomType.EndRoom), ("Room_End", RoomType.CycleEndRoom) })
                levels.RoomNameToType[name] = type;
            levels.StartRooms[LevelType.Level_1] = "Start1";
            levels.StartRooms[LevelType.Level_2] = "Start2";
            levels.BattleRooms[LevelType.Level_1] = new Dictionary<string, float> { ["B1"] = 1, ["B2"] = 1, ["B3"] = 1 };
            levels.BattleRooms[LevelType.Level_2] = new Dictionary<string, float> { ["C1"] = 1, ["C2"] = 1 };
            levels.LastLevelRooms["Trans1"] = LevelType.Level_2;
            levels.UniqueRoom[RoomType.EndRoom] = "End";
            levels.StaticRooms["Trans1"] = new[] { Set(Set(new StaticInfo(), "ShowUpTotalRoom", 5), "Weight", 1f) };
            levels.StaticRooms["End"] = new[] { Set(Set(new StaticInfo(), "ShowUpTotalRoom", 11), "Weight", 1f) };
            levels.SpecialRooms["Shop1"] = Set(new SpecialRoomInfo(), "Range", new MinMaxInt(2, 9));
            levels.RoomCD[RoomType.Shop] = 3;
            levels.RewardWeight[RewardType.Gold] = 0.2f;
            levels.RewardWeight[RewardType.MainWeapon] = 0.1f;
            levels.RewardWeight[RewardType.Tarot] = 0.1f;

            // The request as POBSceneManager.GenerateBlueprint builds it from a seed.
            var snapshot = BlueprintContentSnapshotBuilder.Build(levels, ScriptableObject.CreateInstance<EndlessConfig>(), null);
            return BlueprintFactory.Generate(new BlueprintGenerationRequest
            {
                Descriptor = new RunGenerationDescriptor
                {
                    RunId = "run", RunMode = endless ? GameRunMode.Endless : GameRunMode.Basic, RawSeed = seed, MaxSteps = maxSteps,
                    Identity = new BlueprintGenerationIdentity
                    {
                        AlgorithmId = "pob.blueprint", AlgorithmVersion = 2, ContentSetId = snapshot.ContentSetId, ProfileVersion = 2,
                        ContentRevision = revision ?? BlueprintFingerprint.ComputeContentRevision(snapshot), ProfileId = endless ? "endless" : "basic",
                    },
                },
                MaxSteps = maxSteps,
                VariantPolicy = BlueprintVariantPolicy.Automatic,
                EndlessProfile = endless ? new BlueprintEndlessProfile(true, 0) : null,
            }, snapshot);
        }

        private static string Rooms(Blueprint blueprint) =>
            string.Join(" ", blueprint.Steps.Select(step => string.Join("|", step.Doors.Select(door => door.RoomName + ":" + door.Reward))));

        [Fact]
        public void ASeedAlwaysLaysOutTheSameRunThroughBothLevelsToTheEndRoom()
        {
            var run = Generate(12345, 10, false);
            Assert.True(run.Success, run.Error?.Message);
            var steps = run.Blueprint.Steps;

            Assert.Equal(Enumerable.Range(1, 10), steps.Select(step => step.Index));
            // GetStep(3) returns steps[3], whose Index is 4, so GetStep takes a zero-based
            // position, not a step Index.
            Assert.Same(steps[3], run.Blueprint.GetStep(3));
            Assert.Equal(("Start1", LevelType.Level_1, true), (steps[0].Doors.Single().RoomName, steps[0].Level, steps[0].SingleDoor));
            // steps[4] is step 5, where Trans1 is fixed. The transition room still belongs to
            // Level 1, and the next step opens Level 2 with its start room alone.
            Assert.Equal(("Trans1", LevelType.Level_1), (steps[4].Doors[0].RoomName, steps[4].Level));
            Assert.Equal(("Start2", LevelType.Level_2), (steps[5].Doors.Single().RoomName, steps[5].Level));
            // With MaxSteps of 10, the last step is the end room.
            Assert.Equal("End", steps[9].Doors.Single().RoomName);
            foreach (var step in steps.Where(step => !step.SingleDoor))
            {
                // The second door is a battle room of the step's level; battle doors carry two different rewards.
                Assert.StartsWith(step.Level == LevelType.Level_1 ? "B" : "C", step.Doors[1].RoomName);
                Assert.NotEqual(RewardType.NULL, step.Doors[1].Reward);
                if (step.Doors[0].RoomType == RoomType.Battle)
                    Assert.NotEqual(step.Doors[0].Reward, step.Doors[1].Reward);
            }
            var shops = steps.Where(step => step.Doors[0].RoomName == "Shop1").Select(step => step.Index).ToList();
            // Each pair of shop steps in a row is at least 3 apart, the shop cooldown set in
            // Generate.
            Assert.All(shops.Zip(shops.Skip(1)), pair => Assert.True(pair.Second - pair.First >= 3));

            var again = Generate(12345, 10, false);
            // The same seed matches in both the hash and the full door layout, while a different
            // seed must change the layout.
            Assert.Equal((run.BlueprintHash, Rooms(run.Blueprint)), (again.BlueprintHash, Rooms(again.Blueprint)));
            Assert.NotEqual(Rooms(run.Blueprint), Rooms(Generate(54321, 10, false).Blueprint));
            // A request made for other content is refused.
            Assert.Equal(BlueprintGenerationErrorCode.ContentRevisionMismatch, Generate(12345, 10, false, new string('0', 64)).Error.Code);
        }

        [Fact]
        public void AnEndlessRunOpensEachLaterCycleWithTheCycleEndRoomBackOnLevelOne()
        {
            // With MaxSteps of 25 the run covers more than two cycles.
            var steps = Generate(777, 25, true).Blueprint.Steps;

            // The end room at step 11 makes cycles of 10 steps; an endless run never stops at an end room.
            Assert.Equal(25, steps.Count);
            Assert.DoesNotContain(steps, step => step.Doors[0].RoomName == "End");
            // steps[10] is step 11. Cycle indices start at 0, so it opens cycle 1 as its first
            // step, with the cycle end room alone.
            Assert.Equal((1, 1, "Room_End"), (steps[10].CycleIndex, steps[10].StepInCycle, steps[10].Doors.Single().RoomName));
            Assert.True(EndlessUtilities.IsCycleBoundaryDoor(steps[10].Doors[0]));
            // Only the cycle end room counts as a boundary; the last door of cycle 0 does not.
            Assert.False(EndlessUtilities.IsCycleBoundaryDoor(steps[9].Doors[0]));
            Assert.Equal(LevelType.Level_1, steps[11].Level);
            // steps[14] and steps[15] are the 5th and 6th steps of cycle 1, so the transition into
            // Level 2 repeats at the same place in each cycle.
            Assert.Equal(("Trans1", "Start2"), (steps[14].Doors[0].RoomName, steps[15].Doors[0].RoomName));
        }

        [Fact]
        public void ASharedRunCodeCarriesTheRunAndRefusesTamperedCodes()
        {
            var payload = new SharedRunCodePayload
            {
                RawSeed = 0xDEADBEEF, AlgorithmId = "pob.blueprint", AlgorithmVersion = 2, ContentRevision = new string('a', 64),
                ProfileId = "endless", ProfileVersion = 2, RulesetRevision = "endless-rules-v2",
            };
            var code = SharedRunCodeCodec.Encode(payload);
            // Spaces around the code are trimmed before decoding, and every field of the payload
            // comes back unchanged.
            Assert.True(SharedRunCodeCodec.TryDecode(" " + code + " ", out var read, out var error));
            Assert.Equal((0xDEADBEEFu, "endless", 2, "endless-rules-v2", new string('a', 64), SharedRunCodeError.None),
                (read.RawSeed, read.ProfileId, read.ProfileVersion, read.RulesetRevision, read.ContentRevision, error));

            var body = code.ToCharArray();
            // The character is swapped for 'A' or 'B', whichever differs, so the code always
            // changes and the checksum no longer matches.
            body[6] = body[6] == 'A' ? 'B' : 'A';
            Assert.False(SharedRunCodeCodec.TryDecode(new string(body), out _, out error));
            Assert.Equal(SharedRunCodeError.ChecksumMismatch, error);
            // The first four characters are the prefix; a wrong prefix is reported as
            // InvalidPrefix, not as a checksum error.
            Assert.False(SharedRunCodeCodec.TryDecode("XX9-" + code.Substring(4), out _, out error));
            Assert.Equal(SharedRunCodeError.InvalidPrefix, error);
            // The weekly profile needs its rules; no code is made without them.
            payload.ProfileId = "weekly";
            // For the "weekly" profile, Encode throws rather than returning a code.
            Assert.Throws<ArgumentException>(() => SharedRunCodeCodec.Encode(payload));
        }
    }
}
