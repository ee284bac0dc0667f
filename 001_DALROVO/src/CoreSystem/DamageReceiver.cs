/*
 * Receives hits for one entity. Damage first drops hits the entity cannot take. For destructibles
 * it forces the hit to one point; for other entities it runs the data through the modifier chain.
 * It then raises the static OnDamage event and hands the result to DecreaseStats, which emits
 * aggro, shows damage text, drains shield before health, plays hit feedback and pays life steal
 * back to the source. Each stage runs inside a diagnostic measuring scope only when diagnostics
 * are enabled, and both branches do the same work. A box collider built from colliderBounds is the
 * hit area, and a token-based dodge state switches it off while dodge is requested.
 */
using System;
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.Modifiers;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using DALROVO.Utilities.Interfaces;
using DG.Tweening;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Rendering;

namespace DALROVO.CoreSystem
{
    [RequireComponent(typeof(KnockBackReceiver))]
    public class DamageReceiver : CoreComponent
    {
        private Stats          stats;
        private Death          death;
        /// <summary>
        /// Added to DamageModifiers in Awake, so non-destructible hits pass through this stat-based
        /// modifier along with any modifiers added later.
        /// </summary>
        private BasicDamageModifier basicDamageModifier;
        [DisableInEditMode][ShowInInspector]
        public ModifierContainer<DamageModifier, DamageData> DamageModifiers { get; } = new();
        /// <summary>
        /// Static, so one subscriber hears hits on every receiver; raised only for non-destructible
        /// entities, after modifiers run and before any stat changes.
        /// </summary>
        public static event Action<Core, DamageData> OnDamage;
        /// <summary>
        /// Local offset (position) and size of the hit area; ResetCollider restores these values
        /// and Position is measured from them.
        /// </summary>
        [SerializeField] Rect colliderBounds;
        [SerializeField, Tooltip("每次有效受击时生成的对象池粒子；破坏物会自动使用此配置。")]
        GameObject damageParticles;

        [SerializeField, Tooltip("每次有效受击时播放的音效；破坏物会自动使用此配置。")]
        AudioClip damageAudioClip;

        [SerializeField, Tooltip("默认闪避（无敌）状态，勾选后碰撞体初始禁用，不会受到伤害")]
        bool defaultDodge;
        /// <summary>
        /// Private source token used by SetDodge, so callers without their own token all write
        /// through this one dodge source.
        /// </summary>
        readonly object legacyDodgeToken = new object();
        
        public DamageData CurrentDamageData { get; private set; }
        public BoxCollider2D Coll { get; private set; }
        public bool CurrentDodge { get; private set; }
        /// <summary>
        /// World-space centre of the configured hit area, e.g. offset (0,1) on an object at (5,0)
        /// gives (5,1,0); it follows colliderBounds, not changes made by SetColliderHeight.
        /// </summary>
        public Vector3 Position => (Vector3)colliderBounds.position + transform.position;
        public Vector3 Offset => colliderBounds.position;
        Vector2 workspace;
        DodgeOwnershipState dodgeOwnershipState;

        protected override void Awake()  {
            base.Awake();
            
            // A zero-size bounds still creates a collider; the warning names the root and object
            // so the prefab can be located.
            if (colliderBounds.size == Vector2.zero) {
                Debug.LogWarning(core.Root.name + " " + gameObject.name + " no colliderBounds size");
            }
            
            Coll = gameObject.InitCollider(colliderBounds, true);
            // Created after Coll exists and applied with force, so the collider's enabled flag
            // matches defaultDodge even though CurrentDodge starts false.
            dodgeOwnershipState = new DodgeOwnershipState(defaultDodge);
            ApplyEffectiveDodge(force: true);
            
            stats = core.GetCoreComponent<Stats>();
            death = core.GetCoreComponent<Death>();
            
            basicDamageModifier = new BasicDamageModifier(stats);
            DamageModifiers.AddModifier(basicDamageModifier);
            
            // 只使用玩家可受击或可受击层
            gameObject.layer = LayerMask.NameToLayer(core.Root.layer == LayerMask.NameToLayer(nameof(POBLayer.Player)) ? nameof(POBLayer.PlayerDamageable)
                : nameof(POBLayer.Damageable));
        }
        /// <summary>
        /// Kills a running damage flash and returns every dodge source to defaultDodge, so a
        /// re-enabled object starts without leftover invulnerability.
        /// </summary>
        void OnDisable() {
            DG.Tweening.Tweener tweener = core.DamageTween;
            if (tweener != null) {
                tweener.Kill();
            }

            ResetOwnedDodgeState();
        }
        /// <summary>
        /// Entry point for a hit. It returns without effect when the core refuses damage, health is
        /// already zero or below, Death reports dying, or a destructible is hit by anything other
        /// than weapon damage.
        /// </summary>
        public void Damage(DamageData damageData) {
            if (!core.CanReceiveDamage) {
                return;
            }

            if (stats.Health.CurrentValue <= 0) {
                return;
            }

            if (death && death.IsDying) {
                return;
            }

            bool isDestructible = core.EntityType == EntityType.Destructible;
            if (isDestructible && !damageData.IsWeaponDamage) {
                return;
            }

            // The flag and context are read once, so every measured stage of this hit uses the
            // same context.
            bool diagnosticsEnabled = EndlessCardCountDiagnostics.Enabled;
            EndlessCardCountDiagnosticContext diagnosticContext = diagnosticsEnabled
                ? CaptureDamageReceiverDiagnosticContext()
                : EndlessCardCountDiagnosticContext.Empty;

            // 可破坏物跳过伤害修正 Modifier，直接按 Health -1 处理；可受击实体保持完整伤害链
            DamageData data;
            // Destructibles skip the modifier chain; the data is then forced to 1 damage and
            // non-critical, so any weapon hit removes exactly one health point.
            if (isDestructible) {
                data = damageData;
            }
            else if (diagnosticsEnabled) {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DamageReceiverApplyModifiers,
                        diagnosticContext);
                data = DamageModifiers.ApplyModifiers(damageData);
            }
            else {
                data = DamageModifiers.ApplyModifiers(damageData);
            }

            if (isDestructible) {
                data.SetDamage(1);
                data.SetCritical(false);
            }

            // Stored before DecreaseStats runs, so the hit is readable through CurrentDamageData
            // while stats change.
            CurrentDamageData = data;
            if (!isDestructible && stats.Health.CurrentValue > 0) {
                if (diagnosticsEnabled) {
                    using EndlessCardCountDiagnostics.DiagnosticScope scope =
                        EndlessCardCountDiagnostics.MeasureScope(
                            EndlessCardCountDiagnosticRoute.DamageReceiverOnDamage,
                            diagnosticContext);
                    OnDamage?.Invoke(core, data);
                }
                else {
                    OnDamage?.Invoke(core, data);
                }
            }

            if (diagnosticsEnabled) {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DamageReceiverDecreaseStats,
                        diagnosticContext);
                DecreaseStats(data, diagnosticContext, diagnosticsEnabled);
            }
            else {
                DecreaseStats(data, diagnosticContext, diagnosticsEnabled);
            }
        }
        /// <summary>
        /// Destructibles only get hit feedback and lose one health. Other entities emit aggro when
        /// both root objects exist, and then either heal or take damage.
        /// </summary>
        void DecreaseStats(DamageData data,
            in EndlessCardCountDiagnosticContext diagnosticContext,
            bool diagnosticsEnabled) {
            if (core.EntityType == EntityType.Destructible) {
                // Feedback runs before the decrease, so its health check sees the pre-hit value
                // and the hit that brings health to zero still flashes.
                ApplyDestructibleHitFeedback(data);
                stats.DecreaseCurrent(StatType.Health, 1);
                return;
            }

            float remainingDamage = data.DamageAmount;
            GameObject targetCharacter = core.Root;
            GameObject sourceCharacter = data.SourceCore ? data.SourceCore.Root : null;

            // Aggro carries the full damage before shield reduction and is emitted for heals too.
            if (core && targetCharacter && data.SourceCore && sourceCharacter) {
                AggroEvent aggroEvent = new AggroEvent(
                    targetCharacter.transform,
                    sourceCharacter.transform,
                    remainingDamage,
                    ThreatType.Damage);
                AggroManager.Instance.Emit(aggroEvent);
            }

            // 治疗分支不需要扩展卡数量诊断，直接保持原有恢复顺序
            if (data.DamageType == DamageType.Heal) {
                // Heals add DamageAmount to health and skip damage text, shield, hit effects and
                // life steal.
                stats.IncreaseCurrent(StatType.Health, remainingDamage);
                return;
            }

            if (diagnosticsEnabled) {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DamageReceiverDamageText,
                        diagnosticContext);
                POBAssetsUtilities.SpawnTextAndEffects(
                    core,
                    data.DamageAmount,
                    data.DamageType,
                    data.Critical,
                    data.HitDir);
            }
            else {
                POBAssetsUtilities.SpawnTextAndEffects(
                    core,
                    data.DamageAmount,
                    data.DamageType,
                    data.Critical,
                    data.HitDir);
            }
            // The shield absorbs first unless the damage is True, and remainingDamage becomes what
            // it could not cover: 50 damage against 30 shield leaves 20, while against 80 shield
            // it becomes -30 and health is left untouched.
            float shield = stats.Shield.CurrentValue;
            if (shield > 0 && data.DamageType != DamageType.True) {
                stats.DecreaseCurrent(StatType.Shield, remainingDamage);
                remainingDamage -= shield;
            }

            if (diagnosticsEnabled) {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DamageReceiverApplyEffects,
                        diagnosticContext);
                // Hit effects still run when the shield absorbed the whole hit.
                ApplyEffects(data);
            }
            else {
                ApplyEffects(data);
            }

            if (remainingDamage <= 0f) {
                return;
            }

            if (diagnosticsEnabled) {
                using EndlessCardCountDiagnostics.DiagnosticScope scope =
                    EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DamageReceiverHealthDecrease,
                        diagnosticContext);
                stats.DecreaseCurrent(StatType.Health, remainingDamage);
            }
            else {
                stats.DecreaseCurrent(StatType.Health, remainingDamage);
            }

            
            // 吸血
            if (data.SourceStats) {
                // Life steal is the hit's own fraction plus the source's max LifeStealPercent,
                // applied to the damage that reached health: 20 remaining at 0.1 + 0.05 restores 3
                // health to the source.
                float lifeStealPercentage = data.LifeSteal + data.SourceStats.GetMax(StatType.LifeStealPercent);
                if (lifeStealPercentage > 0) {
                    float lifeSteal = remainingDamage * lifeStealPercentage;
                    data.SourceStats.IncreaseCurrent(StatType.Health, lifeSteal);
                }
            }
        }

        /// <summary>
        /// Rechecks the flag, so a call with diagnostics off returns the empty context without
        /// capturing anything.
        /// </summary>
        static EndlessCardCountDiagnosticContext CaptureDamageReceiverDiagnosticContext() {
            if (!EndlessCardCountDiagnostics.Enabled) {
                return EndlessCardCountDiagnosticContext.Empty;
            }

            return EndlessCardCountDiagnostics.CaptureRuntimeContext();
        }
        
        /// <summary>
        /// Visual and audio reaction for non-destructibles. It is skipped while the entity's time
        /// is frozen and while the previous damage flash is still playing, which throttles effects
        /// during rapid hits.
        /// </summary>
        void ApplyEffects(DamageData data) {
            if (core.EffectiveTimeScale <= 0f) {
                return;
            }
            if (core.DamageTween.IsActive() && core.DamageTween.IsPlaying()) {
                return;
            }
            


            // A nonzero HitDir spawns the directional particle, rotated 180 degrees when HitDir is
            // 1; this also happens for damage over time.
            if (data.HitDir != 0) {
                AssetsManager.Spawn<GameObject>(config.DamageParticle, 
                    Position + Vector3.back * 0.5f,
                    Quaternion.Euler(0, 0, data.HitDir == 1 ? 180 : 0),
                    PoolType.Generic);
            }
            // Damage over time stops here, with no flash, sound or hit particles per tick.
            if (data.IsDot) {
                return;
            }
            if (stats.Health.CurrentValue <= 0) {
                return;
            }
            // The standard profile uses DamageColor directly. Otherwise the colour blends from
            // white toward DamageColor by the profile's Flash factor, capped at 1 when the
            // feedback setting is zero or below: Flash 1.5 gives 1.5 normally but 1 with feedback
            // off.
            Utilities.MaterialUtilities.StartColorTween(ref core.DamageTween, core.RootRenderer, core.RootPropBlock, ShaderID.GlowColor,
                CombatImpactProfile.IsStandard
                    ? config.DamageColor
                    : Color.LerpUnclamped(Color.white, config.DamageColor,
                        SettingPanel.DamageFeedbackIntensity <= 0f
                            ? Mathf.Min(1f, CombatImpactProfile.Current.Flash)
                            : CombatImpactProfile.Current.Flash),
                Color.white, config.FlickerDuration);

            if (data.DamageType == DamageType.Heal) {
                return;
            }

            // Blocked hits keep the flash but get no sound or particles.
            if (data.IsBlock) {
                return;
            }
            if (damageAudioClip) {
                AudioManager.Instance.PlayCombatSFXAudio(damageAudioClip,1);
            }
            
            Vector3 spawnPoint = Position + Vector3.back * 0.1f;
            // Damage-type particles from the asset config spawn in addition to this receiver's own
            // damageParticles, all at one point slightly toward the camera.
            if (ConfigInitSingleton<POBAssetsData>.Current.DamageParticles.TryGetValue(data.DamageType,
                    out List<GameObject> particles)) {
                foreach (GameObject damageParticle in particles) {
                    GameObject vfx = AssetsManager.Spawn<GameObject>(damageParticle,spawnPoint, PoolType.Generic,true);
                    vfx.ApplyVFXIntensity(SettingPanel.VFXIntensity, core);
                    CombatImpactParticleState.Apply(vfx);
                }
            }
            
            GameObject damageHit = AssetsManager.Spawn<GameObject>(damageParticles, spawnPoint, PoolType.Generic);
            damageHit.ApplyVFXIntensity(SettingPanel.VFXIntensity, core);
            CombatImpactParticleState.Apply(damageHit);
        }
        
        /// <summary>
        /// Ignores damage type and block state. The flash starts only when none is playing, but
        /// particles and sound play on every qualifying hit, each skipped when its asset or manager
        /// is missing.
        /// </summary>
        void ApplyDestructibleHitFeedback(DamageData data) {
            if (core.EffectiveTimeScale <= 0f || data.IsDot || stats.Health.CurrentValue <= 0) {
                return;
            }

            if (!core.DamageTween.IsActive() || !core.DamageTween.IsPlaying()) {
                Utilities.MaterialUtilities.StartColorTween(ref core.DamageTween, core.RootRenderer,
                    core.RootPropBlock, ShaderID.GlowColor, config.DamageColor, Color.white, config.FlickerDuration);
            }

            // 破坏物不区分伤害类型，始终使用统一的受击粒子与音效
            Vector3 spawnPoint = Position + Vector3.back * 0.1f;
            if (damageParticles && AssetsManager.Instance) {
                AssetsManager
                    .Spawn<GameObject>(damageParticles, spawnPoint, PoolType.Generic)
                    .ApplyVFXIntensity(SettingPanel.VFXIntensity, core);
            }
            if (damageAudioClip && AudioManager.Instance) {
                AudioManager.Instance.PlayRandomSFXAudio(damageAudioClip, 1f);
            }
        }

        /// <summary>
        /// Changes height while keeping the bottom edge fixed: size.y 2 with offset.y 1 (bottom at
        /// 0) resized to 3 gives offset.y 1.5, so the bottom stays at 0. colliderBounds is
        /// untouched, so ResetCollider undoes it.
        /// </summary>
        public void SetColliderHeight(float height) {
            Vector2 offset = Coll.offset;
            workspace.Set(Coll.size.x, height);
            
            offset.y += (height - Coll.size.y) / 2;
            Coll.size = workspace;
            Coll.offset = offset;
        }
        
        public void ResetCollider()
        {
            Coll.size = colliderBounds.size;
            Coll.offset = colliderBounds.position;
        }
        
        /// <summary>
        /// Unlike SetColliderHeight, this also rewrites colliderBounds, so later ResetCollider
        /// calls and Position use the new box.
        /// </summary>
        public void SetCollider(Vector2 size, Vector2 offset) {
            Coll.size = size;
            Coll.offset = offset;
            colliderBounds = new Rect(offset, size);
        }

        /// <summary>
        /// 获取碰撞体配置
        /// </summary>
        public (Vector2, Vector2) GetColliderConfig() {
            return (Coll.size, Coll.offset);
        }

        /// <summary>
        /// Each token records its own request; the collider follows the combined EffectiveDodge
        /// computed by DodgeOwnershipState.
        /// </summary>
        public void SetOwnedDodge(object sourceToken, bool dodge) {
            dodgeOwnershipState.SetSource(sourceToken, dodge);
            ApplyEffectiveDodge();
        }

        public void ClearOwnedDodge(object sourceToken) {
            dodgeOwnershipState.ClearSource(sourceToken);
            ApplyEffectiveDodge();
        }

        public void ClearAllOwnedDodge() {
            dodgeOwnershipState.ClearAllSources();
            ApplyEffectiveDodge();
        }

        public void SetDodge(bool value) {
            SetOwnedDodge(legacyDodgeToken, value);
        }
        public void SetLayer(int nameToLayer) {
            gameObject.layer = nameToLayer;
        }

        /// <summary>
        /// Restores defaultDodge as the base and removes every source; the null check builds the
        /// state if it was never created.
        /// </summary>
        void ResetOwnedDodgeState() {
            if (dodgeOwnershipState == null) {
                dodgeOwnershipState = new DodgeOwnershipState(defaultDodge);
            }

            dodgeOwnershipState.SetDefault(defaultDodge);
            dodgeOwnershipState.ClearAllSources();
            ApplyEffectiveDodge(force: true);
        }

        /// <summary>
        /// Dodge disables the collider so the hit area stops taking part in physics; without force,
        /// nothing is written when the state is unchanged.
        /// </summary>
        void ApplyEffectiveDodge(bool force = false) {
            bool nextDodge = dodgeOwnershipState.EffectiveDodge;
            if (!force && CurrentDodge == nextDodge) {
                return;
            }

            CurrentDodge = nextDodge;
            if (Coll != null) {
                Coll.enabled = !CurrentDodge;
            }
        }

        /// <summary>
        /// In edit mode this draws the configured bounds; in play mode it draws the live collider
        /// only while it is enabled, so a dodging receiver shows nothing.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            if (!Application.isPlaying) {
                Gizmos.DrawWireCube((Vector3)colliderBounds.position + gameObject.transform.position, colliderBounds.size);
                return;
            }

            if (Coll && Coll.enabled) {
                Gizmos.DrawWireCube((Vector3)Coll.offset + gameObject.transform.position, Coll.size);
            }
            
            
        }
    }
}
