/*
 * Checks the static event bus: each event class passes itself as the base's first type argument,
 * so each class keeps its own registrations. Subject events deliver a trigger only to listeners
 * registered for the same subject, func events return the registered handler's value or null, and
 * LoadGameEvent counts its triggers. Registration goes through static members that outlast a test,
 * so each test unregisters what it registered.
 */
using System.Collections.Generic;
using DALROVO;
using Xunit;

namespace Tests
{
    public class EventBusTests
    {
        /// <summary>
        /// After the self type come the subject type and then the argument types; for the func
        /// events the last type is the answer, so AskScaled takes a float and returns a float.
        /// </summary>
        private sealed class Ping : BaseEvent<Ping> { }
        private sealed class Hit : SubjectEvent<Hit, int, float> { }
        private sealed class Died : SubjectEvent<Died, object> { }
        private sealed class AskHealth : SubjectFuncEvent<AskHealth, int, float> { }
        private sealed class AskScaled : SubjectFuncEvent<AskScaled, int, float, float> { }

        [Fact]
        public void SubjectListenersHearOnlyTheirSubjectAndStopWhenUnregistered()
        {
            var heard = new List<string>();
            System.Action<float> one = v => heard.Add("1:" + v);
            System.Action<float> two = v => heard.Add("2:" + v);
            Hit.Register(1, one);
            Hit.Register(2, two);

            Hit.Trigger(1, 5f);
            // Subject 3 has no listener, so this trigger adds nothing to heard.
            Hit.Trigger(3, 9f);
            Assert.Equal(new[] { "1:5" }, heard);

            Hit.Unregister(1, one);
            Hit.Trigger(1, 6f);
            Hit.Trigger(2, 7f);
            Assert.Equal(new[] { "1:5", "2:7" }, heard);
            Hit.Unregister(2, two);

            // A reference subject is keyed by identity; the global (null subject) list is apart from it.
            var boss = new object();
            int bossDeaths = 0, globalPings = 0;
            System.Action onBoss = () => bossDeaths++;
            System.Action onPing = () => globalPings++;
            Died.Register(boss, onBoss);
            Ping.Register(onPing);
            // A different object of equal shape is not the boss, so only the next trigger counts a
            // death.
            Died.Trigger(new object());
            Died.Trigger(boss);
            Ping.Trigger();
            Assert.Equal(1, bossDeaths);
            Assert.Equal(1, globalPings);
            Died.Unregister(boss, onBoss);
            Ping.Unregister(onPing);
            Ping.Trigger();
            Assert.Equal(1, globalPings);
            // A null listener is refused with ArgumentNullException rather than stored.
            Assert.Throws<System.ArgumentNullException>(() => Ping.Register(null));
        }

        [Fact]
        public void FuncEventsAnswerForTheirSubjectOrNullWhenNobodyAnswers()
        {
            System.Func<float> health = () => 40f;
            System.Func<float, float> scaled = x => x * 3f;
            AskHealth.Register(7, health);
            AskScaled.Register(7, scaled);

            Assert.Equal(40f, AskHealth.Trigger(7));
            // With no handler for subject 8 the result is null, not 0, which tells an absent
            // answer apart from an answer of zero.
            Assert.Null(AskHealth.Trigger(8));
            // The subject-7 handler triples its argument: 2 × 3 = 6.
            Assert.Equal(6f, AskScaled.Trigger(7, 2f));

            AskHealth.Unregister(7, health);
            AskScaled.Unregister(7, scaled);
            Assert.Null(AskHealth.Trigger(7));
            Assert.Null(AskScaled.Trigger(7, 2f));
        }

        [Fact]
        public void LoadGameCountsItsTriggersSoALateListenerCanTellItMissedOne()
        {
            // The version is read first so the check is relative, since other code may already
            // have triggered this event.
            int before = LoadGameEvent.TriggerVersion, loads = 0;
            System.Action onLoad = () => loads++;
            LoadGameEvent.Register(onLoad);
            LoadGameEvent.Trigger();
            LoadGameEvent.Unregister(onLoad);
            Assert.Equal(1, loads);
            Assert.Equal(before + 1, LoadGameEvent.TriggerVersion);
        }
    }
}
