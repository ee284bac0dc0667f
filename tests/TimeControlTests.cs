/*
 * Exercises the time-control service on two named domains. A base scale and scale modifiers
 * multiply, and each change lerps over its duration as Tick advances. A released modifier fades
 * back out, and nested freezes hold a domain at zero until the last one goes. ResetAll drops a
 * held freeze and a modifier.
 */
using System.Collections.Generic;
using TelnoLio.Timing;
using Xunit;

namespace Tests
{
    // The service behind POBTimeSystem's domain speeds, freezes and lerps.
    public class TimeControlTests
    {
        private static readonly TimeDomainId World = new TimeDomainId("World");
        private static readonly TimeDomainId Ui = new TimeDomainId("UI");

        [Fact]
        public void ModifiersMultiplyWithTheBaseAndFadeOutOverTheirRelease()
        {
            var time = new TimeControlService();
            var changes = new List<float>();
            time.DomainScaleChanged += (id, scale) => { if (id.Equals(World)) changes.Add(scale); };

            time.SetBaseScale(World, 0.5f, 0f);
            var slow = time.SetScaleModifier(this, World, 0.5f, 0f, 0f, "slow");
            time.SetScaleModifier(this, World, 2f, 1f, 0f, "haste");
            // 0.5 base × 0.5 slow × 1 is 0.25, because haste starts at 1 and lerps to 2 over one
            // second.
            Assert.Equal(0.25f, time.GetScale(World), 4);
            time.Tick(0.5f);
            // Halfway through, haste is at 1.5: 0.5 × 0.5 × 1.5 = 0.375.
            Assert.Equal(0.375f, time.GetScale(World), 4);
            time.Tick(0.5f);
            Assert.Equal(0.5f, time.GetScale(World), 4);
            Assert.Equal(1f, time.GetScale(Ui));

            // Slow lerps from 0.5 back to 1 over a second, so the scale runs 0.5 × 0.75 × 2 =
            // 0.75, then 1.
            slow.Release(1f);
            time.Tick(0.5f);
            Assert.Equal(0.75f, time.GetScale(World), 4);
            time.Tick(0.5f);
            Assert.Equal(1f, time.GetScale(World), 4);
            // One event per change of the product. Setting haste adds none, since at its start the
            // scale stays 0.25.
            Assert.Equal(new[] { 0.5f, 0.25f, 0.375f, 0.5f, 0.75f, 1f }, changes);
        }

        [Fact]
        public void NestedFreezesHoldTheDomainUntilTheLastIsReleasedThenTheBaseLerps()
        {
            var time = new TimeControlService();
            var outer = time.Freeze(new object(), World, 0f, 0f, "outer");
            var inner = time.Freeze(new object(), World, 0f, 0f, "inner");
            // A base set under a freeze does not show until the freezes are gone.
            time.SetBaseScale(World, 0.2f, 0f);
            Assert.Equal(0f, time.GetScale(World));

            inner.Release(0f);
            Assert.True(inner.IsReleased);
            Assert.Equal(0f, time.GetScale(World));
            outer.Release(0f);
            Assert.Equal(0.2f, time.GetScale(World), 4);

            time.SetBaseScale(World, 1f, 2f);
            time.Tick(1f);
            // The base lerps from 0.2 to 1 over 2 seconds, so one second in it is 0.6. The
            // 5-second tick stops at 1.
            Assert.Equal(0.6f, time.GetScale(World), 4);
            time.Tick(5f);
            Assert.Equal(1f, time.GetScale(World), 4);

            time.Freeze(this, World, 0f, 0f, "held");
            time.SetScaleModifier(this, Ui, 3f, 0f, 0f, "fast");
            time.ResetAll();
            Assert.Equal(1f, time.GetScale(World));
            Assert.Equal(1f, time.GetScale(Ui));
        }
    }
}
