using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.TCE;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The TCE bridge: a core's own domain time, read as the TCE clock and actor, and what is left once the core is gone.
    public class TceTests
    {
        [Fact]
        public void TheClockAndActorFollowTheCoresDomainTimeAndReadZeroOnceItIsGone()
        {
            EngineLoop.Reset();
            ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
            var core = new GameObject("Core").AddComponent<Core>();
            var (clock, actor) = (new PobTceClock(core), new PobTceActor(core));
            core.SetLocalTimeScaleModifier(this, 0.5f);
            for (var i = 0; i < 10; i++)
            {
                EngineLoop.Tick();
                core.LogicUpdate();
            }

            Assert.True(actor.IsAlive);
            Assert.Equal(Time.deltaTime * 5f, clock.Now, 4);
            Assert.Equal(clock.Now, actor.DomainTime);
            Object.Destroy(core.gameObject);
            EngineLoop.Tick();
            Assert.False(actor.IsAlive);
            Assert.Equal(0f, clock.Now);
            Assert.Equal(0f, actor.DomainTime);
            Assert.Equal(0f, new PobTceClock(null).Now);
        }
    }
}
