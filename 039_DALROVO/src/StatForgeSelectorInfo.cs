/*
 * Shows one stat-forge option and raises the static OnForgeSelected event with it when clicked. An
 * option is valid only with a Def and non-null Rolled values. Invalid options get blank text and a
 * disabled button. OnDisable resets the stored option, so clicks are ignored until InitForgeData
 * runs again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class StatForgeSelectorInfo : DALROVO.UI.ItemSelectorInfo
    {
        public static event System.Action<ForgeOption> OnForgeSelected;

        private ForgeOption currentOption;

        protected override void OnDisable()
        {
            base.OnDisable();
            currentOption = default;
        }

        protected override void HandleClick()
        {
            if (!IsValid(currentOption)) return;
            OnForgeSelected?.Invoke(currentOption);
        }

        public void InitForgeData(ForgeOption opt)
        {
            currentOption = opt;

            if (!IsValid(opt))
            {
                SetDescription(string.Empty);
                if (button) button.interactable = false;
                return;
            }

            if (button) button.interactable = true;

            ApplyRarityVisuals(opt.Def.Rarity);
            SetDescription(StatForgeTextUtility.BuildOptionText(opt));
        }

        private static bool IsValid(ForgeOption option)
        {
            return option.Def && option.Rolled != null;
        }
    }
}
