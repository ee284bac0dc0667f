/*
 * Resizes two 2D boxes, the one behind CollisionSenses and the one behind DamageReceiver, from
 * ColliderConfig values, either at once or by tweening size and offset. Configs come from a
 * per-phase array, from a caller-supplied override, or from an exit config that discards saved
 * state. An override first pushes the prior state onto a stack for a later matching restore. Each
 * apply kills running tweens first, and a zero size in a config leaves that box untouched. The
 * config being tweened toward is remembered, so an override started mid-tween saves final rather
 * than in-between values.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Collider 配置數據（可序列化）
    /// </summary>
    [System.Serializable]
    public struct ColliderConfig
    {
        public Vector2 collisionSize;
        public Vector2 collisionOffset;
        public Vector2 damageSize;
        public Vector2 damageOffset;

        /// <summary>
        /// A config counts only if at least one box has a nonzero size, because a zero size means
        /// leave that box as it is when applied.
        /// </summary>
        public bool IsValid => collisionSize != Vector2.zero || damageSize != Vector2.zero;

        public override string ToString()
        {
            return $"Collision({collisionSize}, {collisionOffset}), Damage({damageSize}, {damageOffset})";
        }

        /// <summary>
        /// 從 CollisionSenses and DamageReceiver 創建配置
        /// </summary>
        public static ColliderConfig FromComponents(CollisionSenses collision, DamageReceiver damage)
        {
            // Reads the live sizes, so during a tween this returns in-between values.
            return new ColliderConfig
            {
                collisionSize = collision.Coll.size,
                collisionOffset = collision.Coll.offset,
                damageSize = damage.Coll.size,
                damageOffset = damage.Coll.offset
            };
        }
    }

    /// <summary>
    /// 統一管理 CollisionSenses、DamageReceiver 尺寸
    /// 
    /// 設計理念：
    /// - 可選型組件，僅在需要動態尺寸調整時添加
    /// - 支援依 Phase 套用配置，以及狀態的臨時覆寫與恢復
    /// 
    /// 多配置處理（Stack 機制）：
    /// - ApplyStateOverride 保存當前配置到 savedConfigs 堆疊
    /// - ApplyExitConfig 清除堆疊並直接應用（用於狀態轉移）
    /// - RestoreSavedConfig 恢復堆疊頂部配置
    /// - duration > 0 時以動畫平滑過渡
    /// </summary>
    public class ColliderManager : CoreComponent
    {
        #region Configuration
        /// <summary>
        /// Phase n lives at index n-1, and entries with both sizes zero are treated as absent.
        /// </summary>
        [SerializeField] private ColliderConfig[] phaseConfigs; // 索引 0 = Phase 1, 1 = Phase 2, 2 = Phase 3
        #endregion

        #region Core References
        private CollisionSenses collisionSenses;
        private DamageReceiver damageReceiver;
        #endregion

        #region Stack Management & Tweening
        /// <summary>
        /// LIFO stack of configs saved by ApplyStateOverride, so nested overrides unwind in reverse
        /// order.
        /// </summary>
        private readonly Stack<ColliderConfig> savedConfigs = new Stack<ColliderConfig>(4);
        private Tween collisionTween;
        private Tween damageTween;
        /// <summary>
        /// Last config that ApplyConfig tweened toward, read by ApplyStateOverride while a tween is
        /// still running.
        /// </summary>
        private ColliderConfig tweenTargetConfig;
        #endregion

        #region Public API

        /// <summary>
        /// 獲取當前的 Collider 配置
        /// </summary>
        public ColliderConfig CurrentConfig => ColliderConfig.FromComponents(collisionSenses, damageReceiver);

        #endregion

        #region Lifecycle

        protected override void Awake()
        {
            base.Awake();

            collisionSenses = core.GetCoreComponent<CollisionSenses>();
            damageReceiver = core.GetCoreComponent<DamageReceiver>();

            // Without either component nothing can be applied, so the component disables itself.
            if (collisionSenses == null || damageReceiver == null)
            {
                Debug.LogError($"[ColliderManager] Missing required components on {core.Root.name}");
                enabled = false;
            }
        }

        #endregion

        #region Public API - Phase Management

        /// <summary>
        /// 應用指定 Phase 的 Collider 配置
        /// </summary>
        public void ApplyPhaseConfig(int phase, float duration = 0f)
        {
            // Phase 從 1 開始，轉為陣列索引
            int index = phase - 1;
            // For example, phase 2 reads index 1, while phase 0 or a phase past the array's end is
            // ignored, as is an entry with both sizes zero.
            if (phaseConfigs == null || index < 0 || index >= phaseConfigs.Length)
                return;

            ColliderConfig config = phaseConfigs[index];
            if (!config.IsValid)
                return;

            ApplyConfig(config, duration);
        }

        /// <summary>
        /// 是否有指定 Phase 的有效 config
        /// </summary>
        public bool HasPhaseConfig(int phase)
        {
            int index = phase - 1;
            return phaseConfigs != null && index >= 0 && index < phaseConfigs.Length && phaseConfigs[index].IsValid;
        }

        #endregion

        #region Public API - Override & Restore

        /// <summary>
        /// 應用臨時的 Collider 覆寫配置
        /// 會保存當前配置到堆疊，允許狀態退出後恢復
        /// </summary>
        public void ApplyStateOverride(ColliderConfig config, float duration = 0f)
        {
            // 保存當前配置到堆疊（動畫中的 box 以其目標值保存）
            ColliderConfig saved = CurrentConfig;
            // Only a box whose tween is still running takes the target values; the other keeps its
            // live reading.
            if (collisionTween != null && collisionTween.IsActive())
            {
                saved.collisionSize = tweenTargetConfig.collisionSize;
                saved.collisionOffset = tweenTargetConfig.collisionOffset;
            }
            if (damageTween != null && damageTween.IsActive())
            {
                saved.damageSize = tweenTargetConfig.damageSize;
                saved.damageOffset = tweenTargetConfig.damageOffset;
            }
            // For example, override A then override B pushes two entries, so the first restore
            // returns to the pre-B state and the second to the pre-A state.
            savedConfigs.Push(saved);

            // 應用新覆寫
            ApplyConfig(config, duration);
        }

        /// <summary>
        /// 恢復先前保存的 Collider 配置（必須配對 ApplyStateOverride）
        /// </summary>
        public void RestoreSavedConfig(float duration = 0f)
        {
            // Restoring with nothing saved leaves the colliders unchanged.
            if (savedConfigs.Count == 0)
            {
                return;
            }

            ColliderConfig config = savedConfigs.Pop();
            ApplyConfig(config, duration);
        }

        /// <summary>
        /// 直接應用一個配置，不管堆疊狀態（用於狀態轉移）
        /// </summary>
        public void ApplyExitConfig(ColliderConfig exitConfig, float duration = 0f)
        {
            // 清除保存的堆疊
            savedConfigs.Clear();
            // 直接應用主要配置
            ApplyConfig(exitConfig, duration);
        }

        /// <summary>
        /// 清除保存的配置（例如 RespawnState）
        /// </summary>
        public void ClearSavedConfig()
        {
            savedConfigs.Clear();
        }

        /// <summary>
        /// 是否有保存的配置
        /// </summary>
        public bool HasSavedConfig => savedConfigs.Count > 0;

        #endregion

        #region Internal Logic

        /// <summary>
        /// 實際應用 Collider 配置
        /// </summary>
        private void ApplyConfig(ColliderConfig config, float duration)
        {
            // Kill(false) stops a running tween without snapping it to its end, so a new apply
            // starts from wherever the box currently is.
            KillTweens();

            if (duration <= 0f)
            {
                // A zero size skips that box, which keeps whatever size and offset it had.
                if (config.collisionSize != Vector2.zero)
                {
                    collisionSenses.SetCollider(config.collisionSize, config.collisionOffset);
                }

                if (config.damageSize != Vector2.zero)
                {
                    damageReceiver.SetCollider(config.damageSize, config.damageOffset);
                }
            }
            else
            {
                // 使用動畫平滑過渡
                tweenTargetConfig = config;
                if (config.collisionSize != Vector2.zero)
                {
                    // Start values are captured now, and each update lerps from them toward the
                    // target with an OutQuad-eased t running from 0 to 1.
                    Vector2 startSize = collisionSenses.Coll.size;
                    Vector2 startOffset = collisionSenses.Coll.offset;

                    collisionTween = GameplayClockBinding.Float(0f, 1f, duration, t =>
                    {
                        Vector2 size = Vector2.Lerp(startSize, config.collisionSize, t);
                        Vector2 offset = Vector2.Lerp(startOffset, config.collisionOffset, t);
                        collisionSenses.SetCollider(size, offset);
                    }, CoreGameplayClock).SetEase(Ease.OutQuad);
                }

                if (config.damageSize != Vector2.zero)
                {
                    // The damage box gets its own tween and start values, so the two boxes can be
                    // interrupted and saved independently.
                    Vector2 startSize = damageReceiver.Coll.size;
                    Vector2 startOffset = damageReceiver.Coll.offset;

                    damageTween = GameplayClockBinding.Float(0f, 1f, duration, t =>
                    {
                        Vector2 size = Vector2.Lerp(startSize, config.damageSize, t);
                        Vector2 offset = Vector2.Lerp(startOffset, config.damageOffset, t);
                        damageReceiver.SetCollider(size, offset);
                    }, CoreGameplayClock).SetEase(Ease.OutQuad);
                }
            }
        }

        /// <summary>
        /// 終止所有動畫
        /// </summary>
        private void KillTweens()
        {
            collisionTween?.Kill(false);
            damageTween?.Kill(false);
        }

        #endregion

        #region Cleanup

        private void OnDisable()
        {
            // 終止動畫並清除保存的配置堆疊
            KillTweens();
            // Killing tweens stops their callbacks from writing to the colliders while disabled,
            // and clearing the stack means overrides saved before disable cannot be restored after
            // re-enable.
            savedConfigs.Clear();
        }

        #endregion
    }
}
