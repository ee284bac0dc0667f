/*
 * Common base for the game's data assets, giving each one an identifier and a localized display
 * name by switching on its concrete subtype. Each switch takes the first matching case, so a type
 * listed earlier wins over a base type listed later, and any type without a case gets null.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    public class TriggerDataSO : SerializedScriptableObject, INameLocalizable
    {
        static TextConfig textConfig => ConfigInitSingleton<TextConfig>.Current;

        public string GetId()
        {
            // Most types return their ID, while synergy and buff data return the name of their
            // enum value instead.
            return this switch
            {
                CardDataSO cardData => cardData.ID,
                Weapons.WeaponDataSO weaponData => weaponData.ID,
                SkillDataSO skillData => skillData.ID,
                ItemData.AffixesDataSO affixesData => affixesData.ID,
                KeepsakeDataSO keepsakeData => keepsakeData.ID,
                PassiveDataSO passiveData => passiveData.ID,
                CardSynergyDataSO synergyData => synergyData.ItemSeries.ToString(),
                BuffSystem.BuffData buffData => buffData.BuffType.ToString(),
                POBItemDataSO itemData => itemData.ID,
                _ => null
            };
        }

        public string GetLocalizedName()
        {
            switch (this)
            {
                case CardDataSO cardData:
                    return POBUtilities.StringUtilities.StringColor(textConfig.CardName, cardData.ID,
                        textConfig.RarityImages[cardData.Rarity]);
                case Weapons.WeaponDataSO weaponData:
                    return POBUtilities.StringUtilities.StringColor(textConfig.WeaponNameTable, weaponData.ID,
                        textConfig.RarityImages[weaponData.Rarity]);
                // Skill and passive names come from the player's current class rather than from
                // this asset, so they need the Player singleton to exist.
                case SkillDataSO skillData:
                    return POBUtilities.LocalizationUtilities.GetText(textConfig.ClassTable,
                        PersistentSingleton<Player>.Instance.CurrentClassType.ToString());
                case CardSynergyDataSO synergyData:
                    // Synergy names read as the colored series name followed by the unlock value
                    // in parentheses, for example "Name (3)".
                    var itemSeries = POBUtilities.StringUtilities.StringColor(textConfig.SynergyName,
                        synergyData.ItemSeries.ToString(),
                        textConfig.SeriesImages[synergyData.ItemSeries]);
                    return $"{itemSeries} ({synergyData.UnlockSynergyValue})";
                case BuffSystem.BuffData buffData:
                    string localizedString =
                        POBUtilities.LocalizationUtilities.GetText(textConfig.BuffName, buffData.BuffType.ToString());
                    // When the lookup returns exactly the enum name, the buff is treated as having
                    // no display name and an empty string is returned.
                    if (localizedString == buffData.BuffType.ToString())
                    {
                        return string.Empty;
                    }

                    return localizedString;
                case ItemData.AffixesDataSO AffixesData:
                    return POBUtilities.LocalizationUtilities.GetText(textConfig.AffixesNameTable, AffixesData.ID);
                case ItemData.WeaponForgeDataSO WeaponForgeData:
                    // With no text config, the forge falls back to its ID, and then to its asset
                    // name when the ID is null.
                    return textConfig != null ? WeaponForgeData.GetForgeName() : WeaponForgeData.ID ?? WeaponForgeData.name;
                case KeepsakeDataSO keepsakeData:
                    return POBUtilities.LocalizationUtilities.GetText(textConfig.KeepsakeName, keepsakeData.ID);
                case PassiveDataSO:
                    string cardText = POBUtilities.LocalizationUtilities.GetText(textConfig.ClassTable,
                        PersistentSingleton<Player>.Instance.CurrentClassType.ToString());
                    string passiveString =
                        POBUtilities.LocalizationUtilities.GetText(textConfig.ClassTable, "Passive");
                    return $"{cardText} ({passiveString})";
            }

            return null;
        }
    }
}
