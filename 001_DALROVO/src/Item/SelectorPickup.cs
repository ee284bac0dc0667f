/*
 * A pickup that raises a per-instance OnSelect event and a static OnSelectChannel event when
 * interacted with; the static event carries its channel string, so listeners can tell selectors
 * apart. SetSelector configures it each time it is shown: it toggles the trigger, price text and
 * description layout, stores the LocalInfo array and fades the graphic in or out.
 * EnableInteraction builds the description from that stored array and shows it, and
 * DisableInteraction hides it and stops any hold loop. With enableHold set, holding down
 * interaction starts a repeating DOTween call that tries a purchase every gap seconds and raises
 * both events on each success.
 */
using System;
using DG.Tweening;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Item
{
    /// <summary>
    /// 选择器拾取物。
    /// 交互时广播选择事件，可按住连续购买；Description 由父类 POBPickup 统一展示与隐藏。
    /// </summary>
    public class SelectorPickup : POBPickup
    {
        public float gap = 0.1f;
        public bool enableHold;
        public string channel;
        private Tweener fadeTween;
        private Tween loopTween;

        /// <summary>当前选择器绑定的 LocalInfo 列表（用于 Description 展示）。</summary>
        private DALROVO.AbilitySystem.EffectComponents.LocalInfo[] currentInfos;

        public event Action<SelectorPickup> OnSelect;

        /// <summary>
        /// 全局事件：当有选择器触发交互时触发。
        /// </summary>
        public static event Action<SelectorPickup, string> OnSelectChannel;

        protected override void OnDisable()
        {
            fadeTween?.Pause();
            base.OnDisable();
        }

        public override void EnableInteraction()
        {
            base.EnableInteraction();

            // Description（父类接管）：在 EnableInteraction 终点按需触发 UI 展示。
            if (!HasDescriptionContent(currentInfos)) { return; }
            ShowPickupDescription(BuildDescriptionText(currentInfos));
        }

        /// <summary>
        /// 根据当前 LocalInfo 数组拼接 Description 正文。
        /// 拼接规则：每个 LocalInfo 按自身的 textTable / key 取值，以换行分隔。
        /// </summary>
        private static string BuildDescriptionText(DALROVO.AbilitySystem.EffectComponents.LocalInfo[] localInfos)
        {
            // Returns empty when no entry has a key. Otherwise every entry is appended, including
            // entries with empty keys, and each is followed by a newline, so two infos reading A
            // and B give "A\nB\n" with a trailing newline.
            if (!HasDescriptionContent(localInfos)) { return string.Empty; }

            var description = string.Empty;

            foreach (var info in localInfos)
            {
                var text = LocalizationUtilities.GetText(info.textTable, info.key);
                description += text;
                description += "\n";
            }


            return description;
        }

        /// <summary>
        /// Fires both events with no purchase check; the hold loop calls this only after
        /// TryPurchase succeeds.
        /// </summary>
        public override void HandleInteract(DALROVO.CoreSystem.Core core)
        {
            OnSelect?.Invoke(this);
            OnSelectChannel?.Invoke(this, channel);
        }

        public override void HandleInteract(DALROVO.CoreSystem.Core core, bool value)
        {
            // Without enableHold, both press and release are ignored, so only the single-argument
            // overload selects.
            if (!enableHold)
            {
                return;
            }
            if (value)
            {
                // A new press kills any previous loop before starting its own, so only one loop
                // runs at a time.
                loopTween?.Kill();
                // DelayedCall with SetLoops(-1, Restart) repeats without end. With gap 0.1, a
                // purchase is tried at 0.1 s, 0.2 s and so on until a release, DisableInteraction
                // or a new press kills the loop.
                loopTween =
                    DOVirtual.DelayedCall(gap, () =>
                    {
                        // A failed purchase does not stop the loop; it simply tries again after
                        // the next gap.
                        if (TryPurchase(this, core))
                        {
                            RecordSuccessfulInteraction(core);
                            HandleInteract(core);
                        }
                    }).SetLoops(-1, LoopType.Restart);
            }
            else
            {
                loopTween?.Kill();
            }
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            // DisableInteraction 终点自动隐藏 Description：意味着玩家离开选择区域，面板应关闭。
            HidePickupDescription();
            loopTween?.Kill();
        }

        /// <summary>
        /// 设置选择器状态：显隐价格文本、描述布局，以及可选的贴图替换。
        /// </summary>
        /// <param name="localInfos">本次展示的 LocalInfo 数组；传 null 或空数组时描述布局继续保持隐藏。</param>
        public void SetSelector(bool value, Sprite sprite, bool increase = false, DALROVO.AbilitySystem.EffectComponents.LocalInfo[] localInfos = null)
        {
            SetInteractTrigger(value);
            priceText.enabled = value;
            // The layout shows only when the selector is active and at least one info has a
            // non-empty key; currentInfos is stored either way for EnableInteraction.
            desLayout.SetActive(value && HasDescriptionContent(localInfos));
            currentInfos = localInfos;
            if (sprite)
            {
                graphics.sprite = sprite;
            }
            // Fades from the material's current Fade value to 1 when a sprite is given and to 0
            // when it is null. Passing no sprite therefore keeps the old sprite but fades the
            // graphic out.
            MaterialUtilities.StartFloatTween(ref fadeTween, graphics, propBlock, ShaderID.Fade,
                graphics.sharedMaterial.GetFloat(ShaderID.Fade), sprite ? 1 : 0,
                pickupConfig.SelectedFadeDuration);

            // Raises the price count only after the visual update, and only when asked.
            if (increase)
            {
                IncreasePriceTimes();
            }
        }

        /// <summary>
        /// 判断是否需要展开描述布局。
        /// 只要配置了文本键就保留布局，不判断本地化内容是否非空。
        /// </summary>
        public static bool HasDescriptionContent(DALROVO.AbilitySystem.EffectComponents.LocalInfo[] localInfos)
        {
            // Null and empty arrays both count as no content, which keeps the layout hidden.
            if (localInfos == null || localInfos.Length == 0) { return false; }

            for (var i = 0; i < localInfos.Length; i++)
            {
                if (HasDescriptionKey(localInfos[i].key)) { return true; }
            }

            return false;
        }

        /// <summary>
        /// 判断单个 LocalInfo 是否声明了正文 key。
        /// </summary>
        public static bool HasDescriptionKey(string key)
        {
            return !string.IsNullOrEmpty(key);
        }
    }
}
