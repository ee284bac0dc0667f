/*
 * Central colour and text-table settings for UI text, kept in a config singleton. Rarity and
 * series colours sit in dictionaries read through GetRarityColor and GetSeriesColor, which return
 * white with a warning when a key is missing. The rest are fixed UI colours and a long list of
 * PixelCrushers TextTable assets, one property per content area. Many content areas come as a name
 * table and a description table.
 */
using PixelCrushers;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "TextConfig", menuName = "POB/ConfigData/TextConfig")]
    public class TextConfig : ConfigInitSingleton<TextConfig>
    {
        /// <summary>
        /// Looks the series up in SeriesImages. A missing key logs a warning and returns white
        /// instead of throwing.
        /// </summary>
        public Color GetSeriesColor(ItemSeries series)
        {
            if (SeriesImages.TryGetValue(series, out var result))
            {
                return result;
            }
            // The message includes the enum value and the asset name: a missing series X on an
            // asset named TextConfig logs "no X color in TextConfig seriesImages".
            Debug.LogWarning($"no {series} color in {name} seriesImages");
            return Color.white;
        }

        /// <summary>
        /// Uses the same lookup and white fallback as GetSeriesColor, against RarityImages.
        /// </summary>
        public Color GetRarityColor(ItemRarity rarity)
        {
            if (RarityImages.TryGetValue(rarity, out var result))
            {
                return result;
            }
            Debug.LogWarning($"no {rarity} color in {name} rarityImages");
            return Color.white;
        }

        #region Color
        [field: SerializeField]
        public Dictionary<ItemRarity, Color> RarityImages { get; private set; } = new Dictionary<ItemRarity, Color>();

        [field: SerializeField]
        public Dictionary<ItemSeries, Color> SeriesImages { get; private set; } = new Dictionary<ItemSeries, Color>();

        /// <summary>
        /// One material per rarity. No lookup helper exists for it, so callers read the dictionary
        /// directly and must handle missing keys themselves.
        /// </summary>
        [field: SerializeField]
        public Dictionary<ItemRarity, Material> RarityMaterial { get; private set; } = new Dictionary<ItemRarity, Material>();

        /// <summary>
        /// Icon and background colours come in three pairs, for the unlocked, locked and max
        /// states.
        /// </summary>
        [field: SerializeField][field: ColorUsage(true, true)] public Color IconUnlockColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color BGUnlockColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color IconLockColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color BGLockColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color IconMaxColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color BGMaxColor { get; private set; }

        /// <summary>
        /// These colours also use ColorUsage(true, true), so the inspector allows alpha and HDR
        /// components above 1.
        /// </summary>
        [field: SerializeField][field: ColorUsage(true, true)] public Color IDColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color CostColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color CurrentColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color NextColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color DesColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color NextDesColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color PositiveValueColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color NegativeValueColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color TextLockColor { get; private set; }

        [field: SerializeField][field: ColorUsage(true, true)] public Color TermsColor { get; private set; }
        #endregion Color

        #region String
        [field: SerializeField] public string[] TipsKey { get; private set; }

        private string Table;

        /// <summary>
        /// Each TextTable property is a separate asset reference set in the inspector. It stays
        /// null until assigned, so readers must expect null for any unset table.
        /// </summary>
        [field: SerializeField] public TextTable UIContent { get; private set; }
        [field: SerializeField] public TextTable StatsTable { get; private set; }
        [field: SerializeField] public TextTable WeaponNameTable { get; private set; }
        [field: SerializeField] public TextTable WeaponDesTable { get; private set; }
        [field: SerializeField] public TextTable WeaponSeriesTable { get; private set; }
        [field: SerializeField] public TextTable AffixesNameTable { get; private set; }
        [field: SerializeField] public TextTable AffixesDesTable { get; private set; }
        /// <summary>
        /// Paired tables split one content area into names and descriptions, for example CardName
        /// with CardDes and RelicName with RelicDes.
        /// </summary>
        [field: SerializeField] public TextTable CardName { get; private set; }
        [field: SerializeField] public TextTable CardDes { get; private set; }
        [field: SerializeField] public TextTable RelicName { get; private set; }
        [field: SerializeField] public TextTable RelicDes { get; private set; }
        [field: SerializeField] public TextTable SynergyName { get; private set; }
        [field: SerializeField] public TextTable SynergyDes { get; private set; }
        [field: SerializeField] public TextTable TalentName { get; private set; }
        [field: SerializeField] public TextTable TalentDes { get; private set; }
        [field: SerializeField] public TextTable DroneTalentName { get; private set; }
        [field: SerializeField] public TextTable DroneTalentDes { get; private set; }
        [field: SerializeField] public TextTable DifficultyName { get; private set; }
        [field: SerializeField] public TextTable DifficultyDes { get; private set; }
        [field: SerializeField] public TextTable TermsDes { get; private set; }
        [field: SerializeField] public TextTable TermsName { get; private set; }
        [field: SerializeField] public TextTable ClassTable { get; private set; }
        [field: SerializeField] public TextTable ScoreTable { get; private set; }
        [field: SerializeField] public TextTable RoomTypeTable { get; private set; }
        [field: SerializeField] public TextTable NPCName { get; private set; }
        [field: SerializeField] public TextTable NPCDes { get; private set; }
        [field: SerializeField] public TextTable BuffName { get; private set; }
        [field: SerializeField] public TextTable BuffDes { get; private set; }

        [field: SerializeField] public TextTable CatBarNameTable { get; private set; }
        [field: SerializeField] public TextTable CatBarDesTable { get; private set; }

        [field: SerializeField] public TextTable VersionTable { get; private set; }
        [field: SerializeField] public TextTable KeepsakeName { get; private set; }
        [field: SerializeField] public TextTable KeepsakeDes { get; private set; }

        [field: SerializeField] public TextTable TowerName { get; private set; }
        [field: SerializeField] public TextTable TowerDes { get; private set; }
        [field: SerializeField] public TextTable MusicName { get; private set; }
        [field: SerializeField] public TextTable TipsTable { get; private set; }

        /// <summary>
        /// Unlike the pairs above, these four are single tables with no matching name or
        /// description table.
        /// </summary>
        [field: SerializeField] public TextTable WeaponUnlockInfoTable { get; private set; }

        [field: SerializeField] public TextTable UIHelpInfoTable { get; private set; }

        [field: SerializeField] public TextTable TrainingTable { get; private set; }

        [field: SerializeField] public TextTable ForgeDesTable { get; private set; }

        /// <summary>
        /// Quest text is split into titles and objectives, and archive text into titles, previews
        /// and full content, each in its own table.
        /// </summary>
        [field: SerializeField] public TextTable QuestTitleTable { get; private set; }
        [field: SerializeField] public TextTable QuestObjectiveTable { get; private set; }

        [field: SerializeField] public TextTable ArchiveTitleTable { get; private set; }
        [field: SerializeField] public TextTable ArchivePreviewTable { get; private set; }
        [field: SerializeField] public TextTable ArchiveContentTable { get; private set; }
        #endregion String
    }
}
