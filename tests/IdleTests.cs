using System;
using System.Collections.Generic;
using TALVOLIX;
using UnityEngine;
using Xunit;

namespace Tests
{
    // IdleFormula as IdleModeController runs it: Enter starts the session and binds the slot, each Update calls TickAndGrant.
    public class IdleTests
    {
        private sealed class Clock : IClock
        {
            public DateTime UtcNow { get; set; }
        }

        [Fact]
        public void AnIdleSessionPaysWholeCyclesUpToItsCapAndRetriesARefusedGrant()
        {
            var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var clock = new Clock { UtcNow = start };
            var theme = ScriptableObject.CreateInstance<IdleTheme>();
            theme.cycleSeconds = 60f;
            theme.maxIdleSeconds = 300f;
            theme.rewardsPerCycle = new List<IdleRewardEntry>
            {
                new IdleRewardEntry { resourceType = ResourceType.BloodSample, amount = 5 },
                new IdleRewardEntry { resourceType = ResourceType.BloodSample, amount = 3 },
                new IdleRewardEntry { resourceType = ResourceType.Coin, amount = 0 },
            };
            var paid = new List<string>();
            var accept = true;
            var previousClock = IdleFormula.Clock;
            var previousGrant = IdleFormula.GrantFunc;
            IdleFormula.Clock = clock;
            IdleFormula.GrantFunc = rewards =>
            {
                if (!accept) return false;
                foreach (var reward in rewards) paid.Add(reward.Key + "+" + reward.Value);
                return true;
            };
            try
            {
                IdleFormula.EnterTime = clock.UtcNow;
                IdleFormula.Profile = theme;
                IdleFormula.ResetSession();
                IdleFormula.BindRewardTarget(2, new Dictionary<ResourceType, int> { { ResourceType.BloodSample, 100 } });

                clock.UtcNow = start.AddSeconds(150);
                IdleFormula.TickAndGrant();
                IdleFormula.TickAndGrant();
                Assert.Equal(new[] { "BloodSample+16" }, paid);
                clock.UtcNow = start.AddSeconds(180);   // the 30 s left over make a third cycle
                IdleFormula.TickAndGrant();
                accept = false;
                clock.UtcNow = start.AddSeconds(240);
                IdleFormula.TickAndGrant();
                Assert.Equal(3, IdleFormula.GrantedCycles);
                accept = true;
                clock.UtcNow = start.AddHours(5);       // the refused cycle is paid, then the cap of 5 holds
                IdleFormula.TickAndGrant();
                clock.UtcNow = start.AddHours(6);
                IdleFormula.TickAndGrant();
                Assert.Equal(new[] { "BloodSample+16", "BloodSample+8", "BloodSample+16" }, paid);
                Assert.Equal(40, IdleFormula.GetGranted(ResourceType.BloodSample));
                Assert.Equal(TimeSpan.FromHours(6), IdleFormula.GetSessionElapsed());
                Assert.Equal(100, IdleFormula.BaseResourcesSnapshot[ResourceType.BloodSample]);

                // A clock set back restarts the session; without a slot nothing is paid.
                clock.UtcNow = start;
                IdleFormula.TickAndGrant();
                Assert.Equal(TimeSpan.Zero, IdleFormula.GetSessionElapsed());
                IdleFormula.ResetSession();
                IdleFormula.ClearRewardTarget();
                clock.UtcNow = start.AddHours(1);
                IdleFormula.TickAndGrant();
                Assert.Equal(3, paid.Count);
                Assert.False(IdleFormula.HasAnyRewards);
            }
            finally
            {
                IdleFormula.Clock = previousClock;
                IdleFormula.GrantFunc = previousGrant;
                IdleFormula.ClearRewardTarget();
                IdleFormula.Profile = null;
            }
        }
    }
}
