/*
 * Moves the interacting character's root to a target chosen by the serialized mode, either at once
 * or between a renderer fade-out and fade-in run as a coroutine. The chosen target is passed
 * through the render depth policy together with the root's current z.
 */
using System.Collections;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 传送拾取物 —— 交互后将角色瞬移到指定位置。
    /// </summary>
    public class TeleportPickup : Item.POBPickup
    {
        /// <summary>
        /// Each mode reads its inputs when the target is computed; ToTargetTransform falls back to
        /// this pickup's position when no target is assigned.
        /// </summary>
        public enum TeleportMode
        {
            ToCustomPosition,     // 到自定义世界坐标
            ToTargetTransform,    // 到目标物体的位置（直接读取目标 transform）
            ToThisPickupPosition, // 到拾取物自身所在位置
            ToOffsetFromPickup,   // 拾取物位置 + 固定偏移
            ToOffsetFromCurrent   // 玩家当前位置 + 固定偏移（每次触发时实时读取，不固定起点）
        }

        [Header("Teleport")]
        [SerializeField] private TeleportMode mode = TeleportMode.ToCustomPosition;

        [SerializeField] private Transform targetTransform;

        [SerializeField] private Vector3 customWorldPosition;

        [SerializeField] private Vector3 offset;

        // ── Fade 设置 ────────────────────────────────────────────────────────────

        [Header("Fade 设置")]
        [SerializeField] private bool  useFade        = true;
        [SerializeField, Min(0)] private float fadeDuration = 0.25f;

        // ── 交互核心 ─────────────────────────────────────────────────────────────

        public override void HandleInteract(CoreSystem.Core core)
        {
            base.HandleInteract(core);

            // The base interaction still runs for a null core; only the move is skipped.
            if (core == null) return;

            // Coroutines need an active, enabled behaviour, so otherwise, or with fade off or a
            // zero duration, the move happens instantly.
            if (useFade && fadeDuration > 0f && isActiveAndEnabled)
            {
                StartCoroutine(TeleportRoutine(core));
                return;
            }

            Vector3 targetPos = GetTargetPosition(core);
            core.Root.transform.position = targetPos;
        }

        private Vector3 GetTargetPosition(CoreSystem.Core core)
        {
            Vector3 position = mode switch
            {
                TeleportMode.ToTargetTransform   => targetTransform ? targetTransform.position : transform.position,
                TeleportMode.ToThisPickupPosition => transform.position,
                TeleportMode.ToCustomPosition    => customWorldPosition,
                TeleportMode.ToOffsetFromPickup  => transform.position + offset,
                TeleportMode.ToOffsetFromCurrent => (core   ? core.transform.position : transform.position) + offset,

                _                                => core ? core.Root.transform.position : transform.position
            };

            GameObject coreRoot = core ? core.Root : null;
            if (coreRoot)
            {
                // The root's current z is handed to the depth policy with the chosen target;
                // without a core root the raw target is returned.
                position = GameplayRenderDepthPolicy.PreserveDepth(position, coreRoot.transform.position.z);
            }

            return position;
        }

        // ── 淡出 → 瞬移 → 淡入协程 ─────────────────────────────────────────────

        private IEnumerator TeleportRoutine(CoreSystem.Core core)
        {
            // 传送目标在淡出开始时计算
            Vector3 targetPos = GetTargetPosition(core);

            core.SetRendererFade(1f, 0f, fadeDuration);
            yield return new WaitForSeconds(fadeDuration);

            // The move happens after waiting the full fade-out, and the fade-in starts at once;
            // the coroutine does not wait for it to finish.
            core.Root.transform.position = targetPos;
            core.SetRendererFade(0f, 1f, fadeDuration);
        }
    }
}
