/*
 * Relic item asset that carries rarity, an icon, random-pool flags, a quest unlock requirement and
 * links to the relics it upgrades from and to, and builds rich-text tooltips for itself.
 * GetRelicText fills the shared builder with a name line, negative tags and configured effects.
 * GetRelicUpgradePreviewText stacks the current and next-stage texts under an upgrade label.
 */
using System.Text;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [ManageableData]
    [CreateAssetMenu(fileName = "RelicData", menuName = "POB/ItemData/RelicData")]
    public class RelicDataSO : POBItemDataSO
    {
        [field: SerializeField]
        [field: Tooltip("用于显示颜色，并参与随机三选一的稀有度权重。")]
        public ItemRarity Rarity { get; private set; }

        [field: SerializeField]
        [field: Tooltip("背包和遗物选择面板显示的图标。")]
        public Sprite Icon { get; private set; }

        [field: SerializeField]
        [field: Tooltip("启用后不会进入随机三选一；仍可通过 pob-spawn-pickup relic <RelicId> 指定生成。")]
        public bool ConsoleOnly { get; private set; }

        [field: SerializeField]
        [field: Tooltip("留空表示默认解锁；填写 QuestId 后，需要该任务达到 TheEnd 才会进入随机池。")]
        public RelicUnlockRequirement UnlockRequirement { get; private set; }

        [field: SerializeField]
        [field: Tooltip("不为空表示此遗物是该来源遗物的升级版；默认只会在玩家拥有来源遗物后进入升级候选池。")]
        public RelicDataSO UpgradeFrom { get; private set; }

        [field: SerializeField]
        [field: Tooltip("此遗物可升级到的下一阶段；用于配置可读性和链路校验。")]
        public RelicDataSO UpgradeTo { get; private set; }

        [field: SerializeField]
        [field: Tooltip("开启后，即使未拥有升级来源，也允许此升级版进入普通随机候选池；它不会强制出现。")]
        public bool AllowDirectRandomOffer { get; private set; }

        public string GetRelicText(int count = 1, bool parseTerms = true, bool asNextLevel = false)
        {
            // The builder is static and shared with every item asset, so it is cleared first, and
            // its text is read out as a string before returning.
            sb.Clear();
            var iDName = POBUtilities.LocalizationUtilities.GetText(textConfig.RelicName, ID);
            // In previews the name takes the next-level color; otherwise it takes the entry
            // RarityImages holds for this relic's rarity.
            var nameColor = asNextLevel ? textConfig.NextColor : textConfig.RarityImages[this.Rarity];
            sb.AppendLine($"<size=120%>{POBUtilities.StringUtilities.StringColor(iDName, nameColor)}</size>");
            GetNegativeText();
            AppendConfiguredEffects(sb, count, asNextLevel);
            return parseTerms
                ? POBUtilities.LocalizationUtilities.ParseAndHighlightTerms(sb.ToString())
                : sb.ToString();
        }

        public string GetRelicUpgradePreviewText(RelicDataSO upgradeTarget, int count = 1, bool parseTerms = true)
        {
            // Both parts are built unparsed and trimmed of the trailing newline, so term
            // highlighting runs once on the joined text. The current text is already a separate
            // string, so the second GetRelicText clearing the builder does not affect it.
            string current = GetRelicText(count, parseTerms: false, asNextLevel: false).TrimEnd();
            // A null or destroyed target gives only the current relic's text.
            if (!upgradeTarget)
            {
                return parseTerms ? POBUtilities.LocalizationUtilities.ParseAndHighlightTerms(current) : current;
            }

            string next = upgradeTarget.GetRelicText(count, parseTerms: false, asNextLevel: true).TrimEnd();
            string upgradeLabel = POBUtilities.LocalizationUtilities.GetUIText("Upgrade");
            string combined = current + "\n\n" + $"<size=120%>{POBUtilities.StringUtilities.StringColor(upgradeLabel, textConfig.NextColor)}</size>\n" + next;
            return parseTerms ? POBUtilities.LocalizationUtilities.ParseAndHighlightTerms(combined) : combined;
        }

        private void AppendConfiguredEffects(StringBuilder builder, int count, bool asNextLevel)
        {
            // Stat lines are formatted with the stack count; previews pass the next-level
            // description color, and other calls pass null.
            if (StatModifiers != null && StatModifiers.Count > 0)
            {
                builder.AppendLine(
                    POBUtilities.StringUtilities.FormatModifierValue(
                        StatModifiers,
                        count,
                        true,
                        true,
                        1,
                        asNextLevel ? textConfig.NextDesColor : null));
            }

            // Any ability data adds one description line, looked up by ID from the relic
            // description table and skipped when it is empty.
            if (AbilityData != null && AbilityData.Count > 0)
            {
                var descriptionColor = asNextLevel ? textConfig.NextDesColor : textConfig.DesColor;
                string description = POBUtilities.StringUtilities.StringColor(textConfig.RelicDes, ID, descriptionColor);
                if (!string.IsNullOrEmpty(description))
                {
                    builder.AppendLine(description);
                }
            }
        }
    }
}
