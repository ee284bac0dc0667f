using System;
using System.Collections.Generic;
using System.Text;
using DALROVO;
using DALROVO.Platform.Steam;
using Xunit;

namespace Tests
{
    // The Steam platform service with no Steam client running: what the game gets back instead.
    public class SteamPlatformTests
    {
        private static string Diagnostics(IPlatformService service)
        {
            var sb = new StringBuilder();
            service.AppendDiagnostics(sb);
            return sb.ToString();
        }

        [Fact]
        public void WithSteamNotRunningEveryCallFallsBackAndCallbacksStillAnswer()
        {
            var service = PlatformServiceFactory.Instance;
            Assert.IsType<SteamPlatformService>(service);
            service.Initialize();
            Assert.False(service.IsInitialized);
            Assert.False(service.SupportsLeaderboards);
            Assert.False(service.IsSteamDeck);
            Assert.False(service.TryShowFloatingGamepadTextInput(new PlatformTextInputRequest()));
            Assert.Equal("Player", service.GetPersonaName("  "));
            Assert.Equal("Ann", service.GetPersonaName("Ann"));
            var fallback = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            Assert.Equal(fallback, service.GetServerUtcNowOrFallback(fallback));
            Assert.Contains("steam_status: not_initialized", Diagnostics(service));

            // Leaderboard reads answer at once with an empty board and no own entry, never leaving a caller waiting.
            var answers = new List<string>();
            service.GetLeaderboardEntries("NormalSpeedRun", 10, (entries, self) => answers.Add($"top {entries.Count} {self == null}"), self => answers.Add($"self {self == null}"));
            service.GetSelfLeaderboardEntry("NormalSpeedRun", self => answers.Add($"own {self == null}"));
            service.CheckLeaderboardExists("NormalSpeedRun", exists => answers.Add($"exists {exists}"));
            Assert.Equal(new[] { "top 0 True", "self True", "own True", "exists False" }, answers);
        }

        [Fact]
        public void AchievementUnlocksQueueUntilSteamIsReadyAndOnlyForOfficialProgress()
        {
            var service = new SteamPlatformService();
            var wasComplete = WorkshopSessionIntegrity.IsStartupComplete;
            try
            {
                // Unlocks made while Steam is away wait in the queue, each id once.
                WorkshopSessionIntegrity.BeginStartup();
                WorkshopSessionIntegrity.CompleteStartup();
                Assert.True(WorkshopSessionIntegrity.CanAwardOfficialProgress);
                service.UnlockAchievement("ACH_FIRST");
                service.UnlockAchievementById("ACH_FIRST");
                service.UnlockAchievement("");
                service.UnlockAchievement("ACH_SECOND");
                Assert.Contains("steam_achievement_pending_unlocks: 2", Diagnostics(service));
                // A reset with Steam away leaves the queue for the next session.
                service.ResetAllAchievements();
                Assert.Contains("steam_achievement_pending_unlocks: 2", Diagnostics(service));
                // Before startup completes (as in a modded session) nothing is awarded, not even queued.
                WorkshopSessionIntegrity.BeginStartup();
                Assert.False(WorkshopSessionIntegrity.CanAwardOfficialProgress);
                service.UnlockAchievement("ACH_THIRD");
                Assert.Contains("steam_achievement_pending_unlocks: 2", Diagnostics(service));
                WorkshopSessionIntegrity.CompleteStartup();
                // The Steam achievement sink is not ready under a service that isn't running: it keeps its
                // unlocks to itself, reports none unlocked, and raises no ready change.
                var sink = new SteamAchievementSink();
                var changes = 0;
                sink.ReadyStateChanged += () => changes++;
                Assert.False(sink.InitializeAsync().GetAwaiter().GetResult());
                var before = Diagnostics(PlatformServiceFactory.Instance);
                sink.Unlock("first_blood");
                sink.SetProgress("first_blood", 1f);
                Assert.Equal(before, Diagnostics(PlatformServiceFactory.Instance));
                Assert.Empty(sink.GetUnlockedAsync().GetAwaiter().GetResult());
                Assert.Equal(0, changes);
            }
            finally
            {
                if (!wasComplete) WorkshopSessionIntegrity.BeginStartup();
            }
        }
    }
}
