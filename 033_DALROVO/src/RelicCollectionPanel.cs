/*
 * Supplies the relic gallery to the shared collection panel. QueryData gives all relics sorted so
 * that each upgrade chain stays together, and each item shows its icon and rarity colour once
 * collected, or a lock sprite and lock colour before that. Names and descriptions come through
 * static helpers that return fixed placeholders for relics not yet collected. Those helpers take
 * optional resolvers, so callers can swap in their own text.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class RelicCollectionPanel : BaseCollectionPanel<RelicDataSO>, ICollectionStatusProvider
    {
        public const string LockedNamePlaceholder = "?";
        public const string LockedDescriptionPlaceholder = "???";

        [SerializeField]
        private Sprite lockSprite;

        /// <summary>
        /// Reads the current TextConfig from the config singleton at each access instead of caching
        /// it.
        /// </summary>
        private static TextConfig textConfig => ConfigInitSingleton<TextConfig>.Current;

        protected override IEnumerable<RelicDataSO> QueryData()
        {
            return SortForCollection(POBAssets.RelicConfig?.RelicData?.Values);
        }

        public CollectionStatusInfo GetCollectionStatus()
        {
            return new CollectionStatusInfo(
                SaveUtilities.CollectedRelicIDs.Count,
                POBAssets.RelicConfig?.RelicData?.Count ?? 0);
        }

        protected override string LocalizeName(RelicDataSO data)
        {
            return GetCollectionName(data, SaveUtilities.CollectedRelicIDs);
        }

        protected override void OnItemSelected(RectTransform elementRect, RelicDataSO data)
        {
            DescriptionText.ShowRefreshable(elementRect,
                () => GetCollectionDescription(data, SaveUtilities.CollectedRelicIDs), 400f, 24f);
        }

        protected override void OnItemDeselected(RelicDataSO data)
        {
            DescriptionText.HideSelection();
        }

        protected override void AfterItemCreated(GameObject go, RelicDataSO data, TextMeshProUGUI nameLabel)
        {
            ApplyItemVisual(go, data, nameLabel);
        }

        protected override void RefreshItemVisual(GameObject go, RelicDataSO data, TextMeshProUGUI nameLabel)
        {
            ApplyItemVisual(go, data, nameLabel);
        }

        private void ApplyItemVisual(GameObject go, RelicDataSO data, TextMeshProUGUI nameLabel)
        {
            if (!go || !data) return;

            bool unlocked = IsCollected(data, SaveUtilities.CollectedRelicIDs);

            Image icon = FindImage(go.transform, "Icon");
            if (icon)
            {
                icon.sprite = unlocked ? data.Icon : lockSprite;
                // The icon is turned off when the chosen sprite is null, for example a locked
                // relic with no lockSprite assigned.
                icon.enabled = icon.sprite != null;
                icon.preserveAspect = true;
            }

            Image rarityBG = FindImage(go.transform, "RarityBG");
            if (rarityBG)
            {
                rarityBG.color = unlocked ? textConfig.GetRarityColor(data.Rarity) : textConfig.BGLockColor;
            }
        }


        private static Image FindImage(Transform root, string childName)
        {
            if (!root) return null;
            Transform t = root.Find(childName);
            return t ? t.GetComponent<Image>() : null;
        }

        public static IEnumerable<RelicDataSO> SortForCollection(IEnumerable<RelicDataSO> relics)
        {
            // A null input yields an empty sequence, and null relics are dropped. Ordering is root
            // rarity, root ID, chain depth, then the relic's own rarity and ID. For example, root
            // A, its upgrade A+, and a separate root B of equal rarity come out as A, A+, B.
            return (relics ?? Enumerable.Empty<RelicDataSO>())
                .Where(relic => relic != null)
                .Select(relic => new { Relic = relic, Root = GetUpgradeRoot(relic), Depth = GetUpgradeDepth(relic) })
                .OrderBy(item => item.Root.Rarity)
                .ThenBy(item => item.Root.ID)
                .ThenBy(item => item.Depth)
                .ThenBy(item => item.Relic.Rarity)
                .ThenBy(item => item.Relic.ID)
                .Select(item => item.Relic);
        }

        private static RelicDataSO GetUpgradeRoot(RelicDataSO relic)
        {
            RelicDataSO root = RelicUpgradeUtility.FindRoot(relic);
            // A relic with no root found counts as its own root, with depth 0.
            return root ? root : relic;
        }

        private static int GetUpgradeDepth(RelicDataSO relic)
        {
            int depth = 0;
            RelicDataSO current = relic;
            HashSet<RelicDataSO> visited = new HashSet<RelicDataSO>();
            // Counts UpgradeFrom links. For example, C upgraded from B upgraded from A gives 2.
            // The visited set ends a cyclic chain: X to Y to X stops with depth 2.
            while (current && current.UpgradeFrom && visited.Add(current))
            {
                depth++;
                current = current.UpgradeFrom;
            }

            return depth;
        }

        /// <summary>
        /// 还没收集到时返回占位 "?"；收集后返回"本地化名字"。
        /// </summary>
        public static string GetCollectionName(RelicDataSO data, ISet<string> collectedIds, System.Func<RelicDataSO, string> nameResolver = null)
        {
            if (!IsCollected(data, collectedIds)) return LockedNamePlaceholder;
            string localized = nameResolver != null
                ? nameResolver(data)
                : LocalizationUtilities.GetText(textConfig.RelicName, data.ID);
            if (string.IsNullOrEmpty(localized)) localized = data.ID;
            // Rarity colouring applies only to the built-in localized name. A resolver's text is
            // returned uncoloured, and both fall back to the ID when empty.
            if (nameResolver == null)
            {
                return StringUtilities.StringColor(localized, textConfig.GetRarityColor(data.Rarity));
            }
            return localized;
        }

        /// <summary>
        /// 详情描述：未收集时给占位字符串，已收集则渲染第 1 级文本。
        /// </summary>
        public static string GetCollectionDescription(RelicDataSO data, ISet<string> collectedIds, System.Func<RelicDataSO, string> descriptionResolver = null)
        {
            if (!IsCollected(data, collectedIds)) return LockedDescriptionPlaceholder;
            string text = descriptionResolver != null
                ? descriptionResolver(data)
                : data.GetRelicText(1);
            return string.IsNullOrEmpty(text) ? data.ID : text;
        }

        private static bool IsCollected(RelicDataSO data, ISet<string> collectedIds)
        {
            // A null relic or a null ID set counts as not collected, so callers get placeholders
            // instead of an exception.
            return data && collectedIds != null && collectedIds.Contains(data.ID);
        }
    }
}
