/*
 * Drives a world NPC that can be talked to, given gifts and made to bark. On enable it queues a
 * dialogue panel warm-up, refills per-timing spawn counts and starts a looping bark coroutine; on
 * disable it cancels that work. Interaction starts a conversation through NPCManager, with a
 * pending flag and a version counter so that only one start runs at a time. Gifts spend resources
 * through a DecreaseResourceEvent and raise the relationship, capped at MaxGiftRelationship.
 * Spawns for each SpawnTiming run asynchronously and are guarded by a cancellation source plus a
 * version number that each enable and disable bumps.
 */
using Cysharp.Threading.Tasks;
using PixelCrushers.DialogueSystem;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace DALROVO
{
    public class NPCPickup : POBPickup
    {
        /// <summary>
        /// Relationship ceiling: at or above it gifts are refused and the label shows "Max". For
        /// example, 49 plus one gift gives 50, and the next gift returns false.
        /// </summary>
        private const int MaxGiftRelationship = 50;

        [SerializeField]
        private NPCDataSO data;
        public NPCDataSO Data => data;

        private StandardBarkUI barkUI;
        private GameObject newBark;
        private BarkHistory loopHistory;
        /// <summary>
        /// Token source for in-flight spawns. It is recreated on enable, and on disable or destroy
        /// it is cancelled and set to null.
        /// </summary>
        private CancellationTokenSource npcSpawnCts;
        /// <summary>
        /// Each async spawn captures this value; any reset or cancel bumps it, so spawns started
        /// earlier see a mismatch in their canContinue check and stop.
        /// </summary>
        private int npcSpawnVersion;
        [NonSerialized]
        private bool conversationStartPending;
        [NonSerialized]
        private int conversationStartVersion;
        private string dialogueWarmupReason;
        protected Animator anim;

        protected static readonly int StartTrigger = Animator.StringToHash("start");
        protected static readonly int Finish = Animator.StringToHash("finish");

        protected override void Awake()
        {
            base.Awake();

            // The bark UI and the new-conversation icon are parented to this NPC and placed at the
            // interaction canvas position, so all three appear at the same spot.
            barkUI = Instantiate(pickupConfig.BarkUI, transform);
            LocalizedUIFontManager.ApplyTo(barkUI.gameObject);
            barkUI.Hide();
            barkUI.transform.localPosition = interactiveCanvas.transform.localPosition;
            barkUI.duration = 0;

            newBark = Instantiate(pickupConfig.NewConversationIcon, transform);
            newBark.transform.localPosition = interactiveCanvas.transform.localPosition;

            anim = graphics.GetComponentInChildren<Animator>();

            // NPCs marked as having no relationship cannot be refunded; the other NPCs can.
            RefundAble = !data.NoRealtionship;

            loopHistory = new BarkHistory(data.LoopBarkOrder);
            NPCManager.Instance.RegisterNPC(this);
        }

        protected override void OnEnable()
        {
            // Barks start before the base enable and the data null check below.
            InitBark();

            base.OnEnable();

            if (!data)
            {
                Debug.LogWarning("no NPCData on " + name + "!");
                return;
            }

            if (!string.IsNullOrEmpty(data.Conversation))
            {
                // Only NPCs that have a conversation queue the dialogue panel warm-up. The
                // per-instance reason key lets OnDisable cancel just this NPC's request.
                PanelWarmupScheduler.Enqueue(POBPanelKey.Dialogue, DialogueWarmupReason);
            }

            // Cancels spawns left over from a previous enable before Init starts new ones.
            ResetNPCSpawnCancellation();
            Init();

            POBSceneManager.OnExitRoom += HandleExitRoom;
        }

        protected override void OnDisable()
        {
            // Invalidates a conversation start that is still awaiting, so its finally block cannot
            // reset the pending flag of a start made after re-enabling.
            conversationStartVersion++;
            conversationStartPending = false;
            PanelWarmupScheduler.CancelReason(DialogueWarmupReason);
            CancelNPCSpawnAsyncWork();
            base.OnDisable();
            POBSceneManager.OnExitRoom -= HandleExitRoom;
        }

        protected virtual void OnDestroy()
        {
            CancelNPCSpawnAsyncWork();

            if (MonoSingleton<NPCManager>.Instance != null)
            {
                MonoSingleton<NPCManager>.Instance.UnregisterNPC(this);
            }
        }

        private void HandleExitRoom()
        {
            Parent.SetActive(false);
        }

        /// <summary>
        /// Built once and cached. It includes the instance id so that each NPC's warm-up request
        /// can be told apart.
        /// </summary>
        private string DialogueWarmupReason => dialogueWarmupReason ??= $"{nameof(NPCPickup)}.{GetInstanceID()}.Dialogue";

        /// <summary>
        /// Remaining spawn uses for each timing, refilled from SpawnableTimes every time Init runs.
        /// </summary>
        private readonly Dictionary<SpawnTiming, int> spawnTimingCounts = new();

        private void Init()
        {
            CheckFlip(Player.Instance.transform);

            foreach (var timingConfig in data.SpawnConfig)
            {
                spawnTimingCounts[timingConfig.Key] = timingConfig.Value.SpawnableTimes;
            }

            SpawnObjectsByTiming(SpawnTiming.OnEnable);
            // The interaction trigger is on only when the NPC has a conversation to start.
            SetInteractTrigger(!string.IsNullOrEmpty(data.Conversation));
        }

        private void InitBark()
        {
            if (string.IsNullOrEmpty(data.BarkConversation)) return;
            
            loopHistory.Reset();

            StartCoroutine(BarkCoroutine());
        }

        public override void EnableInteraction()
        {
            base.EnableInteraction();

            if (!data) return;
            // Each entry into range uses up one OnEnter spawn. With SpawnableTimes set to 2, only
            // the first two entries spawn until the next enable refills the count.
            SpawnObjectsByTiming(SpawnTiming.OnEnter);

            UpdateText();
        }

        public override void HandleInteract(Core core)
        {
            StartConversationAsync(core).Forget();
        }

        public bool GiftOnly(Core core)
        {
            var manager = NPCManager.Instance;
            if (manager == null)
            {
                return false;
            }

            // The manager is synchronized before the relationship table is read.
            manager.EnsureSlotSynchronizedForRead();
            if (manager.NPCRelationship.GetValueOrDefault(data.Actor) >= MaxGiftRelationship)
            {
                UpdateText();
                return false;
            }

            // Charges the gift cost from pickupConfig.Relationship. A null result counts as
            // success; only an explicit false stops the gift.
            var decreased = SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Trigger(core, pickupConfig.Relationship);

            if (!(decreased ?? true)) return false;

            // The relationship rises by exactly one per gift.
            manager.ChangeRelationship(data.Actor, 1);

            CheckFlip(core.transform);

            UpdateText();

            return true;
        }

        public void StartConversationOnly(Core core)
        {
            StartConversationAsync(core, isReaction: true).Forget();
        }

        private async UniTaskVoid StartConversationAsync(Core core, bool isReaction = false)
        {
            if (conversationStartPending)
            {
                return;
            }

            conversationStartPending = true;
            // The version is taken after setting the flag, so the finally block can tell whether a
            // newer start or a disable has replaced this one.
            int version = ++conversationStartVersion;
            try
            {
                if (core)
                {
                    CheckFlip(core.transform);
                }

                if (!MonoSingleton<NPCManager>.Instance)
                {
                    return;
                }

                // The pending flag stays set for the whole await, which blocks repeated
                // interactions while a conversation is starting.
                await MonoSingleton<NPCManager>.Instance.StartNormalConversationAsync(this, transform, core, isReaction);
            }
            finally
            {
                if (version == conversationStartVersion)
                {
                    conversationStartPending = false;
                }
            }
        }

        private void UpdateText()
        {
            var manager = NPCManager.Instance;
            if (manager == null)
            {
                return;
            }

            manager.EnsureSlotSynchronizedForRead();
            // A missing entry leaves relationship at 0, so an NPC never gifted shows "Name:0".
            manager.NPCRelationship.TryGetValue(data.Actor, out var relationship);

            // NPCs without a relationship get no label. Hidden ones show "???"; otherwise the
            // value shows, or "Max" from 50 upward.
            interactiveText.text = data.NoRealtionship
                ? null
                : string.Format(
                    "{0}:{1}",
                    textConfig.NPCName.GetText(data.Actor),
                    data.HideRelationship
                        ? "???"
                        : (relationship >= MaxGiftRelationship ? "Max" : (object)relationship));
        }

        /// <summary>
        /// Overrides the base refund so that refunding does nothing here.
        /// </summary>
        protected override void HandleRefund(Core core)
        {
        }

        private void CheckFlip(Transform target)
        {
            // A target at or to the left of the NPC, including the same x, faces it left;
            // otherwise it faces right.
            var reverse = target.position.x <= transform.position.x; 
            // NPCs with an owning core turn through Movement with -1 or 1; those without one just
            // flip their sprite.
            if (OwnerCore)
            {
                OwnerCore.GetCoreComponent<Movement>().CheckIfShouldFlip(reverse ? -1 : 1);
            }
            else
            {
                graphics.flipX = reverse;
            }
        }

        protected virtual void OnConversationEnd()
        {
            DialogueManager.StopConversation();
            MonoSingleton<PanelManager>.Instance.ClosePanel(POBPanelKey.Dialogue);
            // OnConversationEnd spawns are limited by their remaining count, the same as the other
            // timings.
            SpawnObjectsByTiming(SpawnTiming.OnConversationEnd);
        }

        private void Bark(string conversation, BarkHistory barkHistory)
        {
            // Only the empty string is skipped here.
            if (conversation == "") return;

            if (!barkUI.gameObject.activeSelf) barkUI.gameObject.SetActive(true);
            // Once the history has played every entry, it resets so the loop starts again from the
            // beginning.
            if (barkHistory.entries != null && barkHistory.index == barkHistory.entries.Count) barkHistory.Reset();
            DialogueManager.Bark(conversation, barkUI.transform, barkHistory);
        }

        private IEnumerator BarkCoroutine()
        {
            while (enabled)
            {
                // Each wait is chosen again at random between the configured minimum and maximum,
                // so barks never fall into a fixed rhythm.
                float time = UnityEngine.Random.Range(pickupConfig.LoopTimeMin, pickupConfig.LoopTimeMax);
                yield return new WaitForSeconds(time);

                // Checked again after the wait, because the component may have been disabled while
                // it was waiting.
                if (!enabled) yield break;
                if (newBark.activeSelf || transform.Sleep()) continue; //NewConversationが有効化もしくは閉眼中の場合は吹き出しを出さない
                Bark(data.BarkConversation, loopHistory);
            }
        }

        public void SetNewConversationIcon(bool isNew)
        {
            if (newBark.activeSelf != isNew)
            {
                newBark.SetActive(isNew);
            }

            // Showing the icon also hides any current bark, and BarkCoroutine skips barks while
            // the icon stays active.
            if (isNew) barkUI.Hide();
        }

        private void SpawnObjectsByTiming(SpawnTiming timing)
        {
            if (!data) return;

            // Timings that have no entry or are used up are skipped before any async work begins.
            if (!spawnTimingCounts.ContainsKey(timing) || spawnTimingCounts[timing] <= 0) return;

            if (!data.SpawnConfig.TryGetValue(timing, out var entry)) return;
            // If the source has already been cleared by a cancel, the spawn gets no token, and
            // only the version check in canContinue can stop it.
            var token = npcSpawnCts?.Token ?? CancellationToken.None;
            int version = npcSpawnVersion;
            SpawnObjectsByTimingAsync(entry.SpawnInfos, version, token).Forget();

            // The count drops as soon as the spawn starts, not when it finishes.
            spawnTimingCounts[timing]--;
        }

        private async UniTaskVoid SpawnObjectsByTimingAsync(
            IEnumerable<SpawnInfo> spawnInfos,
            int version,
            CancellationToken token)
        {
            try
            {
                await POBAssetsUtilities.SpawnInfosAsync(
                    RngUtility.NpcRng,
                    spawnInfos,
                    parent: null,
                    locationResolver: null,
                    cancellationToken: token,
                    canContinue: () => version == npcSpawnVersion && isActiveAndEnabled);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void ResetNPCSpawnCancellation()
        {
            npcSpawnCts?.Cancel();
            npcSpawnCts?.Dispose();
            npcSpawnCts = new CancellationTokenSource();
            // Bumping the version here makes any spawn still running from before fail its
            // canContinue check as well as its token.
            npcSpawnVersion++;
        }

        private void CancelNPCSpawnAsyncWork()
        {
            npcSpawnVersion++;
            npcSpawnCts?.Cancel();
            npcSpawnCts?.Dispose();
            npcSpawnCts = null;
        }

        /// <summary>
        /// In the editor, draws a yellow wire sphere of radius 0.5 at each configured spawn
        /// position for every timing.
        /// </summary>
        protected override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();

            if (!data || data.SpawnConfig == null) return;

            Gizmos.color = Color.yellow;

            foreach (var config in data.SpawnConfig)
            {
                var spawnInfos = config.Value.SpawnInfos;
                if (spawnInfos == null) continue;

                foreach (var info in spawnInfos)
                {
                    Gizmos.DrawWireSphere(info.Position, 0.5f);
                }
            }
        }
    }
}
