/*
 * Shows full-screen CG images in a panel, driven by two events. ShowCG carries an entry to display
 * directly. ShowDefeatCG carries an NPC entity name, which is mapped through the defeat CG table
 * to an unlock key; the popup appears only on a first unlock recorded in save data. Both paths end
 * in ShowCgPopupAsync. It loads the sprite asynchronously, discards results made stale by a newer
 * request or by destruction, opens the panel and sets the animator's cg integer. Animation events
 * raised later by the trigger component either allow the player to close the panel or close it.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using UnityEngine.AddressableAssets;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace DALROVO
{
    public class CGPanel : BasePanel
    {
        [SerializeField] private Image cgImage;
        [SerializeField] private Image cgImageMask;
        [SerializeField] private Animator cgAnimator;
        [SerializeField] private CGAnimationEventTrigger cgAnimatorTrigger;
        /// <summary>
        /// Incremented when each load starts and on destroy. A finished load applies its sprite
        /// only if its captured value still matches, so the newest request wins. For example, if
        /// load A took 1 and load B took 2, A finishing later sees 1 != 2 and is dropped.
        /// </summary>
        private int cgLoadVersion;

        protected override async UniTask OnInitAsync()
        {
            foreach (var info in ConfigInitSingleton<DialogueConfig>.Current.DefeatCGInfos)
            {
                // Keyed by NpcName, so a later info with the same name replaces an earlier one.
                cgEntries[info.NpcName] = info.CgEntry;
            }

            BaseEvent<ShowDefeatCG, string>.Register(HandleUnlocked);
            BaseEvent<ShowCG, CGEntry>.Register(HandleShowCG);
            cgAnimatorTrigger.OnAnimationEventTrigger += HandleAnimationEvent;

            await base.OnInitAsync();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            BaseEvent<ShowDefeatCG, string>.Unregister(HandleUnlocked);
            BaseEvent<ShowCG, CGEntry>.Unregister(HandleShowCG);
            cgAnimatorTrigger.OnAnimationEventTrigger -= HandleAnimationEvent;
            // Bumping the version makes any load still awaiting its sprite return without touching
            // this panel.
            cgLoadVersion++;
        }

        private void OnConversationEnd()
        {
            DialogueManager.StopConversation();
            PanelManager.Instance.ClosePanel();
        }

        private void HandleAnimationEvent(CGAnimationType eventType)
        {
            switch (eventType)
            {
                case CGAnimationType.Start:
                    break;

                case CGAnimationType.Continue:
                    // An animation Continue event enables closing even when the entry's CanSkip
                    // was false.
                    CanPlayerClose = true;
                    CheckButton();
                    break;

                case CGAnimationType.Finish:
                    CloseCurrentPanel();
                    break;

                default:
                    break;
            }
        }

        private void HandleShowCG(CGEntry entry)
        {
            if (entry == null)
            {
                Debug.LogWarning("entry null");
                return;
            }

            // This value drives the animator's cg integer. Splash types not listed below leave it
            // at -1.
            int index = -1;
            switch (entry.SplashType)
            {
                case SplashType.Pixel:
                case SplashType.Intro:
                    {
                        index = 0;
                        break;
                    }

                case SplashType.Defeat_0:
                case SplashType.Defeat_1:
                    {
                        index = 1;
                        break;
                    }
            }

            ShowCgPopupAsync(entry, index).Forget();
        }

        private void HandleUnlocked(string entityId)
        {
            if (string.IsNullOrEmpty(entityId))
            {
                return;
            }

            // The entity id must match a NpcName from the defeat CG table; otherwise the event is
            // ignored.
            if (!cgEntries.TryGetValue(entityId, out var entry))
            {
                return;
            }

            //? 根据 entityName 找 NpcInfo
            var npcInfo = NPCManager.dialogueConfig.GetNpcInfoByEntityName(entityId);
            if (npcInfo == null)
            {
                Debug.LogWarning($"未找到 entityName 为 {entityId} 的 NpcInfo");
                return;
            }

            //? 用 SplashType 确定 unlock key 变体，再生成最终解锁键
            string unlockKey = DialogueConfig.GetSplashUnlockKey(npcInfo.GetName(), entry.SplashType);

            UnlockCg(unlockKey, entry);
        }

        private void UnlockCg(string unlockKey, CGEntry cg)
        {
            // HashSet.Add returns false when the key is already present. A CG shows a popup only
            // the first time it is unlocked, and the unlock persists in save data before the popup
            // appears.
            if (!GameProgressManager.SaveData.UnlockedCgs.Add(unlockKey))
            {
                return;
            }

            // The popup starts after a 0.3 s tween delay and always uses animator index 1,
            // regardless of the entry's splash type.
            DOVirtual.DelayedCall(0.3f, () => ShowCgPopupAsync(cg, 1).Forget());
        }

        private async UniTaskVoid ShowCgPopupAsync(CGEntry cg, int index)
        {
            int loadVersion = ++cgLoadVersion;
            Sprite sprite = await cg.LoadCgSpriteAsync();
            // Unity's overloaded bool check also catches a panel destroyed while the sprite was
            // loading.
            if (loadVersion != cgLoadVersion || !this)
            {
                return;
            }

            POBAlert.ClearAll();
            // Alerts are cleared, and other panels optionally closed, before this panel opens, so
            // the CG is shown on top.
            if (cg.CloseAllPanels)
            {
                PanelManager.Instance.CloseAllPanel();
            }

            //? 刷新面板状态
            CanPlayerClose = cg.CanSkip;
            OpenCurrentPanel();
            CheckButton();

            //? 动画
            cgAnimator.SetInteger(CG, index);
            // The same sprite goes to both the image and its mask.
            cgImage.sprite = sprite;
            cgImageMask.sprite = sprite;
        }

        private void CheckButton()
        {
            // The exit button is shown only while closing is allowed. When shown, selection is
            // cleared and then moved onto the button.
            exitButton.gameObject.SetActive(CanPlayerClose);

            if (CanPlayerClose)
            {
                SetSelected(null);
                SetSelected(exitButton.gameObject);
            }
        }

        private Dictionary<string, CGEntry> cgEntries = new();

        /// <summary>
        /// The animator parameter hash is computed once and shared by all instances.
        /// </summary>
        private static readonly int CG = Animator.StringToHash("cg");
    }
}
