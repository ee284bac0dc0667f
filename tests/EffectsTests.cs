using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The particle limiter the projectile and ability effects ask before they play a card's particles.
    public class EffectsTests
    {
        private static Core Entity(string name)
        {
            var body = new GameObject("Core");
            body.transform.SetParent(new GameObject(name).transform);
            return body.AddComponent<Core>();
        }

        [Fact]
        public void ThePlayersCardParticlesAreThrottledPerKeyAndBlockedWhenEffectsAreOff()
        {
            EngineLoop.Reset();
            ParticleLimiter.Reset();
            ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
            Set(ScriptableObject.CreateInstance<EffectsConfig>(), "<ParticleThrottleInterval>k__BackingField", 0.5f).InitializeCurrent();
            var (hero, slime) = (Entity("Hero"), Entity("Slime"));
            hero.SetEntityType(EntityType.Player, null, false);
            var card = ScriptableObject.CreateInstance<CardDataSO>();
            try
            {
                Assert.True(ParticleLimiter.ShouldPlay(hero, card, "spark"));
                Assert.False(ParticleLimiter.ShouldPlay(hero, card, "spark"));
                Assert.True(ParticleLimiter.ShouldPlay(hero, card, "flame"));
                // Only the player's card effects are limited.
                Assert.True(ParticleLimiter.ShouldPlay(hero, "weapon", "spark"));
                Assert.True(ParticleLimiter.ShouldPlay(slime, card, "spark"));
                EngineLoop.Run(0.3f);
                Assert.False(ParticleLimiter.ShouldPlay(hero, card, "spark"));
                EngineLoop.Run(0.3f);
                Assert.True(ParticleLimiter.ShouldPlay(hero, card, "spark"));

                // With effects turned down to nothing they are blocked without using up the key's turn.
                SettingPanel.VFXIntensity = 0f;
                EngineLoop.Run(0.6f);
                Assert.False(ParticleLimiter.ShouldPlay(hero, card, "spark"));
                Assert.True(ParticleLimiter.ShouldPlay(slime, card, "spark"));
                Assert.True(ParticleLimiter.ShouldPlay(hero, card, "spark", ignoreVFXIntensity: true));
            }
            finally
            {
                SettingPanel.VFXIntensity = 1f;
                ParticleLimiter.Reset();
                EngineLoop.Reset();
            }
        }
    }
}
