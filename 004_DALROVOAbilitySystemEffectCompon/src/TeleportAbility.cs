/*
 * Moves the holder's root to a position taken from a selected projectile or from the target's
 * root, keeping the holder's own z depth. Without a disappear delay, the move, feedback and flip
 * all happen at once. With the delay, a DOTween sequence grants dodge and super armor, fades out,
 * waits, moves, and fades back in, and its OnKill undoes every grant. A static registry keyed by
 * core lets only one delayed teleport run per core at a time. OnRemove kills the running sequence
 * and frees this instance's registry slot.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class TeleportAbility : EffectComponent<TeleportAbilityData>
    {
        /// <summary>
        /// Each grant uses its own token, so clearing it removes only this instance's dodge or
        /// super armor.
        /// </summary>
        private readonly object teleportSuperArmorToken = new object();
        private readonly object teleportDodgeToken = new object();
        /// <summary>
        /// This registry is static and shared by all instances. It maps a core to the instance that
        /// last started a delayed teleport on it. Only the owning instance removes its entry.
        /// </summary>
        private static readonly Dictionary<Core, TeleportAbility> activeDelayedTeleports = new();
        private Sequence teleportSequence;

        public override void ExecuteEffect(Core targetCore)
        {
            base.ExecuteEffect(targetCore);
            var root = core.Root;
            if (root == null) return;

            // Returning here, before any position is resolved, means a repeat trigger during an
            // active delayed teleport does nothing and does not consume a projectile.
            if (ShouldUseDelayedTeleport() && HasActiveDelayedTeleport()) return;

            var targetPos = data.UseProjectilePosition
                ? ResolveProjectilePosition(root)
                : ResolveTargetPosition(targetCore);
            if (!targetPos.HasValue) return;

            var departurePos = root.transform.position;
            PerformTeleport(departurePos, targetPos.Value);
        }

        public override void OnRemove()
        {
            KillSequence();
            ClearActiveDelayedTeleport();
        }

        private Vector3? ResolveProjectilePosition(GameObject root)
        {
            var projectile = ProjectileRegistry.Select(
                core,
                data.SelectionStrategy,
                data.OwnerScope,
                root.transform.position,
                data.FilterProjectiles);
            // A missing or inactive projectile gives null, and then no teleport happens.
            if (!projectile || !projectile.gameObject.activeInHierarchy) return null;

            // The position and Offset are read before the projectile is disabled by
            // ConsumeProjectile.
            var target = projectile.transform.position + data.Offset;
            if (data.ConsumeProjectile)
                projectile.Disable();
            return target;
        }

        private Vector3? ResolveTargetPosition(Core target)
        {
            if (!target) return null;
            var tr = target.Root;
            return tr != null ? tr.transform.position : null;
        }

        private void PerformTeleport(Vector3 departurePos, Vector3 targetPos)
        {
            // The target keeps the departure z, so the move changes x and y only.
            targetPos = GameplayRenderDepthPolicy.PreserveDepth(targetPos, departurePos.z);

            if (ShouldUseDelayedTeleport())
            {
                ExecuteWithDelay(departurePos, targetPos);
                return;
            }

            var targetTransform = core.Root.transform;
            var previousPosition = targetTransform.position;
            targetTransform.position = targetPos;
            // The camera is told how far the transform jumped. The ?. lets the teleport run when
            // no CameraManager exists.
            PersistentSingleton<CameraManager>.Instance
                ?.NotifyTargetWarpedSmoothCatchUp(targetTransform, targetPos - previousPosition);
            POBAssetsUtilities.FeedBack(data.DepartureFeedback, core, departurePos);
            POBAssetsUtilities.FeedBack(data.ArrivalFeedback, core, targetPos);
            HandleFlip(departurePos, targetPos);
        }

        private void ExecuteWithDelay(Vector3 departurePos, Vector3 targetPos)
        {
            // Registration fails if core is null or if any instance's sequence on this core is
            // still active.
            if (!TryRegisterActiveDelayedTeleport())
                return;

            // Any leftover sequence owned by this instance is stopped before a new one is built.
            KillSequence();

            // These components may be null, which is why the callbacks use ?.
            var damageReceiver = core.GetCoreComponent<DamageReceiver>();
            var knockBack = core.GetCoreComponent<KnockBackReceiver>();
            // The renderer list is captured once, so renderers enabled later are not faded.
            var fadeRenderers = CaptureFadeRenderers();

            // Without renderers there are no tweens, and intervals of the same length keep the
            // timing. For example, FadeDuration 0.2 and InvisibleDuration 0.3 give: fade out 0 to
            // 0.2, then the move at 0.2 or 0.5, then fade in 0.5 to 0.7.
            Tweener fadeOut = fadeRenderers.Count > 0
                ? DOTween.To(() => 1f, v => ApplyFade(fadeRenderers, v), 0f, data.FadeDuration)
                : null;
            Tweener fadeIn = fadeRenderers.Count > 0
                ? DOTween.To(() => 0f, v => ApplyFade(fadeRenderers, v), 1f, data.FadeDuration)
                : null;

            var seq = DOTween.Sequence()
                .AppendCallback(() =>
                {
                    damageReceiver?.SetOwnedDodge(teleportDodgeToken, true);
                    knockBack?.SetOwnedSuperArmor(teleportSuperArmorToken, SuperArmorLevel.UnStopable);
                });

            if (fadeOut != null)
                seq.Append(fadeOut);
            else
                seq.AppendInterval(data.FadeDuration);

            seq.AppendCallback(() => POBAssetsUtilities.FeedBack(data.DepartureFeedback, core, departurePos));

            // When this is true, the move lands at the end of the fade-out and the invisible wait
            // comes after it. Otherwise the move happens after the wait, right before the fade-in.
            if (data.TeleportOnFadeOutComplete)
            {
                AppendMoveCallback(seq, departurePos, targetPos);
                // Mathf.Max turns a negative InvisibleDuration into no wait.
                seq.AppendInterval(Mathf.Max(0f, data.InvisibleDuration));
            }
            else
            {
                seq.AppendInterval(Mathf.Max(0f, data.InvisibleDuration));
                AppendMoveCallback(seq, departurePos, targetPos);
            }

            if (fadeIn != null)
                seq.Append(fadeIn);
            else
                seq.AppendInterval(data.FadeDuration);

            // DOTween calls OnKill both on normal completion and on interruption. So dodge and
            // super armor are cleared, full fade is restored and the registry slot is released
            // either way.
            seq.OnKill(() =>
                {
                    damageReceiver?.ClearOwnedDodge(teleportDodgeToken);
                    knockBack?.ClearOwnedSuperArmor(teleportSuperArmorToken);
                    ApplyFade(fadeRenderers, 1f);
                    teleportSequence = null;
                    ClearActiveDelayedTeleport();
                })
                .SetLink(core.gameObject, LinkBehaviour.KillOnDisable);

            teleportSequence = seq;
        }

        private bool TryRegisterActiveDelayedTeleport()
        {
            if (core == null)
                return false;

            if (HasActiveDelayedTeleport())
                return false;

            // This overwrites any stale entry from another instance whose sequence has already
            // ended.
            activeDelayedTeleports[core] = this;
            return true;
        }

        private bool HasActiveDelayedTeleport()
        {
            // An entry counts as active only while its instance's sequence still reports IsActive.
            return core != null &&
                   activeDelayedTeleports.TryGetValue(core, out var currentTeleport) &&
                   currentTeleport != null &&
                   currentTeleport.teleportSequence != null &&
                   currentTeleport.teleportSequence.IsActive();
        }

        private bool ShouldUseDelayedTeleport()
        {
            // Both settings are needed. FadeDuration 0 falls back to the instant teleport even
            // when UseDisappearDelay is set.
            return data.UseDisappearDelay && data.FadeDuration > 0f;
        }

        private void ClearActiveDelayedTeleport()
        {
            if (core == null)
                return;

            // The entry is removed only when it belongs to this instance, so another instance's
            // slot is left alone.
            if (activeDelayedTeleports.TryGetValue(core, out var currentTeleport) && currentTeleport == this)
            {
                activeDelayedTeleports.Remove(core);
            }
        }

        private List<Renderer> CaptureFadeRenderers()
        {
            List<Renderer> renderers = new();

            if (core == null || core.Root == null)
                return renderers;

            Renderer[] rendererArray = core.Root.GetComponentsInChildren<Renderer>(false);
            for (int i = 0; i < rendererArray.Length; i++)
            {
                Renderer renderer = rendererArray[i];
                // Disabled renderers and renderers without a shared material are left out and
                // never faded.
                if (renderer == null || !renderer.enabled || renderer.sharedMaterial == null)
                    continue;

                renderers.Add(renderer);
            }

            return renderers;
        }

        private void ApplyFade(List<Renderer> renderers, float value)
        {
            if (renderers == null || core == null)
                return;

            for (int i = 0; i < renderers.Count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                    continue;

                // The fade value goes through the core's RootPropBlock. The tweens run it from 1
                // to 0 and back, and cleanup forces it to 1.
                renderer.UpdateFloatProperty(core.RootPropBlock, ShaderID.Fade, value);
            }
        }

        private void AppendMoveCallback(Sequence seq, Vector3 departurePos, Vector3 targetPos)
        {
            seq.AppendCallback(() =>
            {
                // The core or its root may be gone by the time the callback fires, and then the
                // move is skipped.
                if (core == null || core.Root == null)
                    return;
                var targetTransform = core.Root.transform;
                var previousPosition = targetTransform.position;
                targetTransform.position = targetPos;
                PersistentSingleton<CameraManager>.Instance?.NotifyTargetWarpedSmoothCatchUp(
                    targetTransform,
                    targetPos - previousPosition);
                POBAssetsUtilities.FeedBack(data.ArrivalFeedback, core, targetPos);
                HandleFlip(departurePos, targetPos);
            });
        }

        private void HandleFlip(Vector3 from, Vector3 to)
        {
            if (!data.FlipToTarget) return;
            // An equal x counts as left, giving a direction of -1.
            int dir = to.x > from.x ? 1 : -1;
            core.GetCoreComponent<Movement>()?.CheckIfShouldFlip(dir);
        }

        private void KillSequence()
        {
            if (teleportSequence != null && teleportSequence.IsActive())
                teleportSequence.Kill(complete: false);
            teleportSequence = null;
        }
    }

    /// <summary>
    /// 瞬移能力数据
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        displayName: "瞬移",
        summary: "把角色瞬间移动到目标位置、范围内随机点或目标附近。",
        detail: "适合闪现、突进收招、位移躲避和 Boss 转点。和 DashToTargetEffect 不同，它不会保留中间移动过程，而是直接重定位。")]
    public class TeleportAbilityData : EffectComponentData<TeleportAbility>
    {
        [field:SerializeField, Tooltip("(Legacy) 未使用，保留以兼容旧资产")] public bool UseCoreTarget { get; private set; }
        [field:SerializeField, Tooltip("(Legacy) 未使用，保留以兼容旧资产")] public Rect Range { get; private set; }
        [field:SerializeField] public bool FlipToTarget { get; private set; }
        [field:SerializeField] public Vector3 Offset { get; private set; } = Vector3.zero;

        [field: SerializeField] public bool UseProjectilePosition { get; private set; }
        [field: SerializeField] public ProjectileSelectionStrategy SelectionStrategy { get; private set; }
        [field: SerializeField] public ProjectileOwnerScope OwnerScope { get; private set; }
        [field: SerializeField] public bool ConsumeProjectile { get; private set; }
        [field: SerializeField] public ProjectileDataSO[] FilterProjectiles { get; private set; }
        
        /// <summary>
        /// This only takes effect together with a FadeDuration above 0.
        /// </summary>
        [field: Header("Disappear Delay"), SerializeField] public bool UseDisappearDelay { get; private set; }
        [field:SerializeField] public float FadeDuration { get; private set; } = 0f;
        [field:SerializeField] public bool TeleportOnFadeOutComplete { get; private set; } = false;
        [field:SerializeField, Min(0f)] public float InvisibleDuration { get; private set; } = 0f;
        [field: Header("Feedback")]
        [field:SerializeField] public FeedBacksInfo DepartureFeedback { get; private set; }
        [field:SerializeField] public FeedBacksInfo ArrivalFeedback { get; private set; }
    }
}
