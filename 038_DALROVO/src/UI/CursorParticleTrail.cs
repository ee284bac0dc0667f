/*
 * Draws a short-lived particle trail that follows the mouse on its own screen-space overlay
 * canvas. Play checks the profile, builds the overlay and a fixed pool of image particles once,
 * and enables the component. Stop hides everything and disables it. Each LateUpdate first advances
 * live particles on unscaled time. Then, if the application is focused and the pointer is inside
 * the screen, it counts down a cooldown and emits one particle at the cursor. Emit reuses pool
 * slots in ring order, overwriting the oldest, and all of its randomness comes from a private
 * xorshift generator.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO.UI
{
    /// <summary>
    /// 全局鼠标粒子覆盖层。在 LateUpdate 中读取当前鼠标屏幕位置，并在独立的 Overlay Canvas 上生成粒子。
    /// </summary>
    [DisallowMultipleComponent]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public sealed class CursorParticleTrail : MonoBehaviour
    {
        /// <summary>
        /// This caps how many particles can be alive at once. The 25th emit reuses slot 0 even if
        /// that particle has not expired yet.
        /// </summary>
        private const int PoolSize = 24;
        /// <summary>
        /// A high sorting order makes the overlay draw above screen-space canvases that have lower
        /// orders.
        /// </summary>
        private const int OverlaySortingOrder = 32000;

        /// <summary>
        /// Holds the simulated state of one particle beside the UI objects that show it. Position
        /// and Rotation are integrated here and copied to the RectTransform every frame.
        /// </summary>
        private sealed class ParticleView
        {
            internal readonly RectTransform Rect;
            internal readonly Image Image;
            internal Vector2 Position;
            internal Vector2 Velocity;
            internal Color Color;
            internal float Gravity;
            internal float Drift;
            internal float Phase;
            internal float Age;
            internal float Lifetime;
            internal float StartSize;
            internal float EndSize;
            internal float HeightMultiplier;
            internal float Rotation;
            internal float RotationSpeed;
            internal float FadeInFraction;

            internal ParticleView(RectTransform rect, Image image)
            {
                Rect = rect;
                Image = image;
            }
        }

        /// <summary>
        /// The slots stay null until EnsureOverlay fills them, which is why ClearParticles and
        /// UpdateParticles check for null.
        /// </summary>
        private readonly ParticleView[] particles = new ParticleView[PoolSize];
        private Canvas overlayCanvas;
        private RectTransform overlayRect;
        private CursorParticleProfile particleProfile;
        /// <summary>
        /// The ring cursor for Emit; it wraps from 23 back to 0.
        /// </summary>
        private int nextParticleIndex;
        /// <summary>
        /// Seconds left until the next emit; zero means emit on the next eligible frame.
        /// </summary>
        private float spawnCooldown;
        /// <summary>
        /// Play and Stop never reset this seed, so the random sequence continues across sessions.
        /// </summary>
        private uint randomState = 0x9E3779B9u;

        /// <summary>
        /// A null or disabled profile is routed to Stop, so callers can use Play alone to turn the
        /// trail off. Otherwise it clears any old particles and zeroes the cooldown, so the first
        /// new particle appears on the next eligible frame.
        /// </summary>
        internal void Play(CursorParticleProfile profile)
        {
            if (profile == null || !profile.Enabled)
            {
                Stop();
                return;
            }
            EnsureOverlay();
            // Needed because Stop disables the component, and a disabled component gets no
            // LateUpdate calls.
            enabled = true;
            particleProfile = profile;
            spawnCooldown = 0f;
            ClearParticles();
            overlayCanvas.gameObject.SetActive(true);
        }

        /// <summary>
        /// Can run before EnsureOverlay has ever been called: the canvas check here and the null
        /// check in ClearParticles cover that case.
        /// </summary>
        internal void Stop()
        {
            particleProfile = null;
            spawnCooldown = 0f;
            ClearParticles();
            if (overlayCanvas)
                overlayCanvas.gameObject.SetActive(false);
            enabled = false;
        }

        private void LateUpdate()
        {
            if (particleProfile == null || !particleProfile.Enabled || !overlayCanvas)
                return;

            // Unscaled time keeps the trail moving while Time.timeScale is 0.
            float deltaTime = Time.unscaledDeltaTime;
            // Runs before the focus and bounds checks, so existing particles keep aging and fading
            // out even on frames that emit nothing.
            UpdateParticles(deltaTime);

            Mouse mouse = Mouse.current;
            if (!Application.isFocused || mouse == null)
                return;
            Vector2 screenPoint = mouse.position.ReadValue();
            // Compares in screen pixels, so a pointer outside the game window produces no
            // particles.
            if (screenPoint.x < 0f || screenPoint.x > Screen.width ||
                screenPoint.y < 0f || screenPoint.y > Screen.height)
                return;
            // The cooldown counts down only while the pointer can emit. It is reset rather than
            // accumulated, so at most one particle is emitted per frame. For example, a
            // SpawnInterval of 0.1 at 60 fps gives about one particle every six frames.
            spawnCooldown -= deltaTime;
            if (spawnCooldown > 0f)
                return;

            // Converts the physical screen point into the overlay RectTransform's local space.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    overlayRect,
                    screenPoint,
                    null,
                    out Vector2 localCursorPosition))
                return;

            Emit(localCursorPosition, particleProfile);
            spawnCooldown = particleProfile.SpawnInterval;
        }

        /// <summary>
        /// Builds the overlay only once and parents it to this object. Later Play calls reuse it.
        /// </summary>
        private void EnsureOverlay()
        {
            if (overlayCanvas)
                return;

            var overlay = new GameObject(
                "CursorParticleOverlay",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasGroup));
            overlay.transform.SetParent(transform, false);
            overlayRect = (RectTransform)overlay.transform;
            overlayCanvas = overlay.GetComponent<Canvas>();
            overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            overlayCanvas.sortingOrder = OverlaySortingOrder;

            CanvasGroup group = overlay.GetComponent<CanvasGroup>();
            // Together with raycastTarget being false on each image, this keeps the particles from
            // intercepting clicks.
            group.blocksRaycasts = false;
            group.interactable = false;

            for (int index = 0; index < particles.Length; index++)
            {
                var particle = new GameObject(
                    $"CursorParticle_{index}",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image));
                particle.transform.SetParent(overlayRect, false);
                var rect = (RectTransform)particle.transform;
                // With centred anchors and pivot, anchoredPosition lines up with the overlay's
                // local coordinates, which is the space that Emit receives the cursor point in.
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                var image = particle.GetComponent<Image>();
                image.raycastTarget = false;
                // Image.enabled also serves as the alive flag that UpdateParticles and Emit rely
                // on.
                image.enabled = false;
                particles[index] = new ParticleView(rect, image);
            }
        }

        /// <summary>
        /// Each call uses 10 draws from Next01. Every randomised value is a Lerp between profile
        /// bounds.
        /// </summary>
        private void Emit(Vector2 cursorPosition, CursorParticleProfile profile)
        {
            ParticleView particle = particles[nextParticleIndex];
            nextParticleIndex = (nextParticleIndex + 1) % particles.Length;

            float size = Mathf.Lerp(profile.MinSize, profile.MaxSize, Next01());
            particle.Position = cursorPosition + profile.Offset + new Vector2(
                Mathf.Lerp(-profile.Jitter, profile.Jitter, Next01()),
                Mathf.Lerp(-profile.Jitter, profile.Jitter, Next01()));
            particle.Velocity = new Vector2(
                Mathf.Lerp(profile.MinVelocity.x, profile.MaxVelocity.x, Next01()),
                Mathf.Lerp(profile.MinVelocity.y, profile.MaxVelocity.y, Next01()));
            particle.Gravity = profile.Gravity;
            particle.Drift = profile.Drift;
            particle.Phase = Next01() * Mathf.PI * 2f;
            particle.Age = 0f;
            // Each lifetime varies by ±15%: a profile Lifetime of 0.5 gives between 0.425 and
            // 0.575 seconds.
            particle.Lifetime = profile.Lifetime * Mathf.Lerp(0.85f, 1.15f, Next01());
            particle.StartSize = size;
            // Size shrinks linearly over the lifetime. With size 3 and a multiplier of 0.2, a
            // particle ends at 0.6.
            particle.EndSize = size * profile.EndSizeMultiplier;
            particle.HeightMultiplier = profile.HeightMultiplier;
            particle.Color = Color.Lerp(profile.PrimaryColor, profile.SecondaryColor, Next01());
            particle.Rotation = profile.StartRotation
                + Mathf.Lerp(-profile.RotationJitter, profile.RotationJitter, Next01());
            particle.RotationSpeed = Mathf.Lerp(
                -profile.MaxRotationSpeed,
                profile.MaxRotationSpeed,
                Next01());
            particle.FadeInFraction = profile.FadeInFraction;

            particle.Image.enabled = true;
            particle.Rect.anchoredPosition = particle.Position;
            particle.Rect.sizeDelta = new Vector2(size, size * particle.HeightMultiplier);
            particle.Rect.localRotation = Quaternion.Euler(0f, 0f, particle.Rotation);
            Color initialColor = particle.Color;
            // The particle starts fully transparent so it does not flash before the fade-in.
            // UpdateParticles sets the real alpha on the next frame.
            initialColor.a = 0f;
            particle.Image.color = initialColor;
        }

        private void UpdateParticles(float deltaTime)
        {
            for (int index = 0; index < particles.Length; index++)
            {
                ParticleView particle = particles[index];
                if (particle == null || !particle.Image.enabled)
                    continue;
                particle.Age += deltaTime;
                // An expired particle is hidden and so becomes free. Its slot is reclaimed only
                // when the ring cursor reaches it.
                if (particle.Age >= particle.Lifetime)
                {
                    particle.Image.enabled = false;
                    continue;
                }

                // t runs from 0 toward 1 across the particle's lifetime.
                float t = particle.Age / particle.Lifetime;
                // Velocity is updated before position, so gravity affects this frame's step. UI y
                // points up, so a negative Gravity makes particles fall.
                particle.Velocity.y += particle.Gravity * deltaTime;
                particle.Position += particle.Velocity * deltaTime;
                // The sine completes one cycle per lifetime, and the random Phase keeps particles
                // out of sync. Drift sets the amplitude of the horizontal speed.
                particle.Position.x += Mathf.Sin(t * Mathf.PI * 2f + particle.Phase)
                    * particle.Drift * deltaTime;
                particle.Rotation += particle.RotationSpeed * deltaTime;

                float size = Mathf.Lerp(particle.StartSize, particle.EndSize, t);
                // Zero is special-cased to avoid dividing by zero. With 0.12, the particle is
                // fully opaque from t = 0.12 onward, because SmoothStep clamps its input.
                float fadeIn = particle.FadeInFraction <= 0f
                    ? 1f
                    : Mathf.SmoothStep(0f, 1f, t / particle.FadeInFraction);
                // Stays at 1 until t = 0.25, then eases to 0 at t = 1. For example, at t = 0.625
                // the InverseLerp gives 0.5, SmoothStep gives 0.5, and fadeOut is 0.5.
                float fadeOut = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, t));
                Color color = particle.Color;
                color.a *= fadeIn * fadeOut;

                particle.Rect.anchoredPosition = particle.Position;
                particle.Rect.sizeDelta = new Vector2(size, size * particle.HeightMultiplier);
                particle.Rect.localRotation = Quaternion.Euler(0f, 0f, particle.Rotation);
                particle.Image.color = color;
            }
        }

        /// <summary>
        /// Resetting the ring cursor makes the next emit start at slot 0.
        /// </summary>
        private void ClearParticles()
        {
            for (int index = 0; index < particles.Length; index++)
            {
                if (particles[index] != null)
                    particles[index].Image.enabled = false;
            }
            nextParticleIndex = 0;
        }

        /// <summary>
        /// Returns a value from 0 to 1 inclusive. An xorshift state that starts nonzero never
        /// becomes zero.
        /// </summary>
        private float Next01()
        {
            // XORShift 使用固定的初始状态；不消耗 UnityEngine.Random 或 C# Random，
            // 因此粒子视觉抖动不会改变或依赖任何游戏逻辑的随机序列。
            randomState ^= randomState << 13;
            randomState ^= randomState >> 17;
            randomState ^= randomState << 5;
            // The low 24 bits are divided by 2^24 − 1, and every such value is exactly
            // representable as a float.
            return (randomState & 0x00FFFFFFu) / 16777215f;
        }
    }
}
