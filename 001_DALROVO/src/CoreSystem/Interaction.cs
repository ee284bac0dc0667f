/*
 * Lets the player interact with the nearest pickup inside a trigger circle. Trigger enter and exit
 * keep a set of pickups in range; each LogicUpdate picks the closest one, switches its highlight
 * and publishes a static availability flag. POBInputManager.OnInteract delivers press and release.
 * Pickups that are not RefundAble act on press, while RefundAble ones act on a short tap at
 * release or on a long hold timed in CheckHold. Holding on an NPCPickup gives gifts repeatedly at
 * a shrinking interval; a hold on any other RefundAble pickup fires HandleInteractHold once.
 * previousPickup trails currentPickup by one update so hold state is reset whenever the focus
 * changes.
 */
using System;
using System.Collections.Generic;
using DALROVO.Item;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 玩家交互组件：点按打开、长按开始送礼会话。
    /// </summary>
    public class Interaction : CoreComponent
    {
        public static event Action<bool> OnAvailabilityChanged;
        /// <summary>
        /// Shared by all instances and changed only through SetInteractionAvailability.
        /// </summary>
        public static bool IsAvailable { get; private set; }

        private POBPickup currentPickup;
        /// <summary>
        /// Catches up to currentPickup in CheckCurrent; input is ignored while the two differ.
        /// </summary>
        private POBPickup previousPickup;
        /// <summary>
        /// Filled by trigger callbacks; as a set, a repeated enter adds nothing.
        /// </summary>
        private readonly HashSet<POBPickup> pickups = new();
        private float distanceToCurrentPickup;
        /// <summary>
        /// Zero means no hold is in progress; it is set on a press of a RefundAble pickup.
        /// </summary>
        private float interactPressTime;
        /// <summary>
        /// Once true, the coming release is not treated as a tap.
        /// </summary>
        private bool longPressHandled;
        private float uiProgress;
        private bool isActive;
        /// <summary>
        /// Hold timing uses core.DomainTime, falling back to unscaled time when there is no core.
        /// </summary>
        private float InteractionTime => core
            ? core.DomainTime
            : Time.unscaledTime;

        // 本次按住阶段是否已送出礼物
        private bool _giftedDuringHold;

        // 阶梯送礼的下一次送礼时间与当前间隔
        private float _nextGiftTime;
        private float _holdInterval;
        
        /// <summary>
        /// Runs at subsystem registration, so the static flag and stale subscribers from an earlier
        /// play session are dropped when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetAvailability()
        {
            IsAvailable = false;
            OnAvailabilityChanged = null;
        }

        private static void SetInteractionAvailability(bool available)
        {
            // Raises the event only on a real change.
            if (IsAvailable == available)
            {
                return;
            }

            IsAvailable = available;
            OnAvailabilityChanged?.Invoke(available);
        }
        
        protected override void Awake()
        {
            base.Awake();
            // Makes this object a trigger circle of config.InteractionRadius on the
            // PlayerInteractable layer, which drives OnTriggerEnter2D and OnTriggerExit2D.
            gameObject.layer = LayerMask.NameToLayer("PlayerInteractable");
            CircleCollider2D col = gameObject.GetOrAddComponent<CircleCollider2D>();
            col.isTrigger = true;
            col.radius = config.InteractionRadius;
        }

        private void OnEnable()
        {
            POBInputManager.OnInteract += TriggerInteraction;
            PlayerUltimateState.OnEnableInteract += SetColl;
            SetColl(true);
            SetInteractionAvailability(currentPickup != null);
        }

        private void OnDisable()
        {
            POBInputManager.OnInteract -= TriggerInteraction;
            PlayerUltimateState.OnEnableInteract -= SetColl;
            currentPickup?.DisableInteraction();
            currentPickup = null;
            previousPickup = null;
            pickups.Clear();
            ClearHold(); // 清空按住计时

            SetInteractionAvailability(false);
        }

        private void SetColl(bool value)
        {
            // Enabling only sets the flag, and the nearest pickup is picked again on the next
            // LogicUpdate. Disabling drops the focus and any hold, while the triggers keep the
            // in-range set up to date.
            isActive = value;
            
            if (value) return;
            
            currentPickup?.DisableInteraction();
            currentPickup = null;
            ClearHold(); // 清空按住计时

            SetInteractionAvailability(false);
        }
        
        public override void LogicUpdate()
        {
            HandleInteract();
        }

        private void TriggerInteraction(bool value)
        {
            // A pickup focused in this update is ignored until CheckCurrent has synced
            // previousPickup. This way a press never lands on a pickup whose hold state has not
            // been reset.
            if (!currentPickup || currentPickup != previousPickup) return;

            currentPickup.HandleInteract(core, value);

            if (value && currentPickup.RefundAble)
            {
                interactPressTime = InteractionTime;

                // NPC：把送礼阶梯的起始状态放在这里
                if (currentPickup is NPCPickup)
                {
                    _giftedDuringHold = false;
                    // The first gift is due one full InteractionHoldTime after the press; the
                    // 0.0001 floor keeps the interval above zero.
                    _holdInterval = Mathf.Max(0.0001f, config.InteractionHoldTime);
                    _nextGiftTime = interactPressTime + _holdInterval;
                }
            }
            else
            {
                // A release, or a press on a pickup that is not RefundAble, leaves no hold
                // running.
                interactPressTime = 0;
            }

            if (value && !currentPickup.RefundAble)
            {
                TriggerInteraction(currentPickup);
            }
            else if (!value && currentPickup.RefundAble && !POBInputManager.IsInputDisable)
            {
                if (longPressHandled == false)
                {
                    TriggerInteraction(currentPickup);
                }
                else
                {
                    // 长按期间已送过礼，松手后只开启对话
                    if (currentPickup is NPCPickup npc && _giftedDuringHold)
                    {
                        npc.StartConversationOnly(core);
                    }
                }
            }

            // Cleared after every press or release, so the flag spans one hold only.
            longPressHandled = false;
        }

        private void HandleInteract()
        {
            if (!isActive) return;
            if (pickups.Count == 0) return;

            // 找到当前范围内最近的拾取物
            POBPickup closestPickup = null;
            var minDistance = float.MaxValue;

            foreach (var pickup in pickups)
            {
                // Squared distance is enough for comparison. On an exact tie, the pickup
                // enumerated first stays.
                var distance = (transform.position - pickup.transform.position).sqrMagnitude;
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestPickup = pickup;
                }
            }

            // 处理按住计时与送礼
            CheckHold();

            // 如果拾取物改变
            if (closestPickup == currentPickup)
                return;
            // Runs after CheckHold above, which therefore saw the pickup focused during the
            // previous update.
            currentPickup?.DisableInteraction();
            currentPickup = closestPickup;
            currentPickup?.EnableInteraction();
            SetInteractionAvailability(currentPickup != null);
        }

        private void TriggerInteraction(POBPickup pickup)
        {
            pickup.TryTriggerInteraction(core);
        }

        private void CheckHold()
        {
            // Syncs previousPickup first, so a focus change ends any hold before it is timed.
            CheckCurrent();

            if (!currentPickup) return;

            // 只处理可赠礼/挑战的组件
            if (!currentPickup.RefundAble) return;

            UpdateUIProgress();

            // 未按下交互则结束
            if (interactPressTime <= 0f) return;

            float now = InteractionTime;
            float elapsed = now - interactPressTime;
            float holdThreshold = Mathf.Max(0.0001f, config.InteractionHoldTime);

            // 按住超过 1/3 阈值就禁用点按
            if (elapsed >= holdThreshold / 3f) longPressHandled = true;

            // —— NPC 长按送礼（间隔递减）——
            if (currentPickup is NPCPickup npcPickup)
            {
                // 可能一帧内到时多次（间隔极短），循环补偿
                while (now >= _nextGiftTime)
                {
                    // 仅当当前仍指向该 NPC 时才送
                    if (currentPickup != npcPickup) return;

                    // _giftedDuringHold is set only when GiftOnly reports success; it later
                    // decides whether the release opens a conversation.
                    if (npcPickup.GiftOnly(core)) _giftedDuringHold = true;

                    // 推进间隔，防止在本帧形成无限循环
                    _holdInterval = Mathf.Max(config.HoldMinInterval, _holdInterval * config.HoldAccelFactor);
                    // Each gift multiplies the interval by HoldAccelFactor, floored at
                    // HoldMinInterval, and sets the next due time from now rather than from the
                    // missed one. With hold time 1, factor 0.8 and minimum 0.3, the gaps run 1,
                    // 0.8, 0.64, 0.512, 0.41, 0.33, then 0.3.
                    _nextGiftTime = now + _holdInterval;
                    longPressHandled = true;
                }
                // NPCs always return here, so HandleInteractHold is never called for them.
                return;
            }

            // —— 非 NPC（如挑战台）：到时执行一次 ——
            if (elapsed >= holdThreshold)
            {
                currentPickup.HandleInteractHold(core);
                interactPressTime = 0;
                // Clearing both references makes the next update refocus the nearest pickup, and
                // CheckCurrent then sets longPressHandled, so the following release does not fire
                // a tap.
                currentPickup = previousPickup = null;
                SetInteractionAvailability(false);
            }
        }

        /// <summary>
        /// 更新UI显示进度
        /// </summary>
        private void UpdateUIProgress()
        {
            if (!currentPickup) return;

            // 未按压交互键，无进度
            if (interactPressTime == 0f)
            {
                // This runs before CheckHold's press check, so the bar drops to zero as soon as
                // the press ends.
                currentPickup.UpdateProgress(0f);
                return;
            }

            // NPC：阶梯进度 = 目标时间刻度 / (本次间隔)
            if (currentPickup is NPCPickup && _holdInterval > 0f && _nextGiftTime > 0f)
            {
                float remain = Mathf.Max(0f, _nextGiftTime - InteractionTime);
                float tick = Mathf.Max(0.0001f, _holdInterval);
                // Shows progress toward the next gift: with an interval of 0.5 and 0.2 left, it
                // reads 0.6.
                float prog = 1f - (remain / tick);
                currentPickup.UpdateProgress(Mathf.Clamp01(prog));
                return;
            }

            // 其他：长按到时一次执行 → 取模保证在 0~1 往复
            float target = Mathf.Max(0.0001f, config.InteractionHoldTime);
            // Wraps with % 1, so elapsed 1.25 over a target of 1 would read 0.25, though CheckHold
            // ends the hold once the target is reached.
            float progress = ((InteractionTime - interactPressTime) / target) % 1f;
            currentPickup.UpdateProgress(progress);
        }

        private void CheckCurrent()
        {
            if (currentPickup == previousPickup) return;

            // A focus change counts as a long press, so a release that straddles the change does
            // not tap the new pickup.
            longPressHandled = true;

            previousPickup = currentPickup;

            ClearHold(); // 清空按住计时
        }

        private void OnTriggerEnter2D(Collider2D col)
        {
            if (!col.TryGetComponent(out POBPickup pickup))
            {
                return;
            }

            pickups.Add(pickup);
        }

        private void OnTriggerExit2D(Collider2D col)
        {
            if (!col.TryGetComponent(out POBPickup pickup))
            {
                return;
            }

            // Leaving the range drops the focus at once; the stale previousPickup is reconciled by
            // the next CheckCurrent.
            pickups.Remove(pickup);
            if (pickup == currentPickup)
            {
                pickup.DisableInteraction();
                currentPickup = null;
                ClearHold(); // 清空按住计时
                SetInteractionAvailability(false);
            }
        }

        // 统一清理按住相关状态
        private void ClearHold()
        {
            interactPressTime = 0f;
            _giftedDuringHold = false;
            _holdInterval = 0f;
            _nextGiftTime = 0f;
        }

        #region DEBUG

        private void OnDrawGizmosSelected()
        {
            if (!config) return;

            foreach (var pickup in pickups)
            {
                // Red marks the focused pickup; the cyan circle shows the interaction radius.
                Gizmos.color = pickup == currentPickup ? Color.red : Color.white;
                Gizmos.DrawLine(transform.position, pickup.transform.position);
            }

            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(transform.position, config.InteractionRadius);
        }

        #endregion
    }
}
