/*
 * Spawns a falling-sword effect for a projectile and animates it from above toward a contact
 * point. FallingSwordPreview spawns a pooled FallingSwordPreviewEffect at the projectile, hides
 * the projectile sprite, and starts the effect on the projectile clock aimed at the owner core's
 * current target. It also retargets the effect once, at the first core this projectile damages. On
 * disable it hands the effect to the neutral clock so the effect can finish on its own, and it
 * restores the sprite. The effect drops the sword, freezes its contact point when the fall ends
 * and raycasts for a platform to land on. It then draws either through SkyfallStrikeShapes or
 * through its own legacy renderers, and stops when its lifetime runs out. A lease number, bumped
 * on every Begin, lets owners tell whether a pooled effect is still playing for them.
 */
using DG.Tweening;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>Battle-only lifecycle owner for the ornate caster-to-target falling sword.</summary>
    public sealed class FallingSwordPreview : ProjectileComponent<FallingSwordPreviewData>
    {
        FallingSwordPreviewEffect effect;
        /// <summary>
        /// Kept so Unregister runs on the same core that Register used, even if core changes while
        /// the projectile is enabled.
        /// </summary>
        Core subscribedCore;
        int lease;
        /// <summary>
        /// receivedHit limits retargeting to the first matching hit; the renderer state is restored
        /// on disable.
        /// </summary>
        bool originalRendererEnabled, receivedHit;

        protected override void HandleEnable()
        {
            receivedHit = false;
            subscribedCore = core;
            if (subscribedCore)
                ProjectileOnDamageTriggerEvent.Register(subscribedCore, HandleDamage);

            // Captured before the sprite is hidden, so disable can restore the state it had before
            // the effect took over.
            originalRendererEnabled = sr.enabled;
            // With no data or no prefab the effect stays null and the projectile keeps drawing its
            // own sprite.
            effect = data != null && data.Prefab
                ? AssetsManager.Spawn(data.Prefab, transform.position, PoolType.Generic)
                : null;
            if (!effect) return;
            sr.enabled = false;

            // Ground hold time comes from DespawnProjectileOnStickData.DespawnTime. When that
            // component is absent, hold is 0, and the effect skips its hold-then-fade ground
            // display.
            var finish = projectileDataSo.GetComponentData<DespawnProjectileOnStickData>();
            float hold = finish?.DespawnTime ?? 0f;
            effect.Play(transform.position, core ? core.CurrentTargetCore : null, data.ResolvedFallDuration,
                ProjectileClock, hold, projectileDataSo.DissloveDuration);
            // Read after Play because Play goes through Begin, which increments Lease.
            lease = effect.Lease;
        }

        void HandleDamage((Core, Projectile, DamageInfo) hit)
        {
            // Skips repeat hits, hits by other projectiles reported on the same core, and effects
            // that were returned to the pool or replayed for another owner.
            if (receivedHit || hit.Item2 != projectile || !effect || !effect.Matches(lease)) return;
            receivedHit = true;
            // SetTarget ignores this once the contact is frozen, so a hit that arrives after the
            // fall has ended no longer moves the sword.
            effect.SetTarget(hit.Item1);
        }

        protected override void HandleDisable()
        {
            if (subscribedCore)
                ProjectileOnDamageTriggerEvent.Unregister(subscribedCore, HandleDamage);
            subscribedCore = null;
            // The effect may outlive the projectile; it continues on the global clock.
            if (effect && effect.Matches(lease)) effect.DetachOwnerClock();
            effect = null;
            sr.enabled = originalRendererEnabled;
        }
    }

    [System.Serializable]
    public sealed class FallingSwordPreviewData : ProjectileComponentData<FallingSwordPreview>
    {
        [field: SerializeField] public FallingSwordPreviewEffect Prefab { get; private set; }
        /// <summary>
        /// Min only limits the inspector; ResolvedFallDuration clamps to 0.05–0.8, so for example 2
        /// becomes 0.8, and Begin clamps to the same range again.
        /// </summary>
        [field: SerializeField, Min(0.05f)] public float FallDuration { get; private set; } = 0.23f;

        public float ResolvedFallDuration => Mathf.Clamp(FallDuration, 0.05f, 0.8f);
        public override int GetOrder() => -5;
    }

    public sealed class FallingSwordPreviewEffect : MonoBehaviour
    {
        /// <summary>
        /// Minimum time the strike stays visible after landing on the SkyfallStrikeShapes path.
        /// </summary>
        public const float ImpactLifetime = 0.75f;

        [SerializeField] Transform sword;
        [SerializeField] SpriteRenderer blade;
        [SerializeField] SpriteRenderer[] shards;
        [SerializeField] LineRenderer[] streaks;
        [SerializeField] LineRenderer[] cracks;
        [SerializeField] LineRenderer ring;
        [SerializeField] LineRenderer[] impactRays;
        [SerializeField] SpritePoseTrail trail;
        [SerializeField] SkyfallStrikeShapes remake;
        [SerializeField] float height = 7f;

        /// <summary>
        /// 33 points at steps of 2π/32, so the last point repeats the first and the ring closes.
        /// </summary>
        readonly Vector3[] ringPoints = new Vector3[33];
        readonly LightningArcAnchor targetAnchor = new LightningArcAnchor();
        Core boundTarget;
        IGameplayClock clock;
        float fallDuration, age, landingAge, groundHoldDuration, groundFadeDuration;
        Vector3 contact, previousTip;
        bool playing, autonomous, contactFrozen, landed, hasDefaults;
        int defaultLayer, defaultOrder;

        public int Lease { get; private set; }
        internal bool Landed => landed;
        /// <summary>
        /// Tip sits 0.18 below the sword pivot; without a sword it falls back to the effect's own
        /// position.
        /// </summary>
        internal Vector3 TipPosition => sword ? sword.position - Vector3.up * 0.18f : transform.position;
        internal bool Playing => playing;
        /// <summary>
        /// Turns false as soon as playback ends, even if the lease still matches.
        /// </summary>
        public bool Matches(int lease) => playing && lease == Lease;

        /// <summary>
        /// Uses no ground hold and a 0.5 fade.
        /// </summary>
        public void Play(Vector3 fallback, Core target, float duration, IGameplayClock ownerClock)
            => Play(fallback, target, duration, ownerClock, 0f, 0.5f);

        public void Play(Vector3 fallback, Core target, float duration,
            IGameplayClock ownerClock, float groundHold, float groundFade)
        {
            // Must happen before Begin, because Begin snapshots transform.position as the initial
            // contact and fallback target.
            transform.position = fallback;
            Begin(duration, false, SettingPanel.VFXIntensity, groundHold, groundFade);
            // Clock and autonomous are set after Begin because Begin resets both; SetTarget
            // likewise runs after Begin, since Begin clears the bound target.
            clock = ownerClock;
            autonomous = true;
            SetTarget(target);
            DrawAt(0f, SettingPanel.VFXIntensity);
        }

        /// <summary>
        /// Calling Begin directly leaves the effect non-autonomous: Update will not advance it, and
        /// the caller must drive it through Advance or DrawAt.
        /// </summary>
        public void Begin(float duration, bool unusedGroundHint, float intensity = 1f)
        { Begin(duration, unusedGroundHint, intensity, 0f, 0.5f); }

        public void Begin(float duration, bool unusedGroundHint, float intensity,
            float groundHold, float groundFade)
        {
            ++Lease;
            targetAnchor.Clear();
            boundTarget = null;
            // With no target, the sword falls onto the spot where the effect was placed.
            targetAnchor.Set(LightningArcEndpoint.FromSnapshot(transform.position));
            clock = null;
            autonomous = false;
            fallDuration = Mathf.Clamp(duration, 0.05f, 0.8f);
            groundHoldDuration = NonNegativeFinite(groundHold);
            groundFadeDuration = NonNegativeFinite(groundFade);
            age = landingAge = 0f;
            playing = true;
            contactFrozen = landed = false;
            contact = transform.position;

            if (blade)
            {
                // Default sorting is captured only once per instance, so later target-driven
                // sorting changes are undone on each reuse from the pool.
                if (!hasDefaults)
                {
                    defaultLayer = blade.sortingLayerID;
                    defaultOrder = blade.sortingOrder;
                    hasDefaults = true;
                }
                ApplySorting(defaultLayer, defaultOrder);
            }
            if (trail) trail.Begin(blade);
            // Equals the tip position at age 0: descent is height, so the tip is contact + (height
            // − 0.18) up.
            previousTip = contact + Vector3.up * (height - 0.18f);
            DrawAt(0f, intensity);
            // Re-read from the drawn sword so the first landing raycast starts where the blade
            // actually is.
            previousTip = TipPosition;
        }

        public void SetTarget(Core target)
        {
            // No-op when not playing, after the contact froze, for a null target, or for the
            // already bound target.
            if (!playing || contactFrozen || !target || ReferenceEquals(target, boundTarget)) return;
            boundTarget = target;
            // An active, targetable core gets a live contact endpoint. Otherwise its damage
            // position is snapshotted once and no longer followed.
            bool lethalLater = target.gameObject.activeInHierarchy && target.IsCombatTargetable;
            targetAnchor.Set(lethalLater
                ? LightningArcEndpoint.FromContact(target, true, target.DamagePosition + Vector3.up * height, Lease)
                : LightningArcEndpoint.FromSnapshot(target.DamagePosition));
        }

        public void DetachOwnerClock()
            => clock = GameplayClock.For(TimeDomain.Neutral);

        /// <summary>
        /// Paired with the unsubscribe in OnDisable, so only enabled effects react to leaving a
        /// room.
        /// </summary>
        void OnEnable() { POBSceneManager.OnExitRoom += Cancel; }

        void Update()
        {
            // Only effects started through Play advance themselves here.
            if (!autonomous || !playing) return;
            // With a null clock the delta is 0, so nothing is drawn. Advance returns false only
            // once playback has finished, and the object then goes back to the pool.
            if (!Advance(clock?.DeltaTime ?? 0f, SettingPanel.VFXIntensity))
                AssetsManager.ReturnObjectToPool(gameObject);
        }

        internal bool Advance(float delta, float intensity = 1f)
        {
            if (!playing) return false;
            // A zero, negative, NaN or infinite delta skips the frame but still reports the effect
            // as playing.
            if (delta <= 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return true;
            DrawAt(age + delta, intensity);
            return playing;
        }

        public void DrawAt(float nextAge, float intensity = 1f)
        {
            if (!playing || !sword || !blade) return;
            // age never decreases, so asking for an earlier age does not rewind; the delta only
            // feeds the trail.
            float delta = Mathf.Max(0f, nextAge - age);
            age = Mathf.Max(age, nextAge);
            intensity = Mathf.Clamp01(intensity);

            // Until the fall ends, the contact follows the anchor every frame and takes the
            // target's sorting plus one, so the sword draws above it.
            if (!contactFrozen)
            {
                contact = targetAnchor.Resolve();
                var style = targetAnchor.Style;
                if (style.HasSorting) ApplySorting(style.Layer, style.Order + 1);
                if (age >= fallDuration)
                {
                    contactFrozen = true;
                    // When the contact freezes, the landing ray starts just above the contact.
                    previousTip = contact + Vector3.up * 0.02f;
                    targetAnchor.Clear();
                    boundTarget = null;
                }
            }
            float postFall = Mathf.Max(0f, age - fallDuration);
            // The first 18% of the fall holds at the top, then the drop eases in cubically. For
            // fallDuration 0.23 and age 0.115, the ratio is 0.5, local is (0.5−0.18)/0.82 ≈ 0.39,
            // the cube is ≈ 0.059, and descent ≈ 7 × 0.941 ≈ 6.59.
            float local = Mathf.Clamp01((age / fallDuration - 0.18f) / 0.82f);
            float smoothProgress = local * local * local;
            // After the fall, the sword waits 0.055 s and then sinks below the contact at 28 units
            // per second; at postFall 0.1 the descent is −0.045 × 28 = −1.26.
            float descent = age < fallDuration ? height * (1f - smoothProgress)
                : -Mathf.Max(0f, postFall - 0.055f) * 28f;
            Vector3 tip = contact + Vector3.up * (descent - 0.18f);
            // The landing test runs at most once, only within 0.18 s after the fall and only while
            // the tip moves down. It casts from the previous tip to the current one on the
            // platform layer. A hit must be on a non-trigger collider whose normal points within
            // 60° of straight up (normal.y > 0.5).
            if (age >= fallDuration && !landed && tip.y <= previousTip.y && postFall <= 0.18f)
            {
                Vector3 ray = tip - (previousTip + Vector3.up * 0.02f);
                RaycastHit2D ground = Physics2D.Raycast(previousTip + Vector3.up * 0.02f, ray.normalized,
                    ray.magnitude, (int)CollisionSenses.PlatformLayer);
                if (ground.collider && !ground.collider.isTrigger && ground.normal.y > 0.5f)
                {
                    landed = true;
                    landingAge = age;
                    contact = ground.point;
                    targetAnchor.Clear();
                    boundTarget = null;
                    contactFrozen = true;
                }
            }
            // Once landed, the sword is pinned so its pivot sits exactly on the ground point.
            Vector3 hilt = landed ? contact - Vector3.up * 0.18f : tip;
            sword.position = hilt + Vector3.up * 0.18f;
            previousTip = hilt;
            float landingElapsed = landed ? Mathf.Max(0f, age - landingAge) : 0f;
            float impact = landed ? landingElapsed : postFall;
            // Flare starts at 1 when the fall ends or the sword lands and decays fast; at impact
            // 0.05 it is exp(−1.9) ≈ 0.15.
            float flare = age >= fallDuration || landed
                ? Mathf.Exp(-impact * 38f) : 0f;
            // The blade narrows from full width to 78% during the fall, then widens by up to 25%
            // with the flare.
            sword.localScale = new Vector3(age < fallDuration && !landed ? Mathf.Lerp(1f, 0.78f, local) : 1f + flare * 0.25f, 1, 1);
            // After landing, a wobble of about 2.3° oscillating at 95 rad/s damps out by
            // exp(−20t).
            sword.rotation = Quaternion.Euler(0, 0, landed ? Mathf.Sin(landingElapsed * 95f) * 2.3f * Mathf.Exp(-landingElapsed * 20f) : 0);
            // Landed blades fade 0.25–0.6 s after landing; unlanded ones fade 0.12–0.35 s after
            // the fall ends.
            float bladeAlpha = landed
                ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.6f, landingElapsed))
                : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 0.35f, postFall));
            // The hold-then-fade opacity replaces bladeAlpha only when the sword landed and a
            // positive hold was given.
            bool groundDisplay = landed && groundHoldDuration > 0f;
            float displayedBladeAlpha = groundDisplay ? GroundBladeOpacity(landingElapsed) : bladeAlpha;
            blade.enabled = displayedBladeAlpha > 0.001f;
            blade.color = new Color(1f, 1f, 1f, displayedBladeAlpha);

            // SkyfallStrikeShapes path. The blade is tinted from pale gold to red over the first
            // 0.1 s of impact time, and the legacy renderers and trail are hidden. Drawing goes to
            // remake, and the method returns before any legacy drawing.
            if (remake)
            {
                float debris = landed ? landingElapsed : postFall;
                float redPresence = age >= fallDuration || landed
                    ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.035f, landed ? 0.18f : 0.14f, debris))
                    : 0f;
                if (groundDisplay) redPresence = displayedBladeAlpha;
                blade.enabled = redPresence > 0.001f;
                Color bandColor = Color.Lerp(new Color(1f, 0.96f, 0.74f), new Color(0.82f, 0.04f, 0.035f),
                    Mathf.Clamp01(debris / 0.1f));
                bandColor.a = redPresence;
                blade.color = bandColor;
                if (trail) trail.Clear();
                HideLegacyLayers();
                remake.Draw(hilt, contact, age / fallDuration, postFall, landed, landingElapsed, intensity);
                // Landed strikes last at least ImpactLifetime, or hold plus fade if longer;
                // unlanded ones end 0.35 s after the fall.
                float remakeLifetime = groundDisplay ? Mathf.Max(ImpactLifetime, groundHoldDuration + groundFadeDuration)
                    : ImpactLifetime;
                if (landed && landingElapsed >= remakeLifetime || !landed && postFall >= 0.35f)
                { playing = false; Hide(); }
                return;
            }

            // Emission stops after the fall, but the trail keeps advancing so existing points can
            // finish.
            if (trail)
            {
                if (landed || age >= fallDuration) trail.StopEmission();
                trail.Advance(delta, intensity);
            }

            if (streaks != null)
                foreach (LineRenderer line in streaks)
                    if (line)
                    {
                        // Streaks brighten with fall progress, then decay exponentially after
                        // impact.
                        float alpha = landed || age >= fallDuration ? Mathf.Exp(-impact * 35f) : local * 0.95f;
                        line.enabled = alpha * bladeAlpha * intensity > .005f;
                        line.startColor = line.endColor = new Color(1f, .06f, .1f, alpha * bladeAlpha * intensity);
                    }

            // Child renderers are placed with localPosition, so the contact is converted into this
            // transform's space.
            Vector3 origin = transform.InverseTransformPoint(contact);
            if (impactRays != null)
                for (int i = 0; i < impactRays.Length; i++)
                {
                    LineRenderer ray = impactRays[i];
                    if (!ray) continue;
                    ray.enabled = flare * intensity > .005f;
                    if (ray.enabled)
                    {
                        ray.transform.localPosition = origin;
                        // Rays lengthen by up to 65% within about 0.054 s of impact. Ray 0 is a
                        // horizontal bar through the contact. The others fan out at 60° steps
                        // offset by 0.18 rad, flattened to 70% height.
                        float length = (landed ? 1.65f : 1.2f) * (1f + Mathf.Min(impact * 12f, .65f));
                        float angle = (i - 1) * Mathf.PI / 3f + .18f;
                        ray.positionCount = 2;
                        ray.SetPosition(0, i == 0 ? Vector3.left * length : Vector3.zero);
                        ray.SetPosition(1, i == 0 ? Vector3.right * length : new Vector3(Mathf.Cos(angle) * length, Mathf.Sin(angle) * length * .7f));
                        // The square root makes width shrink more slowly than alpha.
                        ray.widthMultiplier = (i == 0 ? .18f : .075f) * Mathf.Sqrt(flare);
                        ray.startColor = ray.endColor = i == 0
                            ? new Color(1f, .82f, .6f, flare * intensity)
                            : new Color(1f, .2f, .06f, flare * intensity);
                    }
                }

            if (shards != null)
                for (int i = 0; i < shards.Length; i++)
                {
                    SpriteRenderer shard = shards[i]; if (!shard) continue;
                    // Shards alternate sides by index parity and drift outward. They rise on a
                    // parabola that is clamped at −0.04. For i=0 at 0.2 s after landing, y = 7×0.2
                    // − 19×0.04 = 0.64.
                    float side = (i & 1) == 0 ? -1f : 1f;
                    float shardX = side * (.22f + i * .045f + landingElapsed * (4.5f + i % 4 * .9f));
                    float shardY = Mathf.Max(-.04f, (7f + i % 3 * 1.6f) * landingElapsed - 19f * landingElapsed * landingElapsed);
                    shard.transform.localPosition = origin + new Vector3(
                        shardX,
                        shardY, -.1f);
                    shard.transform.localRotation = Quaternion.Euler(0, 0, i * 47f + side * landingElapsed * 560f);
                    // Shards, like cracks, appear only after landing.
                    shard.enabled = landed && bladeAlpha * intensity > .005f;
                    shard.color = new Color(.58f + i % 3 * .08f, .43f + i % 3 * .05f, .31f, bladeAlpha * intensity);
                }

            if (cracks != null)
                foreach (LineRenderer crack in cracks)
                    if (crack)
                    {
                        crack.transform.localPosition = origin;
                        crack.enabled = landed && bladeAlpha * intensity > .005f;
                        crack.startColor = crack.endColor = new Color(.26f, .13f, .09f, bladeAlpha * intensity);
                    }

            if (ring)
            {
                // The ring shows only after landing. It fades by exp(−10t) and grows from radius
                // 0.15 toward 3.45, drawn as an ellipse flattened to 13% height.
                float alpha = landed ? Mathf.Exp(-landingElapsed * 10f) * bladeAlpha * intensity : 0f;
                ring.enabled = alpha > .005f;
                float radius = .15f + 3.3f * (1f - Mathf.Exp(-landingElapsed * 24f));
                ring.widthMultiplier = Mathf.Lerp(.22f, .035f, Mathf.Clamp01(landingElapsed / .18f));
                for (int i = 0; i < ringPoints.Length; i++)
                {
                    float angle = i * Mathf.PI * 2f / (ringPoints.Length - 1);
                    ringPoints[i] = origin + new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * .13f + .04f, -.05f);
                }
                ring.positionCount = ringPoints.Length; ring.SetPositions(ringPoints);
                ring.startColor = ring.endColor = new Color(.78f, .49f, .27f, alpha);
            }

            // The legacy path keeps a landed strike for at least 0.6 s; unlanded strikes end 0.35
            // s after the fall, as on the other path.
            float lifetime = groundDisplay ? Mathf.Max(.6f, groundHoldDuration + groundFadeDuration) : .6f;
            if (landed && landingElapsed >= lifetime || !landed && postFall >= .35f)
            { playing = false; Hide(); }
        }

        static float NonNegativeFinite(float value)
        {
            // NaN and infinity become 0, and negative values are clamped to 0.
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Max(0f, value);
        }

        float GroundBladeOpacity(float elapsed)
        {
            // Full opacity through the hold, then a smoothstep fade. With hold 1, fade 0.5 and
            // elapsed 1.25, the opacity is 1 − smoothstep(0.5) = 0.5; a zero fade drops straight
            // to 0.
            if (elapsed <= groundHoldDuration) return 1f;
            if (groundFadeDuration <= 0f) return 0f;
            return 1f - Mathf.SmoothStep(0f, 1f,
                (elapsed - groundHoldDuration) / groundFadeDuration);
        }

        /// <summary>
        /// Layering around the given order: cracks sit one below, blade and ring at the order,
        /// shards and streaks one above, impact rays two above.
        /// </summary>
        void ApplySorting(int layer, int order)
        {
            if (remake) remake.SetSorting(layer, order);
            blade.sortingLayerID = layer;
            blade.sortingOrder = order;
            if (shards != null)
                foreach (SpriteRenderer shard in shards)
                {
                    if (!shard) continue;
                    shard.sortingLayerID = layer;
                    shard.sortingOrder = order + 1;
                }
            if (streaks != null)
                foreach (LineRenderer streak in streaks)
                {
                    if (!streak) continue;
                    streak.sortingLayerID = layer;
                    streak.sortingOrder = order + 1;
                }
            if (cracks != null)
                foreach (LineRenderer crack in cracks)
                {
                    if (!crack) continue;
                    crack.sortingLayerID = layer;
                    crack.sortingOrder = order - 1;
                }
            if (ring)
            {
                ring.sortingLayerID = layer;
                ring.sortingOrder = order;
            }
            if (impactRays != null)
                foreach (LineRenderer ray in impactRays)
                {
                    if (!ray) continue;
                    ray.sortingLayerID = layer;
                    ray.sortingOrder = order + 2;
                }
        }

        void Cancel()
        { if (autonomous && playing) AssetsManager.ReturnObjectToPool(gameObject); }
        void OnDisable()
        {
            POBSceneManager.OnExitRoom -= Cancel;
            // Clearing playing here makes every outstanding Matches call fail once the effect is
            // disabled or pooled.
            playing = autonomous = false; clock = null;
            targetAnchor.Clear(); boundTarget = null;
            Hide();
        }

        void Hide()
        {
            if (remake) remake.Hide();
            if (trail) trail.Clear();
            if (blade) blade.enabled = false;
            HideLegacyLayers();
        }

        void HideLegacyLayers()
        {
            if (shards != null) foreach (SpriteRenderer shard in shards) if (shard) shard.enabled = false;
            if (streaks != null) foreach (LineRenderer line in streaks) if (line) line.enabled = false;
            if (cracks != null) foreach (LineRenderer crack in cracks) if (crack) crack.enabled = false;
            if (ring) ring.enabled = false;
            if (impactRays != null) foreach (LineRenderer ray in impactRays) if (ray) ray.enabled = false;
        }
    }
}
