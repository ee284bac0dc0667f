/*
 * Tests two effect paths under the simulated engine loop: console commands that set the screen cut
 * and shatter shader globals, and the particle limiter's per-key throttle for the player's card
 * effects. EngineLoop, and in the second test ParticleLimiter, is reset before and after each test
 * because both hold static state that would carry into other tests. The screen test puts a Blit
 * feature and a slash material into the loaded asset set with DialogueTests.Set, which returns its
 * target so calls nest, and clears both fields afterwards.
 */
using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The particle limiter the projectile and ability effects ask before they play a card's particles; the screen effects.
    public class EffectsTests
    {
        /// <summary>
        /// Puts the Core on a child object under a parent that carries the given name, so each
        /// entity gets its own small hierarchy.
        /// </summary>
        private static Core Entity(string name)
        {
            var body = new GameObject("Core");
            body.transform.SetParent(new GameObject(name).transform);
            return body.AddComponent<Core>();
        }

        [Fact]
        public void ScreenCutAndShatterScreenFromTheConsoleSetTheEffectValuesTheirArgumentsGive()
        {
            EngineLoop.Reset();
            // The scene gets a camera tagged MainCamera and an EffectManager before any console
            // command runs.
            new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            new GameObject("Effects").AddComponent<EffectManager>();
            var feature = ScriptableObject.CreateInstance<Blit>();
            var slash = new Material(Shader.Find("Hidden/POB/ScreenShatterSlash"));
            // The returned asset set is kept so the finally block can clear the same two fields.
            var assets = Set(Set(ConfigLoadSingleton<LoadAssets>.Current, "ScreenShatterFeature", feature), "ScreenShatterSlashMaterial", slash);
            try
            {
                // A cut of strength 0.8 over 1.2 s, played a quarter second after the command: halfway through it.
                Start.Program.Execute("ScreenCut 30 1.2 0.8");
                // 0.85 s of engine time puts the cut 0.6 s in, and 0.6 / 1.2 = 0.5 of its length,
                // hence the 0.4 to 0.6 range on progress below.
                EngineLoop.Run(0.85f);
                // The cut must point the feature's blit at the slash material and select that
                // material's ScreenFracture pass.
                Assert.Equal((slash, slash.FindPass("ScreenFracture")), (feature.settings.blitMaterial, feature.settings.blitMaterialPassIndex));
                Assert.Equal(0.8f, Shader.GetGlobalFloat(ShaderID.ShatterAmount));
                Assert.InRange(Shader.GetGlobalFloat(ScreenFractureSettings.ProgressId), 0.4f, 0.6f);
                // At 1.85 s the cut is 1.6 s in, past its 1.2 s length, so the shatter amount must
                // be back at 0.
                EngineLoop.Run(1f);
                Assert.Equal(0f, Shader.GetGlobalFloat(ShaderID.ShatterAmount));

                // The legacy shatter: up to 1 in 0.08 s, then chunks fall at 0.02 of the shatter as both fade over 1 s.
                Start.Program.Execute("ShatterScreen 1 0.02 1");
                EngineLoop.Run(0.85f);
                Assert.InRange(Shader.GetGlobalFloat(ShaderID.ShatterAmount), 0.1f, 0.9f);
                // The fall speed is compared as a ratio to the shatter amount, to four places, so
                // any point in the shared fade gives 0.02.
                Assert.Equal(0.02f, Shader.GetGlobalFloat(ShaderID.ChunkFallSpeed) / Shader.GetGlobalFloat(ShaderID.ShatterAmount), 4);
            }
            finally
            {
                // Clearing both fields keeps this test's feature and material out of later tests.
                Set(Set(assets, "ScreenShatterFeature", null), "ScreenShatterSlashMaterial", null);
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void ThePlayersCardParticlesAreThrottledPerKeyAndBlockedWhenEffectsAreOff()
        {
            EngineLoop.Reset();
            ParticleLimiter.Reset();
            ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
            // Writes 0.5 s into the throttle interval through its property's backing field, since
            // the property has no public setter.
            Set(ScriptableObject.CreateInstance<EffectsConfig>(), "<ParticleThrottleInterval>k__BackingField", 0.5f).InitializeCurrent();
            var (hero, slime) = (Entity("Hero"), Entity("Slime"));
            // Only the hero is made a player; the slime keeps its default type.
            hero.SetEntityType(EntityType.Player, null, false);
            var card = ScriptableObject.CreateInstance<CardDataSO>();
            try
            {
                Assert.True(ParticleLimiter.ShouldPlay(hero, card, "spark"));
                // A second play of the same card and key inside 0.5 s is refused, while the new
                // key "flame" below gets its own first turn.
                Assert.False(ParticleLimiter.ShouldPlay(hero, card, "spark"));
                Assert.True(ParticleLimiter.ShouldPlay(hero, card, "flame"));
                // Only the player's card effects are limited.
                Assert.True(ParticleLimiter.ShouldPlay(hero, "weapon", "spark"));
                Assert.True(ParticleLimiter.ShouldPlay(slime, card, "spark"));
                EngineLoop.Run(0.3f);
                // 0.3 s after the first spark is still inside the 0.5 s window.
                Assert.False(ParticleLimiter.ShouldPlay(hero, card, "spark"));
                EngineLoop.Run(0.3f);
                // 0.6 s after the first spark the window has passed, so this play is allowed.
                Assert.True(ParticleLimiter.ShouldPlay(hero, card, "spark"));

                // With effects turned down to nothing they are blocked without using up the key's turn.
                SettingPanel.VFXIntensity = 0f;
                // Another 0.6 s passes the throttle window again, so the refusal just below can
                // only come from the zero intensity.
                EngineLoop.Run(0.6f);
                Assert.False(ParticleLimiter.ShouldPlay(hero, card, "spark"));
                Assert.True(ParticleLimiter.ShouldPlay(slime, card, "spark"));
                Assert.True(ParticleLimiter.ShouldPlay(hero, card, "spark", ignoreVFXIntensity: true));
            }
            finally
            {
                // VFXIntensity is a static setting, so it is put back to 1 for other tests.
                SettingPanel.VFXIntensity = 1f;
                ParticleLimiter.Reset();
                EngineLoop.Reset();
            }
        }
    }
}
