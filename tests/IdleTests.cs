using System;
using System.Collections.Generic;
using TALVOLIX;
using UnityEngine;
using Xunit;

namespace Tests
{
    // IdleFormula as IdleModeController runs it: Enter starts the session and binds the slot, each Update ticks it.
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
            theme.maxIdleSeconds = 300f;
            theme.rewardsPerCycle = new List<IdleRewardEntry>
            {
                new IdleRewardEntry { amount = 5 }, new IdleRewardEntry { amount = 3 },
                new IdleRewardEntry { resourceType = ResourceType.Coin, amount = 0 },
            };
            var paid = new List<string>();
            var accept = true;
            var (previousClock, previousGrant) = (IdleFormula.Clock, IdleFormula.GrantFunc);
            IdleFormula.Clock = clock;
            IdleFormula.GrantFunc = rewards =>
            {
                foreach (var reward in rewards) if (accept) paid.Add(reward.Key + "+" + reward.Value);
                return accept;
            };
            void Tick(double seconds) { clock.UtcNow = start.AddSeconds(seconds); IdleFormula.TickAndGrant(); }
            try
            {
                IdleFormula.EnterTime = clock.UtcNow;
                IdleFormula.Profile = theme;
                IdleFormula.ResetSession();
                IdleFormula.BindRewardTarget(2, new Dictionary<ResourceType, int>());
                Tick(150);
                Tick(150);
                Tick(180);       // the 30 s left over make a third 60 s cycle
                accept = false;
                Tick(240);
                accept = true;
                Tick(5 * 3600);  // the refused cycle is paid, then the cap of 5 cycles holds
                Tick(6 * 3600);
                Assert.Equal(new[] { "BloodSample+16", "BloodSample+8", "BloodSample+16" }, paid);
                Assert.Equal(40, IdleFormula.GetGranted(ResourceType.BloodSample));
                Assert.Equal(TimeSpan.FromHours(6), IdleFormula.GetSessionElapsed());

                // A clock set back restarts the session; without a slot nothing is paid.
                Tick(0);
                Assert.Equal(TimeSpan.Zero, IdleFormula.GetSessionElapsed());
                IdleFormula.ResetSession();
                IdleFormula.ClearRewardTarget();
                Tick(3600);
                Assert.Equal(3, paid.Count);
            }
            finally
            {
                (IdleFormula.Clock, IdleFormula.GrantFunc) = (previousClock, previousGrant);
                IdleFormula.ClearRewardTarget();
                IdleFormula.Profile = null;
            }
        }
    }
}
