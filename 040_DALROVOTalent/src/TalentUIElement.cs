/*
 * Shows one talent. It is bound once to a talent, which sets its icon and creates either a preview
 * or a current effect for the talent type. For the current state, it also loads stacks from the
 * player's inventory. Stack counts are forwarded to that effect, and UpdateUI redraws the effect
 * and its texts. The selectable is locked when only a preview exists and there are no active
 * current stacks. Return input completes every DOTween tween, then asks the parent to return all
 * talents.
 */
using DG.Tweening;
using DALROVO.CoreSystem;
using DALROVO.Item;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Talent
{
    public partial class TalentUIElement : MonoBehaviour
    {
        [SerializeField] private GameObject effectUI;
        [SerializeField] private TMP_Text mainEffectText;
        [SerializeField] private Image icon;
        [SerializeField] private SelectableUI selectableUI;

        private TalentDataSO curTalentData;
        private bool inited;
        private ITalentUIEffect preview;
        private ITalentUIEffect current;

        public void SetDatas(TalentDataSO talent, TalentVisualState visualState = TalentVisualState.None)
        {
            // Binding happens once. Later calls, and talents of type None, are ignored; an element
            // left unbound has neither effect.
            if (inited || talent.TalentType == TalentType.None)
                return;

            inited = true;
            selectableUI.Init();
            curTalentData = talent;
            icon.sprite = talent.Icon;

            // Only one of preview or current is created. Both None and Current take the current
            // branch.
            if (visualState == TalentVisualState.PreviewUnlock)
            {
                preview = TalentUIEffect.CreatePreview(talent.TalentType);
                preview.Init(effectUI, icon, talent);
                preview.Text = mainEffectText;
            }
            else
            {
                current = TalentUIEffect.CreateCurrent(talent.TalentType);
                current.Init(effectUI, icon, talent);
                current.Text = mainEffectText;
            }

            // Only the Current state reads stacks from the live inventory, and only when a player
            // core exists.
            if (visualState == TalentVisualState.Current && PlayerInfo.PlayerCore != null)
            {
                var talentInventory = PlayerInfo.PlayerCore.GetCoreComponent<PlayerInventory>().TalentInventory;
                SetStatus(talentInventory.GetStacks(talent), talentInventory.HasTalent(talent));
            }
        }

        public void SetStatus(int stacks, bool isDisplayUnlocked)
        {
            // Does nothing on an element that was never bound, since both effects are then null.
            current?.AccumulateStacks(stacks);
            preview?.AccumulateStacks(stacks);
        }

        public void UpdateUI(bool immediate = false)
        {
            if (current != null)
            {
                current.UpdateUI(immediate);
                current.UpdateEffectText();
                current.UpdateStackText();
            }

            if (preview != null)
            {
                preview.UpdateUI(immediate);
                preview.UpdateEffectText();
                preview.UpdateStackText();
            }

            var hasCurrent = current != null && current.HasActiveStacks;
            // Locks only when a preview exists and no current effect has active stacks. An element
            // with neither effect stays unlocked.
            selectableUI.Lock(!hasCurrent && preview != null);
        }

        public void CompleteTweens()
        {
            if (current != null)
                current.CompleteAllTweens();

            if (preview != null)
                preview.CompleteAllTweens();
        }

        public void Hide()
        {
            // The this == null check uses Unity's overloaded equality and returns early once the
            // component has been destroyed.
            if (this == null || gameObject == null)
                return;

            current?.Hide();
            preview?.Hide();
        }

        public static void HandleReturnClick()
        {
            // Running tweens are finished everywhere before the parent returns the talents.
            DOTween.CompleteAll();
            TalentPanelParent.EnsureExists().ReturnAllTalents();
        }
    }
}
