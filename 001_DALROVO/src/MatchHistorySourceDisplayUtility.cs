/*
 * Turns the source names and IDs stored in match history into text for display, returning null
 * whenever a name should be hidden. All ResolveDisplayName overloads pass through the string form.
 * That form splits composite "|" names, keeps CJK text as it is, and drops plain names that merely
 * repeat the ID. The forge helpers locate a forge ID among the weapons' applied forges and combine
 * the weapon name with a localised Forge label and a Roman numeral.
 */
using System;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.POBUtilities;

namespace DALROVO
{
    public static class MatchHistorySourceDisplayUtility
    {
        public static string ResolveDisplayName(MatchHistoryDamageSourceSnapshot snapshot)
        {
            if (snapshot == null)
                return null;

            return ResolveDisplayName(snapshot.SourceName, snapshot.SourceId);
        }

        /// <summary>
        /// Checks run in order: a blank or ignored name gives null; a name containing "|" is split
        /// with GetId and GetLocalName; CJK text is returned unchanged; a plain name needs an ID
        /// and must differ from it. Example: ("Fireball", "fireball") gives null, and ("Fireball",
        /// "fb_01") gives "Fireball".
        /// </summary>
        public static string ResolveDisplayName(string storedSourceName, string sourceId = null)
        {
            if (string.IsNullOrWhiteSpace(storedSourceName))
                return null;
            // 若名字是忽略ID，则不返回任何名字
            if(StringUtilities.IsIgnored(storedSourceName))
                return null;
            
            if (storedSourceName.Contains("|"))
            {
                // An explicitly passed ID takes precedence over the ID embedded in the name.
                var id = string.IsNullOrWhiteSpace(sourceId) ? storedSourceName.GetId() : sourceId;
                var localName = storedSourceName.GetLocalName();
                return SanitizeDisplayName(localName, id);
            }


            if (ContainsCjk(storedSourceName))
                return storedSourceName;

            // A non-CJK name without an ID cannot be told apart from a raw ID, so it is hidden.
            if (string.IsNullOrWhiteSpace(sourceId))
                return null;

            return SanitizeDisplayName(storedSourceName, sourceId);
        }

        public static string ResolveDisplayName(SourceStat sourceStat)
        {
            if (sourceStat == null)
            {
                return null;
            }

            return ResolveDisplayName(sourceStat.LocalName, sourceStat.ID);
        }

        /// <summary>
        /// Returns "name (damage)", or only the damage when no display name resolves. Damage is
        /// rounded to a whole number, so 1234.6 becomes "1235". The result is null only when the
        /// damage is not positive and the name is blank.
        /// </summary>
        public static string FormatMaxHit(string storedSourceName, float damage, string sourceId = null)
        {
            if (damage <= 0f && string.IsNullOrWhiteSpace(storedSourceName))
                return null;

            string displayName = ResolveDisplayName(storedSourceName, sourceId);
            return string.IsNullOrWhiteSpace(displayName)
                ? $"{damage:F0}"
                : $"{displayName} ({damage:F0})";
        }

        /// <summary>
        /// Also serves the "|" branch, so the local name is checked against ignore rules, CJK text
        /// and a case-insensitive match with the ID.
        /// </summary>
        private static string SanitizeDisplayName(string displayName, string sourceId)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return null;

            // 若名字是忽略ID，则不返回任何名字
            if(StringUtilities.IsIgnored(displayName))
                return null;
            
            if (ContainsCjk(displayName))
                return displayName;

            if (!string.IsNullOrWhiteSpace(sourceId) &&
                string.Equals(displayName, sourceId, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return displayName;
        }

        private static bool ContainsCjk(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // A single character in any of these ranges is enough for the whole string to count as
            // CJK.
            foreach (char c in value)
            {
                // CJK Unified Ideographs + Extension A + Japanese Kana + Hangul
                if ((c >= '\u4E00' && c <= '\u9FFF') ||
                    (c >= '\u3400' && c <= '\u4DBF') ||
                    (c >= '\u3040' && c <= '\u30FF') ||
                    (c >= '\uAC00' && c <= '\uD7AF'))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Values from 1 to 10 become numerals, values above 10 fall back to decimal digits, and
        /// zero or negative values give an empty string.
        /// </summary>
        public static string ToRomanNumeral(int value)
        {
            return value switch
            {
                <= 0 => string.Empty,
                1 => "I",
                2 => "II",
                3 => "III",
                4 => "IV",
                5 => "V",
                6 => "VI",
                7 => "VII",
                8 => "VIII",
                9 => "IX",
                10 => "X",
                _ => value.ToString()
            };
        }

        /// <summary>
        /// The index is converted to one-based and appended without a space, so index 1 gives
        /// "ForgeII". The localised text replaces "Forge" only when it is non-blank and differs
        /// from the raw key.
        /// </summary>
        public static string GetForgeDisplayLabel(int zeroBasedIndex)
        {
            string baseName = "Forge";
            var textConfig = POBAssets.TextConfig;
            if (textConfig?.UIContent != null)
            {
                string localized = textConfig.UIContent.GetText("Forge");
                if (!string.IsNullOrWhiteSpace(localized) && !string.Equals(localized, "Forge", StringComparison.OrdinalIgnoreCase))
                    baseName = localized;
            }

            return baseName + ToRomanNumeral(zeroBasedIndex + 1);
        }

        /// <summary>
        /// Falls back to the weapon ID when text config is not loaded or the weapon has no display
        /// name.
        /// </summary>
        public static string GetWeaponDisplayNameOrId(WeaponStatus owner)
        {
            if (owner?.WeaponData == null)
                return null;

            if (POBAssets.TextConfig == null)
                return owner.WeaponData.ID;

            return owner.GetWeaponDisplayName() ?? owner.WeaponData.ID;
        }

        /// <summary>
        /// 将最终记录里保存的 ForgeID 解析为“武器名 + 锻造”的可读文案。
        /// 未找到匹配锻造时返回 false，调用方仍应兜底展示原 ID，避免旧记录或跨版本记录被吞掉。
        /// </summary>
        public static bool TryResolveForgeDisplayName(
            string sourceId,
            System.Collections.Generic.IReadOnlyDictionary<WeaponType, WeaponStatus> weaponStatuses,
            out string displayName)
        {
            // Every weapon's applied forges are scanned for a case-insensitive ID match. A single
            // match yields "weapon name + label", for example "Sword ForgeI" for the first forge.
            // A second match returns true with a null name, so the caller falls back to the stored
            // name.
            displayName = null;
            if (string.IsNullOrWhiteSpace(sourceId) || weaponStatuses == null)
                return false;

            WeaponStatus ownerWeapon = null;
            int forgeIndex = -1;
            foreach (var weapon in weaponStatuses.Values)
            {
                if (weapon?.AppliedForges == null) continue;
                for (int i = 0; i < weapon.AppliedForges.Count; i++)
                {
                    var forge = weapon.AppliedForges[i];
                    if (forge == null) continue;
                    if (!string.Equals(forge.ID, sourceId, StringComparison.OrdinalIgnoreCase)) continue;

                    if (ownerWeapon != null)
                    {
                        // 多武器同 ID 无法确定归属，交给调用方回退到存储文案。
                        return true;
                    }

                    ownerWeapon = weapon;
                    forgeIndex = i;
                }
            }

            // No match returns false. A match on a weapon without WeaponData returns true with a
            // null name.
            if (ownerWeapon?.WeaponData == null || forgeIndex < 0)
                return ownerWeapon != null;

            var weaponName = GetWeaponDisplayNameOrId(ownerWeapon);
            // A blank weapon name still counts as a match, but the name stays null.
            if (string.IsNullOrWhiteSpace(weaponName))
                return true;

            displayName = $"{weaponName} {GetForgeDisplayLabel(forgeIndex)}";
            return true;
        }
    }
}
