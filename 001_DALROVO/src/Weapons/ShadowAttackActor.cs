/*
 * Replays a recorded weapon attack as a tinted "shadow" copy that shows the attack's visuals and
 * deals its damage again. Play is the entry point. In play mode it runs PlayRoutine, which handles
 * the delay, the repeat count and interval, and the fade. It then waits for any lingering direct
 * hitboxes, which FixedUpdate drives through the shared continuousDirectReplays list, and finally
 * hands the actor to ShadowAttackReplayService. Visuals come from one of three sources: a drawn
 * mesh snapshot, a layered sprite animation sequence, or three static sprite layers. ResetForReuse
 * and OnDestroy release the tweens, the copied material and the owned mesh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Pool;

namespace DALROVO.Weapons
{
    /// <summary>
    /// The three layer renderers may be left unassigned; EnsureRenderers creates a child renderer
    /// for each missing one the first time visuals are applied.
    /// </summary>
    public class ShadowAttackActor : MonoBehaviour
    {
        /// <summary>
        /// The base layer sorts at the snapshot's order plus offset 0, the weapon layer at plus 1
        /// and the optional layer at plus 2, so they stack in that order.
        /// </summary>
        [field: SerializeField] public SpriteRenderer BaseLayer { get; private set; }
        [field: SerializeField] public SpriteRenderer WeaponLayer { get; private set; }
        [field: SerializeField] public SpriteRenderer OptionalLayer { get; private set; }
        /// <summary>
        /// Lingering direct hitboxes registered by BeginDirectReplay. FixedUpdate re-runs each one
        /// and removes it when it ends, and PlayRoutine does not return the actor until this list
        /// is empty.
        /// </summary>
        private readonly List<ContinuousDirectReplay> continuousDirectReplays = new();
        /// <summary>
        /// Tween whose update callback draws the mesh each frame; StopMeshSnapshot kills it.
        /// </summary>
        private Tween meshDrawTween;
        /// <summary>
        /// Per-replay copy of the snapshot's material, so tint and fade changes only affect this
        /// copy; StopMeshSnapshot destroys it.
        /// </summary>
        private Material meshMaterial;
        /// <summary>
        /// The snapshot's mesh, which this actor takes over: ReleaseTransientVisualState destroys
        /// it, while StopMeshSnapshot leaves it in place.
        /// </summary>
        private Mesh meshSnapshot;
        private Tween spriteFadeTween;

        /// <summary>
        /// Builds a bare actor with no layer renderers; they are added lazily by EnsureRenderers.
        /// </summary>
        public static ShadowAttackActor Create()
        {
            GameObject actorObject = new GameObject("ShadowAttackActor");
            return actorObject.AddComponent<ShadowAttackActor>();
        }

        /// <summary>
        /// A null snapshot does nothing, and null settings are replaced with the defaults from
        /// OrDefault.
        /// </summary>
        public void Play(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            if (snapshot == null) return;
            settings = ShadowAttackReplaySettings.OrDefault(settings);

            if (Application.isPlaying)
            {
                // Sequence mode skips the static setup here, because PlaySequenceReplayOnce
                // applies frames from inside the coroutine.
                if (!ShouldUseAnimationSequence(snapshot, settings))
                {
                    ApplyVisualSnapshot(snapshot, settings);
                }

                StartCoroutine(PlayRoutine(snapshot, settings));
                return;
            }

            // Outside play mode no coroutine runs: the visuals and a single damage replay happen
            // at once, with no delay, repeat or fade, and the actor is not handed back to the
            // service.
            ApplyVisualSnapshot(snapshot, settings);
            ExecuteReplayOnce(snapshot, settings, true);
        }

        /// <summary>
        /// Picks the first source that applies, in this order: the presentation adapter, the mesh
        /// snapshot, the first frame of the animation sequence, then the static sprite layers.
        /// </summary>
        public void ApplyVisualSnapshot(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            settings = ShadowAttackReplaySettings.OrDefault(settings);
            // When the adapter takes over, the method returns before any renderers are created or
            // the transform is moved.
            if (ShadowReplayPresentationAdapter.TryPlayVisual(this, snapshot, settings))
            {
                return;
            }

            EnsureRenderers();

            // Mesh mode hides the sprites and does not move the actor, because ResolveMeshMatrix
            // carries the position in the draw matrix.
            if (ShouldUseMeshSnapshot(snapshot, settings))
            {
                DisableSpriteLayers();
                PlayMeshSnapshot(snapshot, settings);
                return;
            }
            // Leaving mesh mode kills any earlier mesh draw, its material copy and any sprite
            // fade, so a reused actor keeps nothing from the last replay.
            StopMeshSnapshot();

            StopSpriteFade();
            ApplyActorPosition(snapshot, settings);

            if (ShouldUseAnimationSequence(snapshot, settings))
            {
                ApplySequenceFrame(snapshot, settings, 0f);
                return;
            }

            // In static mode, facing replaces the whole local scale with ±1 on x, which drops any
            // scale left by an earlier frame.
            if (settings.UseOriginalFacing)
                transform.localScale = new Vector3(snapshot.FacingDirection < 0 ? -1 : 1, 1, 1);

            // Example: snapshot SortingOrder 10 and SortingOffset -5 give sorting orders 5, 6 and
            // 7. The optional layer also needs OptionalSpriteEnabled to be shown.
            ApplyLayer(BaseLayer, snapshot.BaseSprite, settings.CopyLayers.HasFlag(ShadowAttackLayerMask.Base), snapshot, settings, 0);
            ApplyLayer(WeaponLayer, snapshot.WeaponSprite, settings.CopyLayers.HasFlag(ShadowAttackLayerMask.Weapon), snapshot, settings, 1);
            ApplyLayer(OptionalLayer, snapshot.OptionalSprite, settings.CopyLayers.HasFlag(ShadowAttackLayerMask.Optional) && snapshot.OptionalSpriteEnabled, snapshot, settings, 2);
        }

        /// <summary>
        /// Copies a frame's root local transform and its per-layer data onto the actor and stops
        /// any mesh drawing. A null frame is ignored. ApplySequenceFrame later overwrites the world
        /// position.
        /// </summary>
        public void ApplyAnimationFrame(ShadowAttackAnimationFrame frame, ShadowAttackReplaySettings settings)
        {
            if (frame == null) return;
            settings = ShadowAttackReplaySettings.OrDefault(settings);
            EnsureRenderers();
            StopMeshSnapshot();

            transform.localPosition = frame.RootLocalPosition;
            transform.localRotation = frame.RootLocalRotation;
            transform.localScale = frame.RootLocalScale;

            ApplyLayerFrame(BaseLayer, frame.BaseLayer, settings, ShadowAttackLayerMask.Base);
            ApplyLayerFrame(WeaponLayer, frame.WeaponLayer, settings, ShadowAttackLayerMask.Weapon);
            ApplyLayerFrame(OptionalLayer, frame.OptionalLayer, settings, ShadowAttackLayerMask.Optional);
        }

        private IEnumerator PlayRoutine(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            // The clock comes from the owner's core, so every wait below runs on that owner's
            // gameplay time.
            IGameplayClock clock = GameplayClock.For(snapshot.OwnerCore);

            if (settings.ReplayDelay > 0f)
                yield return GameplayClockBinding.WaitForSeconds(clock, settings.ReplayDelay);

            // A ReplayCount below 1 still plays once.
            int count = Mathf.Max(1, settings.ReplayCount);

            for (int i = 0; i < count; i++)
            {
                if (ShouldUseAnimationSequence(snapshot, settings))
                    yield return PlaySequenceReplayOnce(snapshot, settings, clock);
                else
                    ExecuteReplayOnce(snapshot, settings, true);

                // The interval is waited only between passes, not after the last one. Example:
                // delay 0.2, count 3, interval 0.5 gives 1.2 seconds of waiting before the fade,
                // plus the time spent in any sequence playback.
                if (i + 1 < count && settings.ReplayInterval > 0f)
                    yield return GameplayClockBinding.WaitForSeconds(clock, settings.ReplayInterval);
            }

            if (settings.FadeDuration > 0f)
            {
                // The mesh draw tween fades itself, so only sprite layers get a separate fade
                // tween. The fade wait still applies in both modes.
                if (!ShouldUseMeshSnapshot(snapshot, settings))
                    StartSpriteFade(settings, clock);

                yield return GameplayClockBinding.WaitForSeconds(clock, settings.FadeDuration);
            }

            // Lingering hitboxes keep the actor alive. Its sprites are hidden while the coroutine
            // polls once per frame until FixedUpdate has removed every entry.
            if (continuousDirectReplays.Count > 0)
            {
                DisableSpriteLayers();
                while (continuousDirectReplays.Count > 0)
                    yield return null;
            }

            // The actor is handed back only after all visuals and all damage replays have
            // finished.
            ShadowAttackReplayService.ReturnActor(this);
        }

        /// <summary>
        /// Plays one pass of the recorded frames and fires the damage replay once elapsed time
        /// reaches damageDelay. If there is no sequence or it has no frames, it falls back to an
        /// immediate replay.
        /// </summary>
        private IEnumerator PlaySequenceReplayOnce(
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings,
            IGameplayClock clock)
        {
            ShadowAttackAnimationSequence sequence = snapshot.AnimationSequence;
            if (sequence == null || !sequence.HasFrames)
            {
                ExecuteReplayOnce(snapshot, settings, true);
                yield break;
            }

            // Both limits are clamped: the duration to at least 0.01 seconds and the frame cap to
            // at least 1 frame.
            float maxDuration = Mathf.Max(0.01f, settings.SequenceMaxDuration);
            int maxFrames = Mathf.Max(1, settings.SequenceMaxFrames);
            float speed = ResolveSequencePlaybackSpeed(settings);
            float damageDelay = ResolveDamageDelay(snapshot, settings, maxDuration, maxFrames);
            // Clock time allowed for the visuals. Example: maxDuration 2 at speed 0.5 gives 4
            // seconds.
            float visualTimeout = ResolveSequenceVisualTimeout(maxDuration, speed);
            bool replayedDamage = false;
            int frameCursor = 0;
            float startTime = clock.Now;

            while (true)
            {
                // Elapsed clock time is scaled into sequence time and capped at the playback
                // length, so the last frame holds. Example: speed 2 and elapsed 0.3 give sequence
                // time 0.6.
                float elapsed = Mathf.Max(0f, clock.Now - startTime);
                int frameCount = sequence.GetPlaybackFrameCount(maxDuration, maxFrames);
                float playbackDuration = sequence.GetPlaybackDuration(frameCount);
                float sequenceTime = Mathf.Min(elapsed * speed, playbackDuration);
                // frameCursor survives across ticks and is passed by ref, so each lookup continues
                // from the previous one.
                ApplySequenceFrame(snapshot, settings, sequence, sequenceTime, frameCount, ref frameCursor);

                if (!replayedDamage && elapsed >= damageDelay)
                {
                    // The actor position is not updated here because the frame has just placed it,
                    // and in sequence mode the direct origin is the actor's own position.
                    ExecuteReplayOnce(snapshot, settings, false);
                    replayedDamage = true;
                }

                // The loop ends only when three things hold: playback is complete or timed out,
                // sequence time has reached the end, and damage has fired. A damage delay longer
                // than the timeout keeps the loop running until the damage fires.
                bool reachedSequenceEnd = sequence.IsPlaybackComplete(frameCount, maxFrames)
                    || elapsed >= visualTimeout;
                if (reachedSequenceEnd && sequenceTime >= playbackDuration && replayedDamage)
                {
                    break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// CopyLast can fire both the direct and the projectile replay when the snapshot has both.
        /// </summary>
        private void ExecuteReplayOnce(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings, bool updateActorPosition = true)
        {
            if (updateActorPosition)
                ApplyActorPosition(snapshot, settings);

            if (ShouldReplayDirect(snapshot, settings))
                BeginDirectReplay(snapshot, settings);

            if (ShouldReplayProjectile(snapshot, settings))
                ExecuteProjectileReplay(snapshot, settings);
        }

        private void BeginDirectReplay(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            // With continuing hitboxes, one set is shared by the first hit and by every
            // FixedUpdate re-run, so each collider is hit at most once for the whole replay. Null
            // disables that de-duplication, so a collider inside several hitboxes is hit once per
            // hitbox.
            HashSet<Collider2D> detectedTargets = snapshot.DirectHitboxContinues
                ? new HashSet<Collider2D>()
                : null;
            ExecuteDirectReplay(
                snapshot,
                settings,
                ResolveDirectReplayOrigin(snapshot, settings),
                detectedTargets);

            // Asking with elapsed time 0 decides whether to register the replay for FixedUpdate.
            // The start time is then taken from the owner's clock.
            if (!snapshot.ShouldContinueDirectReplay(0f))
                return;

            IGameplayClock clock = GameplayClock.For(snapshot.OwnerCore);
            continuousDirectReplays.Add(new ContinuousDirectReplay(
                snapshot,
                settings,
                clock,
                clock.Now,
                detectedTargets));
        }

        private static bool ShouldReplayDirect(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            if (!snapshot.HasDirectReplay)
                return false;

            // Any delivery mode not listed here means no direct replay.
            switch (settings.DeliveryMode)
            {
                case ShadowAttackDeliveryMode.CopyLast:
                case ShadowAttackDeliveryMode.DirectOnly:
                case ShadowAttackDeliveryMode.DirectAndProjectile:
                    return true;
            }

            return false;
        }

        private static bool ShouldReplayProjectile(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            if (!snapshot.HasProjectileReplay)
                return false;

            // Any delivery mode not listed here means no projectile replay.
            switch (settings.DeliveryMode)
            {
                case ShadowAttackDeliveryMode.CopyLast:
                case ShadowAttackDeliveryMode.ProjectileOnly:
                case ShadowAttackDeliveryMode.DirectAndProjectile:
                    return true;
            }

            return false;
        }

        private static bool ShouldUseMeshSnapshot(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            // Falls back to the other visual paths when mesh mode is chosen but the snapshot has
            // no mesh.
            return settings.VisualMode == ShadowAttackVisualMode.MeshSnapshot && snapshot.HasMeshSnapshot;
        }

        private static bool ShouldUseAnimationSequence(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            return settings.VisualMode == ShadowAttackVisualMode.LayeredSpriteSequence && snapshot.HasAnimationSequence;
        }

        /// <summary>
        /// Returns 0 unless damage timing is MatchOriginalActionFrame and the sequence reports an
        /// action event time. Dividing by playback speed turns sequence time into clock time.
        /// Example: an event at 0.4 at speed 2 gives 0.2 seconds.
        /// </summary>
        private static float ResolveDamageDelay(
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings,
            float maxDuration,
            int maxFrames)
        {
            if (settings.DamageTiming != ShadowReplayDamageTiming.MatchOriginalActionFrame)
                return 0f;

            if (snapshot.AnimationSequence == null || !snapshot.AnimationSequence.TryGetPlaybackActionEventTime(
                    maxDuration,
                    maxFrames,
                    out float scaledActionEventTime))
            {
                return 0f;
            }

            return Mathf.Max(
                0f,
                scaledActionEventTime / ResolveSequencePlaybackSpeed(settings));
        }

        /// <summary>
        /// The clamp to 0.01 keeps the damage delay and timeout divisions from dividing by zero or
        /// a negative number.
        /// </summary>
        private static float ResolveSequencePlaybackSpeed(ShadowAttackReplaySettings settings)
        {
            return Mathf.Max(0.01f, settings.SequencePlaybackSpeed);
        }

        private static float ResolveSequenceVisualTimeout(float maxDuration, float speed)
        {
            return maxDuration / Mathf.Max(0.01f, speed);
        }

        /// <summary>
        /// Does nothing without an owner core and its CollisionSenses. Hitboxes and damage infos
        /// are paired by index; extra entries in the longer list are ignored. One hit sequence id
        /// is shared by every hit in this call.
        /// </summary>
        private static void ExecuteDirectReplay(
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings,
            Vector3 origin,
            HashSet<Collider2D> detectedTargets = null)
        {
            if (!snapshot.OwnerCore) return;
            if (!snapshot.OwnerCore.TryGetCoreComponent(out CollisionSenses collisionSenses)) return;

            int count = Mathf.Min(snapshot.DirectHitboxes.Count, snapshot.DirectDamageInfos.Count);
            ShadowAttackContext context = new ShadowAttackContext(snapshot.OwnerCore, snapshot.WeaponData, settings);
            long sequenceId = DALROVO.AbilitySystem.IncomingHitSequence.NextId();

            for (int i = 0; i < count; i++)
            {
                Rect rect = snapshot.DirectHitboxes[i];
                // A zero-size rect marks a slot with no hitbox and is skipped.
                if (rect.size == Vector2.zero) continue;

                // The rect offset is placed relative to the origin according to the recorded
                // facing, and the box uses the recorded attack rotation.
                Vector3 pos = VectorUtilities.PosFromOffSet(origin, rect.position, snapshot.FacingDirection);
                Collider2D[] hits = PhysicUtilities.OverlapBox(
                    pos,
                    rect.size,
                    snapshot.AttackRotationZ,
                    collisionSenses.WhatCanDamage,
                    out int hitCount);
                // The pooled list is released in finally even if delivering a hit throws.
                List<Collider2D> recipients = CollectionPool<List<Collider2D>, Collider2D>.Get();
                try
                {
                    for (int j = 0; j < hitCount; j++)
                    {
                        Collider2D target = hits[j];
                        // Destroyed or inactive colliders are skipped.
                        if (!target || !target.gameObject.activeInHierarchy)
                            continue;

                        // Add returns false for a collider already hit by an earlier hitbox or an
                        // earlier tick.
                        if (detectedTargets != null && !detectedTargets.Add(target))
                            continue;

                        recipients.Add(target);
                    }

                    DamageInfo info = snapshot.DirectDamageInfos[i];
                    for (int j = 0; j < recipients.Count; j++)
                    {
                        CombatUtilities.DeliverHit(
                            info,
                            context,
                            snapshot.OwnerCore,
                            recipients[j],
                            hitOrigin: DALROVO.AbilitySystem.IncomingHitOriginKind.ShadowReplay,
                            hitSequenceId: sequenceId);
                    }
                }
                finally
                {
                    CollectionPool<List<Collider2D>, Collider2D>.Release(recipients);
                }
            }
        }

        /// <summary>
        /// In sequence mode the current actor position is used, which ApplySequenceFrame has set
        /// including the frame's root offset. Otherwise the replay origin plus the settings offset
        /// is used.
        /// </summary>
        private Vector3 ResolveDirectReplayOrigin(
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings)
        {
            return ShouldUseAnimationSequence(snapshot, settings)
                ? transform.position
                : ResolveReplayOrigin(snapshot, settings) + settings.PositionOffset;
        }

        private static void ExecuteProjectileReplay(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            if (!snapshot.OwnerCore) return;

            ShadowAttackContext context = new ShadowAttackContext(snapshot.OwnerCore, snapshot.WeaponData, settings);
            AttackModifier[] attackModifiers = CreateProjectileModifiers(snapshot, context);
            // Every recorded projectile is moved by the same shift between the recorded and the
            // new origin, so the spread keeps its shape. Example: recorded origin (0,0) and new
            // origin (3,1) move a projectile from (1,0) to (4,1).
            Vector3 positionDelta = ResolveReplayOrigin(snapshot, settings) + settings.PositionOffset - snapshot.OriginPosition;

            foreach (ShadowProjectileReplayRequest request in snapshot.ProjectileRequests)
            {
                POBAssetsUtilities.SpawnResolvedProjectile(
                    snapshot.WeaponData,
                    snapshot.OwnerCore,
                    request.Info,
                    request.ProjectileData,
                    request.Position + positionDelta,
                    request.Rotation,
                    attackModifiers);
            }
        }

        /// <summary>
        /// Gives spawned projectiles the recorded weapon state, the attack counter and the shadow
        /// context, in that order.
        /// </summary>
        private static AttackModifier[] CreateProjectileModifiers(WeaponAttackReplaySnapshot snapshot, ShadowAttackContext context)
        {
            WeaponStateModifier stateModifier = new WeaponStateModifier();
            stateModifier.SetValue(snapshot.State);

            AttackCounterModifier attackCounterModifier = new AttackCounterModifier();
            attackCounterModifier.SetValue(snapshot.AttackCounter);

            ShadowAttackContextModifier shadowModifier = new ShadowAttackContextModifier();
            shadowModifier.SetValue(context);

            return new AttackModifier[] { stateModifier, attackCounterModifier, shadowModifier };
        }

        private void ApplyActorPosition(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            transform.position = ResolveReplayOrigin(snapshot, settings) + settings.PositionOffset;
        }

        /// <summary>
        /// Shows a single sequence frame with a fresh cursor and the full frame count, with no
        /// playback limits applied.
        /// </summary>
        private void ApplySequenceFrame(
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings,
            float sequenceTime)
        {
            int frameCursor = 0;
            ShadowAttackAnimationSequence sequence = snapshot.AnimationSequence;
            int frameCount = sequence?.Frames.Count ?? 0;
            ApplySequenceFrame(snapshot, settings, sequence, sequenceTime, frameCount, ref frameCursor);
        }

        private void ApplySequenceFrame(
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings,
            ShadowAttackAnimationSequence sequence,
            float sequenceTime,
            int playbackFrameCount,
            ref int frameCursor)
        {
            ShadowAttackAnimationFrame frame = sequence?.GetPlaybackFrameAt(
                sequenceTime,
                playbackFrameCount,
                ref frameCursor);
            // No sequence, or no frame at that time, leaves the actor unchanged.
            if (frame == null) return;

            ApplyAnimationFrame(frame, settings);

            // Keeps the frame's scale size but forces its x sign from the recorded facing.
            // Example: frame x -1.5 with facing +1 gives 1.5.
            if (settings.UseOriginalFacing)
            {
                Vector3 scale = transform.localScale;
                scale.x = Mathf.Abs(scale.x) * (snapshot.FacingDirection < 0 ? -1f : 1f);
                transform.localScale = scale;
            }

            // Replaces the local position set by ApplyAnimationFrame with a world position: origin
            // plus offset plus the frame's root offset.
            transform.position = ResolveReplayOrigin(snapshot, settings) + settings.PositionOffset + frame.RootLocalPosition;
        }

        /// <summary>
        /// With FollowOwner, the recorded gap between origin and owner is kept and applied to the
        /// owner's current position. Example: recorded origin (5,0), owner at (4,0), owner now at
        /// (10,2) gives (11,2). Without an owner the recorded origin is used.
        /// </summary>
        private static Vector3 ResolveReplayOrigin(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            if (!settings.FollowOwner || !snapshot.OwnerCore)
                return snapshot.OriginPosition;

            Vector3 originOffset = snapshot.OriginPosition - snapshot.OwnerPosition;
            return snapshot.OwnerCore.transform.position + originOffset;
        }

        private void EnsureRenderers()
        {
            BaseLayer = EnsureRenderer(BaseLayer, "Base");
            WeaponLayer = EnsureRenderer(WeaponLayer, "Weapon");
            OptionalLayer = EnsureRenderer(OptionalLayer, "Optional");
        }

        private void DisableSpriteLayers()
        {
            if (BaseLayer) BaseLayer.enabled = false;
            if (WeaponLayer) WeaponLayer.enabled = false;
            if (OptionalLayer) OptionalLayer.enabled = false;
        }

        /// <summary>
        /// The new child is parented with worldPositionStays false, so it sits at the actor's
        /// origin.
        /// </summary>
        private SpriteRenderer EnsureRenderer(SpriteRenderer renderer, string layerName)
        {
            if (renderer) return renderer;

            GameObject child = new GameObject(layerName);
            child.transform.SetParent(transform, false);
            return child.AddComponent<SpriteRenderer>();
        }

        /// <summary>
        /// The color is replaced by the tint, which resets alpha after a previous fade.
        /// </summary>
        private static void ApplyLayer(
            SpriteRenderer renderer,
            Sprite sprite,
            bool enabled,
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings,
            int layerOffset)
        {
            renderer.sprite = sprite;
            renderer.enabled = enabled && sprite;
            renderer.color = settings.Tint;
            renderer.sortingLayerID = snapshot.SortingLayerId;
            renderer.sortingOrder = snapshot.SortingOrder + settings.SortingOffset + layerOffset;
        }

        /// <summary>
        /// A masked-out layer gets a null sprite. Sorting comes from the frame's own layer, with no
        /// fixed per-layer offset, and the child transform is set from the frame.
        /// </summary>
        private static void ApplyLayerFrame(
            SpriteRenderer renderer,
            ShadowAttackSpriteLayerFrame layer,
            ShadowAttackReplaySettings settings,
            ShadowAttackLayerMask layerMask)
        {
            bool enabled = settings.CopyLayers.HasFlag(layerMask);
            renderer.sprite = enabled ? layer.Sprite : null;
            renderer.enabled = enabled && layer.Enabled && layer.Sprite;
            renderer.color = settings.Tint;
            renderer.sortingLayerID = layer.SortingLayerId;
            renderer.sortingOrder = layer.SortingOrder + settings.SortingOffset;
            renderer.transform.localPosition = layer.LocalPosition;
            renderer.transform.localRotation = layer.LocalRotation;
            renderer.transform.localScale = layer.LocalScale;
        }

        private void PlayMeshSnapshot(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            StopMeshSnapshot();

            meshSnapshot = snapshot.MeshSnapshot;
            meshMaterial = new Material(snapshot.MeshMaterial);
            SetMeshTint(settings.Tint);

            // Mirrors PlayRoutine's timing. Example: delay 0.2, count 3, interval 0.5 and fade 0.4
            // give 1.6 seconds, with the fade starting at 1.2. The 0.01 floor keeps the tween from
            // having zero length.
            float totalDuration = Mathf.Max(
                settings.ReplayDelay + (Mathf.Max(1, settings.ReplayCount) - 1) * settings.ReplayInterval + settings.FadeDuration,
                0.01f);
            float fadeStart = Mathf.Max(0f, totalDuration - settings.FadeDuration);
            IGameplayClock clock = GameplayClock.For(snapshot.OwnerCore);

            // Graphics.DrawMesh draws for a single frame only, so the tween's per-update callback
            // is what keeps the mesh on screen for the full duration.
            meshDrawTween = GameplayClockBinding.Float(
                0f,
                totalDuration,
                totalDuration,
                elapsed =>
                {
                    Color tint = settings.Tint;
                    if (settings.FadeDuration > 0f && elapsed > fadeStart)
                    {
                        // Example, using the numbers above: elapsed 1.4 gives t = 0.5, so alpha is
                        // halved.
                        var t = Mathf.Clamp01((elapsed - fadeStart) / settings.FadeDuration);
                        tint.a *= 1f - t;
                    }
                    SetMeshTint(tint);

                    // The matrix is rebuilt on each update so FollowOwner tracks an owner that
                    // moves.
                    Matrix4x4 matrix = ResolveMeshMatrix(snapshot, settings);
                    Graphics.DrawMesh(meshSnapshot, matrix, meshMaterial, gameObject.layer, null, 0, null, false, false);
                },
                clock)
                .SetEase(Ease.Linear);
        }

        /// <summary>
        /// Kill(false) stops the tween without completing it, so no final draw runs. The mesh
        /// itself is not destroyed here.
        /// </summary>
        private void StopMeshSnapshot()
        {
            meshDrawTween?.Kill(false);
            meshDrawTween = null;

            if (meshMaterial)
            {
                DestroySnapshotObject(meshMaterial);
                meshMaterial = null;
            }
        }

        /// <summary>
        /// Fades only the alpha of each layer, from the tint's alpha down to 0 over FadeDuration on
        /// the given clock.
        /// </summary>
        private void StartSpriteFade(ShadowAttackReplaySettings settings, IGameplayClock clock)
        {
            StopSpriteFade();
            float startAlpha = settings.Tint.a;
            spriteFadeTween = GameplayClockBinding.Float(
                    startAlpha,
                    0f,
                    settings.FadeDuration,
                    SetSpriteLayerAlpha,
                    clock)
                .SetEase(Ease.Linear);
        }

        private void StopSpriteFade()
        {
            spriteFadeTween?.Kill(false);
            spriteFadeTween = null;
        }

        private void SetSpriteLayerAlpha(float alpha)
        {
            SetLayerAlpha(BaseLayer, alpha);
            SetLayerAlpha(WeaponLayer, alpha);
            SetLayerAlpha(OptionalLayer, alpha);
        }

        private static void SetLayerAlpha(SpriteRenderer renderer, float alpha)
        {
            if (!renderer) return;
            Color c = renderer.color;
            c.a = alpha;
            renderer.color = c;
        }

        /// <summary>
        /// Prepares the actor for another Play: state is released, the owned mesh is destroyed,
        /// transforms are reset to identity, and the object is deactivated.
        /// </summary>
        public void ResetForReuse()
        {
            ReleaseTransientVisualState();
            ResetLayerTransform(BaseLayer);
            ResetLayerTransform(WeaponLayer);
            ResetLayerTransform(OptionalLayer);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            gameObject.SetActive(false);
        }

        private static void ResetLayerTransform(SpriteRenderer renderer)
        {
            if (!renderer) return;
            renderer.transform.localPosition = Vector3.zero;
            renderer.transform.localRotation = Quaternion.identity;
            renderer.transform.localScale = Vector3.one;
        }

        private void OnDestroy()
        {
            ReleaseTransientVisualState();
        }

        /// <summary>
        /// Clears the lingering hitboxes, kills both tweens, destroys the material copy and then
        /// the owned mesh.
        /// </summary>
        private void ReleaseTransientVisualState()
        {
            continuousDirectReplays.Clear();
            StopSpriteFade();
            StopMeshSnapshot();
            if (meshSnapshot)
            {
                DestroySnapshotObject(meshSnapshot);
                meshSnapshot = null;
            }
        }

        /// <summary>
        /// Destroy is deferred and meant for play mode; edit mode uses DestroyImmediate.
        /// </summary>
        private static void DestroySnapshotObject(UnityEngine.Object target)
        {
            if (!target) return;

            if (Application.isPlaying)
                UnityEngine.Object.Destroy(target);
            else
                UnityEngine.Object.DestroyImmediate(target);
        }

        /// <summary>
        /// Prefers ShaderID.BaseColor and falls back to _Color. A material with neither property is
        /// left untinted.
        /// </summary>
        private void SetMeshTint(Color tint)
        {
            if (!meshMaterial) return;
            if (meshMaterial.HasProperty(ShaderID.BaseColor))
            {
                meshMaterial.SetColor(ShaderID.BaseColor, tint);
                return;
            }

            if (meshMaterial.HasProperty(ColorPropertyId))
                meshMaterial.SetColor(ColorPropertyId, tint);
        }

        /// <summary>
        /// Moves only the translation column, by the same origin shift used for projectiles;
        /// rotation and scale stay as recorded.
        /// </summary>
        private static Matrix4x4 ResolveMeshMatrix(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            Matrix4x4 matrix = snapshot.MeshMatrix;
            Vector3 position = matrix.GetColumn(3);
            Vector3 positionDelta = ResolveReplayOrigin(snapshot, settings) + settings.PositionOffset - snapshot.OriginPosition;
            matrix.SetColumn(3, position + positionDelta);
            return matrix;
        }

        private static readonly int ColorPropertyId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Immutable record of one lingering direct hitbox: its clock, its start time and the hit
        /// set shared across ticks.
        /// </summary>
        private sealed class ContinuousDirectReplay
        {
            public ContinuousDirectReplay(
                WeaponAttackReplaySnapshot snapshot,
                ShadowAttackReplaySettings settings,
                IGameplayClock clock,
                float startTime,
                HashSet<Collider2D> detectedTargets)
            {
                Snapshot = snapshot;
                Settings = settings;
                Clock = clock;
                StartTime = startTime;
                DetectedTargets = detectedTargets;
            }

            public WeaponAttackReplaySnapshot Snapshot { get; }
            public ShadowAttackReplaySettings Settings { get; }
            public IGameplayClock Clock { get; }
            public float StartTime { get; }
            public HashSet<Collider2D> DetectedTargets { get; }
        }

        private void FixedUpdate()
        {
            // Runs on the physics step. Iterating backwards lets RemoveAt drop an entry without
            // skipping the next one. An entry ends when its owner is gone or the snapshot reports
            // that time elapsed on its clock is over.
            for (int i = continuousDirectReplays.Count - 1; i >= 0; i--)
            {
                ContinuousDirectReplay replay = continuousDirectReplays[i];
                if (!replay.Snapshot.OwnerCore || !replay.Snapshot.ShouldContinueDirectReplay(replay.Clock.Now - replay.StartTime))
                {
                    continuousDirectReplays.RemoveAt(i);
                    continue;
                }

                ExecuteDirectReplay(
                    replay.Snapshot,
                    replay.Settings,
                    ResolveDirectReplayOrigin(replay.Snapshot, replay.Settings),
                    replay.DetectedTargets);
            }
        }
    }
}
