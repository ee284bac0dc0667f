/*
 * Replays the player's current weapon attack as a delayed, weaker shadow copy. TryReplay finds the
 * core's weapon and asks its animation event handler to run the replay after the current attack
 * action, or replays at once when that is not possible. The replay captures a snapshot of the
 * attack and hands it to a pooled actor, which comes back through ReturnActor. ScaleDamageInfo
 * weakens the copy's hits, and IsShadowReplaySource lets hit handling spot them through contexts
 * and projectiles. The presentation adapter draws the snapshot as tinted sprite layers or a mesh,
 * and the window and sequence types record timed frames and cut playback to a frame and duration
 * budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Weapons
{
    /// <summary>
    /// Entry point: create a replay of the player's current weapon attack,
    /// scheduled after the current attack action when possible.
    /// </summary>
    public static class ShadowAttackReplayService
    {
        /// <summary>
        /// Idle actors shared by all replays. Actors come back through ReturnActor and are handed
        /// out again by RentActor.
        /// </summary>
        private static readonly Stack<ShadowAttackActor> ActorPool = new();

        /// <summary>
        /// Returns false when there is no core or no weapon. When the handler accepts the deferred
        /// callback this returns true at once, so the result only says the replay was scheduled,
        /// and the later TryReplayNow may still fail to capture a snapshot. Otherwise the replay
        /// runs now and its own result is returned.
        /// </summary>
        public static bool TryReplay(DALROVO.CoreSystem.Core core, ShadowAttackReplaySettings settings)
        {
            if (!core)
            {
                return false;
            }

            // A null argument becomes a fresh default instance, so the code below never checks
            // settings for null.
            settings = ShadowAttackReplaySettings.OrDefault(settings);

            Weapon weapon = FindActiveWeapon(core);

            if (!weapon)
            {
                return false;
            }

            WeaponAnimationEventHandler animationEventHandler = weapon.AnimationEventHandler;

            // The lambda captures the weapon and the resolved settings, and the snapshot is taken
            // when the handler runs it, not at this point.
            if (animationEventHandler && animationEventHandler.TryRunAfterCurrentAttackAction(
                () => TryReplayNow(weapon, settings)))
            {
                return true;
            }

            return TryReplayNow(weapon, settings);
        }

        private static bool TryReplayNow(Weapon weapon, ShadowAttackReplaySettings settings)
        {
            // The Unity null check matters for deferred calls, because the weapon can be destroyed
            // between scheduling and running.
            if (!weapon || !weapon.TryCaptureAttackReplaySnapshot(out WeaponAttackReplaySnapshot snapshot))
            {
                return false;
            }

            ShadowAttackActor actor = RentActor();
            actor.Play(snapshot, settings);
            return true;
        }

        private static ShadowAttackActor RentActor()
        {
            // Pops until a live actor turns up, so destroyed entries are dropped from the pool for
            // good. A pooled actor is reactivated before it is handed out, and a new one is
            // created only when the pool runs dry.
            while (ActorPool.Count > 0)
            {
                ShadowAttackActor recycled = ActorPool.Pop();

                if (recycled)
                {
                    recycled.gameObject.SetActive(true);
                    return recycled;
                }
            }

            return ShadowAttackActor.Create();
        }

        /// <summary>
        /// Null or destroyed actors are ignored. The actor is reset before it is pushed, so the
        /// next RentActor gets it in a clean state.
        /// </summary>
        internal static void ReturnActor(ShadowAttackActor actor)
        {
            if (!actor)
            {
                return;
            }

            actor.ResetForReuse();
            ActorPool.Push(actor);
        }

        /// <summary>
        /// Multiplies damage fields by DamageMultiplier, assigning each WithValue result back to
        /// info so every change is kept. Base damage and damage vector are always scaled, the other
        /// fields only when their flags are set. With the defaults (0.5, poise on, knockback and
        /// blood energy off), base 20 and poise 8 become 10 and 4, while knockback is left as it
        /// was.
        /// </summary>
        public static DamageInfo ScaleDamageInfo(DamageInfo info, ShadowAttackReplaySettings settings)
        {
            settings = ShadowAttackReplaySettings.OrDefault(settings);
            float damageMultiplier = settings.DamageMultiplier;

            info = info.WithValue(DamageInfoValueType.BaseDamage, info.BaseDamage * damageMultiplier);
            info = info.WithValue(DamageInfoValueType.DamageVector, info.DamageVector * damageMultiplier);

            if (settings.ScalePoiseDamage)
            {
                info = info.WithValue(DamageInfoValueType.PoiseDamage, info.PoiseDamage * damageMultiplier);
            }

            if (settings.ScaleKnockback)
            {
                info = info.WithValue(DamageInfoValueType.KnockbackStrength, info.KnockbackStrength * damageMultiplier);
                info = info.WithValue(DamageInfoValueType.KnockBackDuration, info.KnockBackDuration * damageMultiplier);
            }

            if (settings.ScaleBloodEnergy)
            {
                info = info.WithValue(DamageInfoValueType.BloodEnergyIncrease, info.BloodEnergyIncrease * damageMultiplier);
            }

            return info;
        }

        /// <summary>
        /// A shadow context answers directly. An incoming hit context is checked recursively
        /// through both its source and its source context. A projectile counts when it carries a
        /// shadow context modifier. Anything else, null included, gives false.
        /// </summary>
        public static bool IsShadowReplaySource(object source)
        {
            return source is ShadowAttackContext shadowAttackContext
                ? shadowAttackContext.IsShadowReplay
                : source is DALROVO.AbilitySystem.IncomingHitContext incomingHitContext
                    ? IsShadowReplaySource(incomingHitContext.Source) ||
                      IsShadowReplaySource(incomingHitContext.SourceContext)
                    : source is DALROVO.Projectiles.Projectile projectile &&
                      projectile.TryGetModifier(out ShadowAttackContextModifier _);
        }

        /// <summary>
        /// Unwraps a shadow context to the runtime context it carries; any other value, null
        /// included, passes through unchanged.
        /// </summary>
        public static object GetRuntimeSourceContext(object sourceContext)
        {
            return sourceContext is ShadowAttackContext shadowAttackContext
                ? shadowAttackContext.RuntimeContext
                : sourceContext;
        }

        /// <summary>
        /// Takes the first active weapon in the collection's enumeration order. If none is active,
        /// it falls back to the first weapon that is not destroyed. It returns null when the
        /// collection is null or empty, and OfType skips entries that are not weapons.
        /// </summary>
        private static Weapon FindActiveWeapon(DALROVO.CoreSystem.Core core)
        {
            if (core.WeaponRuntimes == null || core.WeaponRuntimes.Count == 0)
            {
                return null;
            }

            Weapon activeWeapon = core.WeaponRuntimes.Values
                .OfType<Weapon>()
                .FirstOrDefault(weapon => weapon && weapon.IsActive);

            return activeWeapon ??
                   core.WeaponRuntimes.Values.OfType<Weapon>().FirstOrDefault(weapon => weapon);
        }

    }

    /// <summary>
    /// Replay tuning edited in the inspector. The Min attributes only limit values typed in the
    /// inspector, so the code that reads these values still clamps counts and durations itself.
    /// </summary>
    [Serializable]
    public class ShadowAttackReplaySettings
    {
        [field: SerializeField] public ShadowAttackDeliveryMode DeliveryMode { get; private set; }
        [field: SerializeField] public ShadowReplayDamageTiming DamageTiming { get; private set; }
        /// <summary>
        /// With the default 0.5, replayed hits deal half the damage of the captured attack.
        /// </summary>
        [field: SerializeField] [field: Min(0f)] public float DamageMultiplier { get; private set; } = 0.5f;
        /// <summary>
        /// ReplayCount, ReplayDelay and ReplayInterval together set how long the visual lasts (see
        /// ResolveVisualDuration).
        /// </summary>
        [field: SerializeField] [field: Min(1)] public int ReplayCount { get; private set; } = 1;
        [field: SerializeField] [field: Min(0f)] public float ReplayDelay { get; private set; } = 0.1f;
        [field: SerializeField] [field: Min(0f)] public float ReplayInterval { get; private set; } = 0.1f;
        [field: SerializeField] public ShadowAttackVisualMode VisualMode { get; private set; } = ShadowAttackVisualMode.LayeredSpriteSnapshot;
        [field: SerializeField] public ShadowAttackLayerMask CopyLayers { get; private set; } = ShadowAttackLayerMask.All;
        [field: SerializeField] public Color Tint { get; private set; } = new Color(0.55f, 0.85f, 1f, 0.55f);
        [field: SerializeField] [field: Min(0f)] public float FadeDuration { get; private set; } = 0.25f;
        /// <summary>
        /// Added to the snapshot's sorting order, so the default of -1 starts the shadow layers one
        /// order below the captured sprite.
        /// </summary>
        [field: SerializeField] public int SortingOffset { get; private set; } = -1;
        [field: SerializeField] public Vector3 PositionOffset { get; private set; }
        [field: SerializeField] public bool FollowOwner { get; private set; }
        /// <summary>
        /// When true, a negative facing direction in the snapshot mirrors the sprite visual on x.
        /// </summary>
        [field: SerializeField] public bool UseOriginalFacing { get; private set; } = true;
        [field: SerializeField] public bool ScaleKnockback { get; private set; }
        [field: SerializeField] public bool ScaleBloodEnergy { get; private set; }
        [field: SerializeField] public bool ScalePoiseDamage { get; private set; } = true;
        [field: SerializeField] [field: Min(0.01f)] public float SequencePlaybackSpeed { get; private set; } = 1f;
        [field: SerializeField] [field: Min(0.01f)] public float SequenceMaxDuration { get; private set; } = 2f;
        [field: SerializeField] [field: Min(1)] public int SequenceMaxFrames { get; private set; } = 120;

        /// <summary>
        /// Expression-bodied, so every access builds a new instance and callers of OrDefault never
        /// share one mutable default.
        /// </summary>
        public static ShadowAttackReplaySettings Default => new();
        public static ShadowAttackReplaySettings OrDefault(ShadowAttackReplaySettings settings) => settings ?? Default;
    }

    /// <summary>
    /// Turns a replay snapshot into a timed visual played by a presentation player, either as three
    /// sprite layers or as a captured mesh. It also keeps one cloned shadow material that is shared
    /// across replays.
    /// </summary>
    public static class ShadowReplayPresentationAdapter
    {
        private const string BaseColorPropertyName = "_BaseColor";
        private const string BaseTexPropertyName = "_BaseMap";
        private const string MainTexPropertyName = "_MainTex";
        private const float ShadowAlphaClipping = 0.5f;

        /// <summary>
        /// Cached shader property ID; the cloned shadow material must expose this property.
        /// </summary>
        private static readonly int AlphaClippingPropertyId = Shader.PropertyToID("_AlphaClipping");

        /// <summary>
        /// The clone built from cachedShadowSource. It is rebuilt whenever the source material
        /// changes.
        /// </summary>
        private static Material cachedShadowMaterial;
        private static Material cachedShadowSource;

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so the static material
        /// cache does not carry over into the next play session when domain reload is skipped.
        /// Destroy is only allowed in play mode, so DestroyImmediate is used outside it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            if (cachedShadowMaterial)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(cachedShadowMaterial);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(cachedShadowMaterial);
                }
            }

            cachedShadowMaterial = null;
            cachedShadowSource = null;
        }

        /// <summary>
        /// Returns false outside play mode, for a missing actor or snapshot, when FollowOwner is
        /// set, or when the settings fail the presentation check. Otherwise it dispatches on
        /// VisualMode, and an unknown mode gives false.
        /// </summary>
        public static bool TryPlayVisual(ShadowAttackActor actor, WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            if (!Application.isPlaying || !actor || snapshot == null)
            {
                return false;
            }

            settings = ShadowAttackReplaySettings.OrDefault(settings);

            if (settings.FollowOwner)
            {
                return false;
            }

            if (!CanPreserveShadowPlaybackPresentation(settings))
            {
                return false;
            }

            return settings.VisualMode switch
            {
                ShadowAttackVisualMode.LayeredSpriteSnapshot => TryPlayLayeredSpriteVisual(actor, snapshot, settings),
                ShadowAttackVisualMode.MeshSnapshot => TryPlayMeshVisual(snapshot, settings),
                _ => false
            };
        }

        /// <summary>
        /// Each layer is switched on by its CopyLayers flag, and the optional layer also needs the
        /// snapshot to report it as enabled. Nothing is played, and false is returned, when all
        /// three layers end up disabled.
        /// </summary>
        private static bool TryPlayLayeredSpriteVisual(
            ShadowAttackActor actor,
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings)
        {
            // Layer offsets 0, 1 and 2 stack base under weapon under optional. For example,
            // snapshot order 10 with the default offset -1 gives orders 9, 10 and 11.
            TelnoLio.TCE.Presentation.TceSpriteLayerFrame baseLayer = CreateLayer(
                snapshot.BaseSprite,
                settings.CopyLayers.HasFlag(ShadowAttackLayerMask.Base),
                snapshot,
                settings,
                0);
            TelnoLio.TCE.Presentation.TceSpriteLayerFrame weaponLayer = CreateLayer(
                snapshot.WeaponSprite,
                settings.CopyLayers.HasFlag(ShadowAttackLayerMask.Weapon),
                snapshot,
                settings,
                1);
            TelnoLio.TCE.Presentation.TceSpriteLayerFrame optionalLayer = CreateLayer(
                snapshot.OptionalSprite,
                settings.CopyLayers.HasFlag(ShadowAttackLayerMask.Optional) && snapshot.OptionalSpriteEnabled,
                snapshot,
                settings,
                2);

            if (!baseLayer.Enabled && !weaponLayer.Enabled && !optionalLayer.Enabled)
            {
                return false;
            }

            // Position is the replay origin plus PositionOffset, and rotation comes from the
            // actor. With UseOriginalFacing, a negative facing gives an x scale of -1; zero or
            // positive facing keeps 1.
            Matrix4x4 matrix = Matrix4x4.TRS(
                ResolveReplayOrigin(snapshot, settings) + settings.PositionOffset,
                actor.transform.rotation,
                settings.UseOriginalFacing
                    ? new Vector3(snapshot.FacingDirection < 0 ? -1f : 1f, 1f, 1f)
                    : Vector3.one);

            Play(new TelnoLio.TCE.Presentation.TceSpriteLayerSnapshot(
                    matrix,
                    actor.gameObject.layer,
                    new[] { baseLayer, weaponLayer, optionalLayer }),
                TelnoLio.TCE.Presentation.TcePresentationStyle.Shadow,
                snapshot,
                settings);

            return true;
        }

        /// <summary>
        /// Needs a captured mesh and a material that has the base color property, which receives
        /// the tint. The render layer comes from the owner core, or 0 once the owner is gone.
        /// </summary>
        private static bool TryPlayMeshVisual(WeaponAttackReplaySnapshot snapshot, ShadowAttackReplaySettings settings)
        {
            if (!snapshot.HasMeshSnapshot)
            {
                return false;
            }

            Material meshMaterial = snapshot.MeshMaterial;

            if (!CanPreserveMeshPlaybackPresentation(meshMaterial))
            {
                return false;
            }

            TelnoLio.TCE.Presentation.TceMeshSnapshot meshVisual = new(
                ResolveMeshMatrix(snapshot, settings),
                snapshot.OwnerCore ? snapshot.OwnerCore.gameObject.layer : 0,
                snapshot.MeshSnapshot,
                true
            )
            {
                MainTexture = TryResolveMainTexture(meshMaterial)
            };

            Play(meshVisual, TelnoLio.TCE.Presentation.TcePresentationStyle.Mesh, snapshot, settings);
            return true;
        }

        /// <summary>
        /// All layers share the snapshot's sorting layer and an identity local transform; only the
        /// sprite, the enabled flag and the sorting order differ between them.
        /// </summary>
        private static TelnoLio.TCE.Presentation.TceSpriteLayerFrame CreateLayer(
            Sprite sprite,
            bool enabled,
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings,
            int layerOffset)
        {
            return new TelnoLio.TCE.Presentation.TceSpriteLayerFrame(
                sprite,
                enabled,
                snapshot.SortingLayerId,
                snapshot.SortingOrder + settings.SortingOffset + layerOffset,
                Vector3.zero,
                Quaternion.identity,
                Vector3.one);
        }

        /// <summary>
        /// Builds playback settings and starts a new player on each call. Alpha eases linearly from
        /// 1 to 0, the tint goes to the base color property, and the direction points along x
        /// scaled by the facing. The clock comes from the owner's time domain, or the neutral
        /// domain once the owner is gone, so the visual runs on that domain's time.
        /// </summary>
        private static void Play(
            TelnoLio.TCE.Presentation.TceVisualSnapshot visual,
            TelnoLio.TCE.Presentation.TcePresentationStyle style,
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings)
        {
            TelnoLio.TCE.Presentation.TcePresentationPlaybackSettings playbackSettings = new()
            {
                Style = style,
                Tint = settings.Tint,
                Duration = ResolveVisualDuration(settings),
                FadeDelay = ResolveFadeDelay(settings),
                FadeDuration = settings.FadeDuration,
                AlphaEase = AnimationCurve.Linear(0f, 1f, 1f, 0f),
                MaterialOverride = ResolveMaterialOverride(style, snapshot),
                TintPropertyName = BaseColorPropertyName,
                MainTexturePropertyName = ResolveMainTexturePropertyName(style),
                Offset = settings.PositionOffset,
                Direction = Vector3.right * snapshot.FacingDirection,
                CopyMainTexture = true
            };

            TelnoLio.TCE.Presentation.TcePresentationPlayer player = new(null);
            player.Play(visual, playbackSettings, new POBTceClock(GameplayClock.For(
                snapshot.OwnerCore ? snapshot.OwnerCore.Domain : TimeDomain.Neutral)));
        }

        /// <summary>
        /// The visual lasts until the last replay has started plus the fade. ReplayCount counts as
        /// at least 1, and the total is at least 0.01. For example, delay 0.1, count 3, interval
        /// 0.1 and fade 0.25 put the last replay at 0.3 and give a duration of 0.55.
        /// </summary>
        private static float ResolveVisualDuration(ShadowAttackReplaySettings settings)
        {
            float lastReplayTime = settings.ReplayDelay +
                                   (Mathf.Max(1, settings.ReplayCount) - 1) * settings.ReplayInterval;
            return Mathf.Max(lastReplayTime + settings.FadeDuration, 0.01f);
        }

        /// <summary>
        /// Requires a non-negative fade and one of the two supported visual modes.
        /// </summary>
        private static bool CanPreserveShadowPlaybackPresentation(ShadowAttackReplaySettings settings)
        {
            return settings != null &&
                   settings.FadeDuration >= 0f &&
                   settings.VisualMode is ShadowAttackVisualMode.LayeredSpriteSnapshot or ShadowAttackVisualMode.MeshSnapshot;
        }

        private static bool CanPreserveMeshPlaybackPresentation(Material material)
        {
            return material && material.HasProperty(ShaderID.BaseColor);
        }

        /// <summary>
        /// The mesh style reuses the snapshot's own material. The shadow style uses the cached
        /// clone, or no override when the clone cannot be built.
        /// </summary>
        private static Material ResolveMaterialOverride(TelnoLio.TCE.Presentation.TcePresentationStyle style, WeaponAttackReplaySnapshot snapshot)
        {
            return style == TelnoLio.TCE.Presentation.TcePresentationStyle.Mesh
                ? snapshot.MeshMaterial
                : TryResolveLayeredSpriteMaterial(out Material shadowMaterial)
                    ? shadowMaterial
                    : null;
        }

        /// <summary>
        /// The source is the shared material of the SpriteRenderer on the after-image prefab in the
        /// prefab config. Any missing link or shader property gives false. A clone is made once per
        /// source, and the previous clone is destroyed when the source changes, so at most one
        /// clone is alive at a time.
        /// </summary>
        private static bool TryResolveLayeredSpriteMaterial(out Material material)
        {
            material = null;
            POBPrefabConfig prefabConfig = POBAssets.PrefabConfig;
            EntityAfterImageSprite afterImage = prefabConfig ? prefabConfig.EntityAfterImage : null;
            SpriteRenderer spriteRenderer = afterImage ? afterImage.GetComponent<SpriteRenderer>() : null;
            Material sourceMaterial = spriteRenderer ? spriteRenderer.sharedMaterial : null;

            if (!sourceMaterial ||
                !sourceMaterial.HasProperty(ShaderID.BaseColor) ||
                !sourceMaterial.HasProperty(ShaderID.MainTex) ||
                !sourceMaterial.HasProperty(AlphaClippingPropertyId))
            {
                return false;
            }

            if (!cachedShadowMaterial || cachedShadowSource != sourceMaterial)
            {
                if (cachedShadowMaterial)
                {
                    UnityEngine.Object.Destroy(cachedShadowMaterial);
                }

                cachedShadowMaterial = new Material(sourceMaterial)
                {
                    name = sourceMaterial.name + "_ShadowReplay"
                };
                // The threshold is written only to the clone, so the shared source material is
                // left unchanged.
                cachedShadowMaterial.SetFloat(AlphaClippingPropertyId, ShadowAlphaClipping);
                cachedShadowSource = sourceMaterial;
            }

            material = cachedShadowMaterial;
            return true;
        }

        /// <summary>
        /// The shadow style samples the "_MainTex" property, and every other style samples
        /// "_BaseMap".
        /// </summary>
        private static string ResolveMainTexturePropertyName(TelnoLio.TCE.Presentation.TcePresentationStyle style)
        {
            return style == TelnoLio.TCE.Presentation.TcePresentationStyle.Shadow
                ? MainTexPropertyName
                : BaseTexPropertyName;
        }

        /// <summary>
        /// Starts the fade so that it ends exactly at the visual duration, and a negative fade
        /// counts as 0. With the example above, 0.55 − 0.25 gives a delay of 0.3.
        /// </summary>
        private static float ResolveFadeDelay(ShadowAttackReplaySettings settings)
        {
            return Mathf.Max(0f, ResolveVisualDuration(settings) - Mathf.Max(0f, settings.FadeDuration));
        }

        /// <summary>
        /// Returns the captured origin when FollowOwner is off or the owner is gone. Otherwise it
        /// keeps the captured offset from the owner and applies it to the owner's current position:
        /// origin (5,0,0) with the owner captured at (4,0,0), and the owner now at (10,0,0), gives
        /// (11,0,0).
        /// </summary>
        private static Vector3 ResolveReplayOrigin(
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings)
        {
            if (!settings.FollowOwner || !snapshot.OwnerCore)
            {
                return snapshot.OriginPosition;
            }

            Vector3 localOffset = snapshot.OriginPosition - snapshot.OwnerPosition;
            return snapshot.OwnerCore.transform.position + localOffset;
        }

        /// <summary>
        /// Shifts only the translation column of the captured matrix, leaving rotation and scale
        /// alone. The shift is the resolved origin plus PositionOffset minus the captured origin,
        /// so without FollowOwner it is just PositionOffset.
        /// </summary>
        private static Matrix4x4 ResolveMeshMatrix(
            WeaponAttackReplaySnapshot snapshot,
            ShadowAttackReplaySettings settings)
        {
            Matrix4x4 matrix = snapshot.MeshMatrix;
            Vector3 localPosition = matrix.GetColumn(3);
            Vector3 replayOffset = ResolveReplayOrigin(snapshot, settings) + settings.PositionOffset - snapshot.OriginPosition;
            matrix.SetColumn(3, localPosition + replayOffset);
            return matrix;
        }

        /// <summary>
        /// Uses the main texture property first, then the base texture property. It returns null
        /// when the material is missing or has neither property.
        /// </summary>
        private static Texture TryResolveMainTexture(Material material)
        {
            if (!material)
            {
                return null;
            }

            if (material.HasProperty(ShaderID.MainTex))
            {
                return material.GetTexture(ShaderID.MainTex);
            }

            return material.HasProperty(ShaderID.BaseTex)
                ? material.GetTexture(ShaderID.BaseTex)
                : null;
        }
    }

    /// <summary>
    /// A time span for an attack action, where an EndTime of -1 marks it as still open. StartTime
    /// is at least 0, so an open window never counts as closed. A non-negative end passed to the
    /// constructor is clamped to no earlier than the start.
    /// </summary>
    public sealed class ShadowAttackActionWindow
    {
        public ShadowAttackActionWindow(float startTime, float endTime = -1f)
        {
            StartTime = Mathf.Max(0f, startTime);
            EndTime = endTime >= 0f ? Mathf.Max(StartTime, endTime) : -1f;
        }

        public float StartTime { get; }
        public float EndTime { get; private set; }
        public bool IsClosed => EndTime >= StartTime;

        /// <summary>
        /// A window can be closed only once, and later calls are ignored. The end is clamped to the
        /// start, so a window that starts at 0.2 and is closed at 0.1 has a duration of 0.
        /// </summary>
        internal void Close(float endTime)
        {
            if (IsClosed)
            {
                return;
            }

            EndTime = Mathf.Max(StartTime, endTime);
        }

        /// <summary>
        /// Only a closed window reports a duration; an open one returns false with 0.
        /// </summary>
        public bool TryGetDuration(out float duration)
        {
            duration = 0f;

            if (!IsClosed)
            {
                return false;
            }

            duration = EndTime - StartTime;
            return true;
        }
    }

    /// <summary>
    /// Immutable sprite state for one layer. It is enabled only when the flag is set and the sprite
    /// exists, and a zero scale is replaced with one so the layer never collapses.
    /// </summary>
    public readonly struct ShadowAttackSpriteLayerFrame
    {
        public ShadowAttackSpriteLayerFrame(
            Sprite sprite,
            bool enabled,
            int sortingLayerId,
            int sortingOrder,
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 localScale)
        {
            Sprite = sprite;
            Enabled = enabled && sprite;
            SortingLayerId = sortingLayerId;
            SortingOrder = sortingOrder;
            LocalPosition = localPosition;
            LocalRotation = localRotation;
            LocalScale = localScale == Vector3.zero ? Vector3.one : localScale;
        }

        public static ShadowAttackSpriteLayerFrame Disabled => new(
            null,
            false,
            0,
            0,
            Vector3.zero,
            Quaternion.identity,
            Vector3.one);

        public Sprite Sprite { get; }
        public bool Enabled { get; }
        public int SortingLayerId { get; }
        public int SortingOrder { get; }
        public Vector3 LocalPosition { get; }
        public Quaternion LocalRotation { get; }
        public Vector3 LocalScale { get; }
    }

    /// <summary>
    /// One sampled moment of an attack: a time that is never negative, a root transform where a
    /// zero scale becomes one, and the three layer states.
    /// </summary>
    public sealed class ShadowAttackAnimationFrame
    {
        public ShadowAttackAnimationFrame(
            float time,
            Vector3 rootLocalPosition,
            Quaternion rootLocalRotation,
            Vector3 rootLocalScale,
            ShadowAttackSpriteLayerFrame baseLayer,
            ShadowAttackSpriteLayerFrame weaponLayer,
            ShadowAttackSpriteLayerFrame optionalLayer)
        {
            Time = Mathf.Max(0f, time);
            RootLocalPosition = rootLocalPosition;
            RootLocalRotation = rootLocalRotation;
            RootLocalScale = rootLocalScale == Vector3.zero ? Vector3.one : rootLocalScale;
            BaseLayer = baseLayer;
            WeaponLayer = weaponLayer;
            OptionalLayer = optionalLayer;
        }

        public float Time { get; }
        public Vector3 RootLocalPosition { get; }
        public Quaternion RootLocalRotation { get; }
        public Vector3 RootLocalScale { get; }
        public ShadowAttackSpriteLayerFrame BaseLayer { get; }
        public ShadowAttackSpriteLayerFrame WeaponLayer { get; }
        public ShadowAttackSpriteLayerFrame OptionalLayer { get; }
    }

    /// <summary>
    /// A time-ordered list of frames, plus an optional action event time and a completion flag. The
    /// playback methods cut the list to a duration and frame budget.
    /// </summary>
    public sealed class ShadowAttackAnimationSequence
    {
        private readonly List<ShadowAttackAnimationFrame> frames;

        public ShadowAttackAnimationSequence(
            IEnumerable<ShadowAttackAnimationFrame> frames,
            float actionEventTime = -1f,
            bool isComplete = false)
        {
            // Null frames are dropped and the rest are sorted by Time, with OrderBy keeping the
            // input order for ties. A null sequence gives an empty list.
            this.frames = frames?
                .Where(frame => frame != null)
                .OrderBy(frame => frame.Time)
                .ToList() ?? new List<ShadowAttackAnimationFrame>();
            ActionEventTime = actionEventTime;
            IsComplete = isComplete;
        }

        public IReadOnlyList<ShadowAttackAnimationFrame> Frames => frames;
        /// <summary>
        /// The duration is the last frame's time, measured from zero rather than from the first
        /// frame, and 0 when there are no frames.
        /// </summary>
        public float Duration => frames.Count > 0 ? frames[^1].Time : 0f;
        public float ActionEventTime { get; private set; }
        public bool HasActionEvent => ActionEventTime >= 0f;
        public bool IsComplete { get; private set; }
        public bool HasFrames => frames.Count > 0;

        /// <summary>
        /// Appends without re-sorting, so the ordered scans below rely on frames arriving in
        /// non-decreasing Time. Once the count reaches maxFrames, the next frame is dropped and the
        /// sequence is marked complete; with 120, the 121st call does this. Null frames, and any
        /// frame after completion, are ignored.
        /// </summary>
        internal void AddFrame(ShadowAttackAnimationFrame frame, int maxFrames)
        {
            if (frame == null || IsComplete)
            {
                return;
            }

            if (frames.Count >= maxFrames)
            {
                Complete();
                return;
            }

            frames.Add(frame);
        }

        /// <summary>
        /// Only the first mark counts, and later calls are ignored. A negative time is stored as 0,
        /// which still counts as having an event.
        /// </summary>
        internal void MarkActionEvent(float actionEventTime)
        {
            if (HasActionEvent)
            {
                return;
            }

            ActionEventTime = Mathf.Max(0f, actionEventTime);
        }

        internal void Complete()
        {
            IsComplete = true;
        }

        /// <summary>
        /// Does not interpolate: it returns the first frame whose Time is at or after the requested
        /// time. With frames at 0, 0.1 and 0.2, a time of 0.15 gives the 0.2 frame. Later times
        /// give the last frame, and an empty list gives null.
        /// </summary>
        public ShadowAttackAnimationFrame GetFrameAt(float time)
        {
            if (frames.Count == 0)
            {
                return null;
            }

            if (time <= frames[0].Time)
            {
                return frames[0];
            }

            for (int index = 1; index < frames.Count; index++)
            {
                if (time <= frames[index].Time)
                {
                    return frames[index];
                }
            }

            return frames[^1];
        }

        /// <summary>
        /// Counts leading frames whose Time is within maxDuration (at least 0.01), stopping at
        /// maxFrames (at least 1) or at the end of the list. Any non-empty sequence gives at least
        /// 1, even when its first frame is too late. Times 0, 0.5, 1.0 and 2.5 with a 2-second
        /// limit and 120 frames give 3.
        /// </summary>
        public int GetPlaybackFrameCount(float maxDuration, int maxFrames)
        {
            if (frames.Count == 0)
            {
                return 0;
            }

            float duration = Mathf.Max(0.01f, maxDuration);
            int frameLimit = Mathf.Min(Mathf.Max(1, maxFrames), frames.Count);
            int count = 0;

            for (int index = 0; index < frameLimit; index++)
            {
                if (frames[index].Time > duration)
                {
                    break;
                }

                count++;
            }

            return Mathf.Max(1, count);
        }

        public float GetPlaybackDuration(float maxDuration, int maxFrames)
        {
            return GetPlaybackDuration(GetPlaybackFrameCount(maxDuration, maxFrames));
        }

        /// <summary>
        /// The time of the last playable frame, with the count clamped to the list size; a count of
        /// 0 gives 0.
        /// </summary>
        public float GetPlaybackDuration(int playbackFrameCount)
        {
            int frameCount = Mathf.Clamp(playbackFrameCount, 0, frames.Count);
            return frameCount > 0 ? frames[frameCount - 1].Time : 0f;
        }

        /// <summary>
        /// Reports the event only if playback reaches it. It gives false with no frames or no
        /// event, when the event is past maxDuration, when a completed recording ends before it, or
        /// when the frame cap hits before it. With maxFrames 2, times 0, 0.1 and 0.3, and the event
        /// at 0.2, the capped frame at 0.1 is earlier, so the result is false.
        /// </summary>
        public bool TryGetPlaybackActionEventTime(float maxDuration, int maxFrames, out float actionEventTime)
        {
            actionEventTime = 0f;

            if (frames.Count == 0 || !HasActionEvent || ActionEventTime > Mathf.Max(0.01f, maxDuration))
            {
                return false;
            }

            if (IsComplete && Duration < ActionEventTime)
            {
                return false;
            }

            int frameLimit = Mathf.Max(1, maxFrames);
            if (frames.Count >= frameLimit && frames[frameLimit - 1].Time < ActionEventTime)
            {
                return false;
            }

            actionEventTime = ActionEventTime;
            return true;
        }

        public bool IsPlaybackComplete(float maxDuration, int maxFrames)
        {
            return IsPlaybackComplete(GetPlaybackFrameCount(maxDuration, maxFrames), maxFrames);
        }

        /// <summary>
        /// Playback counts as finished when recording is complete, when the budget cut off frames,
        /// or when the count reached the frame cap.
        /// </summary>
        public bool IsPlaybackComplete(int playbackFrameCount, int maxFrames)
        {
            int frameCount = Mathf.Clamp(playbackFrameCount, 0, frames.Count);
            return IsComplete || frameCount < frames.Count || frameCount >= Mathf.Max(1, maxFrames);
        }

        public ShadowAttackAnimationFrame GetPlaybackFrameAt(
            float time,
            float maxDuration,
            int maxFrames,
            ref int frameIndex)
        {
            return GetPlaybackFrameAt(
                time,
                GetPlaybackFrameCount(maxDuration, maxFrames),
                ref frameIndex);
        }

        /// <summary>
        /// frameIndex is a cursor kept between calls, and the scan moves forward from it, so rising
        /// times only pass over new frames. A time at or before the first frame resets the cursor
        /// to 0. A time between the first frame and the cursor's frame returns the cursor's frame
        /// without moving back. Otherwise it picks the first frame at or after the time, limited to
        /// the last playable frame.
        /// </summary>
        public ShadowAttackAnimationFrame GetPlaybackFrameAt(
            float time,
            int playbackFrameCount,
            ref int frameIndex)
        {
            int frameCount = Mathf.Clamp(playbackFrameCount, 0, frames.Count);

            if (frameCount == 0)
            {
                return null;
            }

            int index = Mathf.Clamp(frameIndex, 0, frameCount - 1);
            if (time <= frames[0].Time)
            {
                frameIndex = 0;
                return frames[0];
            }

            while (index < frameCount && time > frames[index].Time)
            {
                index++;
            }

            if (index >= frameCount)
            {
                index = frameCount - 1;
            }

            frameIndex = index;
            return frames[index];
        }
    }

}
