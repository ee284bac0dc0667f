/*
 * Spawns after-image ghosts of a sprite-rendered Core through the TCE presentation player, using
 * EffectsConfig for tint, offset, duration and easing, and the EntityAfterImage prefab for
 * material and sorting. TrySpawnEntityAfterImage checks config, prefab renderer and core, captures
 * a snapshot via POBTcePresentationSource, builds playback settings, and plays them against a
 * clock that runs at the core's time-domain speed. Each played handle is kept in a static list
 * with an end time in domain time. The list is pruned whenever a new ghost registers and emptied
 * by ClearEntityAfterImagePresentations. POBTceClock separately exposes an IGameplayClock as a TCE
 * clock.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using DG.Tweening;
using TelnoLio.TCE;
using TelnoLio.TCE.Presentation;
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Adapts POB domain clocks to TCE without exposing engine Time as simulation time.
    /// </summary>
    public sealed class POBTceClock : ITceClock
    {
        private readonly IGameplayClock clock;

        public POBTceClock(IGameplayClock clock)
        {
            // A null clock falls back to GameplayClock.Realtime, so Now can always be read.
            this.clock = clock ?? GameplayClock.Realtime;
        }

        public float Now => clock.Now;
    }

    /// <summary>
    /// POB-owned visual composition for optional TCE presentations.
    /// </summary>
    public static class POBTcePresentationServices
    {
        /// <summary>
        /// Number of curve segments; CreateAlphaEase produces 17 keys at t = 0, 1/16, …, 1.
        /// </summary>
        private const int AlphaEaseSampleCount = 16;
        private const string BaseColorPropertyName = "_BaseColor";
        private const string MainTexPropertyName = "_MainTex";

        /// <summary>
        /// Static and shared by every core, so one Clear call disposes the ghosts of all entities.
        /// </summary>
        private static readonly List<ActiveEntityAfterImagePresentation> activeEntityAfterImagePresentations =
            new List<ActiveEntityAfterImagePresentation>();

        private readonly struct ActiveEntityAfterImagePresentation
        {
            public ActiveEntityAfterImagePresentation(
                TcePresentationHandle handle,
                TimeDomain domain,
                float endDomainTime)
            {
                Handle = handle;
                Domain = domain;
                EndDomainTime = endDomainTime;
            }

            public TcePresentationHandle Handle { get; }

            public TimeDomain Domain { get; }

            public float EndDomainTime { get; }
        }

        /// <summary>
        /// Local presentation time that starts at 0 and advances only by engine time scaled by the
        /// domain's speed, so a ghost stalls while its domain is paused.
        /// </summary>
        private sealed class EntityAfterImagePresentationClock : ITceClock
        {
            private readonly TimeDomain domain;
            private float now;
            private float lastTime;

            public EntityAfterImagePresentationClock(TimeDomain domain)
            {
                this.domain = domain;
                lastTime = Time.time;
            }

            public float Now
            {
                get
                {
                    // Time advances only when Now is read, using the engine time elapsed since the
                    // previous read and the speed sampled at that moment. For example, 0.1 s of
                    // engine time at domain speed 0.5 adds 0.05. The clamp keeps the clock from
                    // stepping backwards.
                    var engineDelta = Mathf.Max(0f, Time.time - lastTime);
                    lastTime = Time.time;
                    now += engineDelta * ResolveDomainSpeed();
                    return now;
                }
            }

            private float ResolveDomainSpeed()
            {
                // With no time system the speed is 1; a negative domain speed is clamped to 0,
                // which freezes the clock.
                return PersistentSingleton<POBTimeSystem>.Instance != null
                    ? Mathf.Max(0f, PersistentSingleton<POBTimeSystem>.Instance.GetDomainSpeed(domain))
                    : 1f;
            }
        }

        public static bool TrySpawnEntityAfterImage(Core core, float durationOverride = 0f)
        {
            // Outside play mode, or without a core or effects config, nothing is spawned.
            if (!Application.isPlaying || !core || ConfigInitSingleton<EffectsConfig>.Current == null)
                return false;
            if (!TryResolveEntityAfterImageRenderer(out var afterImageRenderer))
                return false;
            // Requires the core to render through a SpriteRenderer and the prefab's material to
            // expose BaseColor, because the tint is written through that property.
            if (!CanPreserveEntityAfterImagePresentation(core, afterImageRenderer))
                return false;

            var effects = ConfigInitSingleton<EffectsConfig>.Current;
            var request = new TceVisualSnapshotRequest(
                effects.OffSet,
                Vector3.right,
                true);
            var source = new POBTcePresentationSource(core, afterImageRenderer.gameObject.layer);
            if (!source.TryCaptureSnapshot(request, out var snapshot))
                return false;

            // Only sprite snapshots are played; a mesh snapshot is disposed before returning false
            // so its resources are not held.
            if (snapshot is TceMeshSnapshot)
            {
                snapshot.Dispose();
                return false;
            }

            // Any positive override replaces DecayDuration; 0 or a negative value keeps the config
            // value. The fade starts immediately and spans the whole duration.
            var duration = durationOverride > 0f ? durationOverride : effects.DecayDuration;
            var settings = new TcePresentationPlaybackSettings
            {
                Style = TcePresentationStyle.GhostLegacy,
                Tint = effects.AfterImageStartColor,
                Duration = duration,
                FadeDelay = 0f,
                FadeDuration = duration,
                AlphaEase = CreateAlphaEase(effects.AfterImageEase),
                MaterialOverride = afterImageRenderer.sharedMaterial,
                TintPropertyName = BaseColorPropertyName,
                MainTexturePropertyName = MainTexPropertyName,
                ApplySpriteRendererColor = false,
                FadeTintRgbWithAlpha = true,
                OverrideSorting = true,
                SortingLayerId = afterImageRenderer.sortingLayerID,
                SortingOrder = afterImageRenderer.sortingOrder,
                Offset = effects.OffSet,
                Direction = Vector3.right,
                CopyMainTexture = true
            };
            // The clock follows the core's own domain, so slowing that domain also slows the
            // ghost's fade.
            var clock = new EntityAfterImagePresentationClock(core.Domain);
            var player = new TcePresentationPlayer();
            var handle = player.Play(snapshot, settings, clock);
            RegisterEntityAfterImagePresentation(handle, core.Domain, duration);
            return true;
        }

        public static void ClearEntityAfterImagePresentations()
        {
            // Disposes every tracked handle, whether or not it has expired.
            for (var i = 0; i < activeEntityAfterImagePresentations.Count; i++)
            {
                var active = activeEntityAfterImagePresentations[i];
                active.Handle?.Dispose();
            }
            activeEntityAfterImagePresentations.Clear();
        }

        private static void RegisterEntityAfterImagePresentation(
            TcePresentationHandle handle,
            TimeDomain domain,
            float duration)
        {
            // Pruning runs before the handle check, so even a rejected registration clears out
            // expired entries.
            PruneCompletedEntityAfterImagePresentations();
            if (handle == null || handle.IsDisposed)
                return;

            // Keep a stable absolute target time.
            var endDomainTime = ResolveDomainTime(domain) + Mathf.Max(0.01f, duration);
            activeEntityAfterImagePresentations.Add(
                new ActiveEntityAfterImagePresentation(handle, domain, endDomainTime));
        }

        private static void PruneCompletedEntityAfterImagePresentations()
        {
            for (var i = activeEntityAfterImagePresentations.Count - 1; i >= 0; i--)
            {
                var active = activeEntityAfterImagePresentations[i];
                // An entry is finished when its handle is gone or disposed, or when its domain
                // time has reached the stored end time.
                var completed = active.Handle == null ||
                    active.Handle.IsDisposed ||
                    ResolveDomainTime(active.Domain) >= active.EndDomainTime;
                if (!completed)
                    continue;

                active.Handle?.Dispose();
                activeEntityAfterImagePresentations.RemoveAt(i);
            }
        }

        private static float ResolveDomainTime(TimeDomain domain)
        {
            // Returns 0 when no time system exists, and an end time is always at least 0.01 above
            // that, so entries registered without one never reach their end time and are removed
            // only when their handle is disposed or on Clear.
            return PersistentSingleton<POBTimeSystem>.Instance != null
                ? PersistentSingleton<POBTimeSystem>.Instance.GetDomainTime(domain)
                : 0f;
        }

        private static bool CanPreserveEntityAfterImagePresentation(Core core, SpriteRenderer afterImageRenderer)
        {
            return core &&
                core.RootRenderer is SpriteRenderer &&
                afterImageRenderer &&
                afterImageRenderer.sharedMaterial &&
                afterImageRenderer.sharedMaterial.HasProperty(ShaderID.BaseColor);
        }

        /// <summary>
        /// Fails when the prefab config, the EntityAfterImage prefab or its SpriteRenderer is
        /// missing; the implicit bool conversion treats a destroyed component as missing.
        /// </summary>
        private static bool TryResolveEntityAfterImageRenderer(out SpriteRenderer renderer)
        {
            renderer = null;
            var prefabConfig = POBAssets.PrefabConfig;
            var afterImage = prefabConfig ? prefabConfig.EntityAfterImage : null;
            if (!afterImage)
                return false;

            renderer = afterImage.GetComponent<SpriteRenderer>();
            return renderer;
        }

        private static AnimationCurve CreateAlphaEase(Ease ease)
        {
            // Ease.Unset is treated as Linear.
            var resolvedEase = ease == Ease.Unset ? Ease.Linear : ease;
            var keyframes = new Keyframe[AlphaEaseSampleCount + 1];
            for (var i = 0; i < keyframes.Length; i++)
            {
                var time = i / (float)AlphaEaseSampleCount;
                // Samples the DOTween ease from 1 down to 0, so alpha starts opaque. For Linear, t
                // = 0.5 gives 0.5; the clamp trims eases that overshoot outside [0, 1].
                var response = DOVirtual.EasedValue(1f, 0f, time, resolvedEase);
                keyframes[i] = new Keyframe(time, Mathf.Clamp01(response));
            }

            var curve = new AnimationCurve(keyframes);
            // Smooths the tangents so the curve does not kink between the sampled keys.
            for (var i = 0; i < curve.length; i++)
                curve.SmoothTangents(i, 0f);
            return curve;
        }

        public static bool TryPlaySoulGhost(
            GameObject target,
            Vector3 slashDirection,
            int facingDirection,
            Material material,
            Color tint,
            float duration,
            bool copyMainTexture,
            bool spawnAnchoredSoul,
            bool spawnFlyingShard,
            Vector3 initialOffset,
            float zOffset,
            float slashDistance,
            float floatUpDistance)
        {
            if (!Application.isPlaying || !target || !material)
                return false;

            return CanPreserveSoulGhostPresentation(
                slashDirection,
                facingDirection,
                tint,
                duration,
                copyMainTexture,
                spawnAnchoredSoul,
                spawnFlyingShard,
                initialOffset,
                zOffset,
                slashDistance,
                floatUpDistance);
        }

        private static bool CanPreserveSoulGhostPresentation(
            Vector3 slashDirection,
            int facingDirection,
            Color tint,
            float duration,
            bool copyMainTexture,
            bool spawnAnchoredSoul,
            bool spawnFlyingShard,
            Vector3 initialOffset,
            float zOffset,
            float slashDistance,
            float floatUpDistance)
        {
            return false;
        }
    }
}
