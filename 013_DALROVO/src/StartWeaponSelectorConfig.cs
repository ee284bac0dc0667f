/*
 * Asset holding the start weapon id lists for the primary and secondary slots, plus groups of
 * extra ids unlocked by talents. BuildCandidateIds starts with the base list for the requested
 * slot. It then appends each group's extras for that slot when the supplied predicate reports the
 * group's talent. Blank and duplicate ids are skipped, so the result keeps first-seen order.
 * Weapon types other than Primary and Secondary resolve to empty lists.
 */
using System;
using System.Collections.Generic;
using DALROVO.POBUtilities;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(
        fileName = "StartWeaponSelectorConfig",
        menuName = "DALROVO/ItemPickups/Start Weapon Selector Config")]
    public class StartWeaponSelectorConfig : ScriptableObject
    {
        [Serializable]
        public class TalentExtraWeaponGroup
        {
            public TalentID RequiredTalent => requiredTalent;

            /// <summary>
            /// Any weapon type other than Primary or Secondary gets an empty array, so the group
            /// adds nothing for it.
            /// </summary>
            public IReadOnlyList<string> GetExtraIds(WeaponType weaponType)
            {
                return weaponType switch
                {
                    WeaponType.Primary => extraPrimaryWeaponIds,
                    WeaponType.Secondary => extraSecondaryWeaponIds,
                    _ => Array.Empty<string>(),
                };
            }

            [SerializeField]
            private TalentID requiredTalent = new(string.Empty);

            [SerializeField, SearchableString("GetWeaponIdOptions", typeof(WeaponIdSelection))]
            private List<string> extraPrimaryWeaponIds = new();

            [SerializeField, SearchableString("GetWeaponIdOptions", typeof(WeaponIdSelection))]
            private List<string> extraSecondaryWeaponIds = new();
        }

        [SerializeField, SearchableString("GetWeaponIdOptions", typeof(WeaponIdSelection))]
        private List<string> basePrimaryWeaponIds = new();

        [SerializeField, SearchableString("GetWeaponIdOptions", typeof(WeaponIdSelection))]
        private List<string> baseSecondaryWeaponIds = new();

        [SerializeField]
        private List<TalentExtraWeaponGroup> talentExtraGroups = new();

        /// <summary>
        /// Example: base [A, B] and one group whose talent is held with extras [B, C, blank] give
        /// [A, B, C].
        /// </summary>
        public IReadOnlyList<string> BuildCandidateIds(WeaponType weaponType, Func<TalentID, bool> hasTalent)
        {
            var candidates = new List<string>();
            AddValidIds(candidates, GetBaseIds(weaponType));

            // With no groups, only the filtered base ids are returned.
            if (talentExtraGroups is not { Count: > 0 })
            {
                return candidates;
            }

            foreach (var group in talentExtraGroups)
            {
                if (group == null)
                {
                    continue;
                }

                // A null predicate means no group qualifies, so only the base ids come back.
                if (hasTalent == null || !hasTalent(group.RequiredTalent))
                {
                    continue;
                }

                AddValidIds(candidates, group.GetExtraIds(weaponType));
            }

            return candidates;
        }

        private IReadOnlyList<string> GetBaseIds(WeaponType weaponType)
        {
            return weaponType switch
            {
                WeaponType.Primary => basePrimaryWeaponIds,
                WeaponType.Secondary => baseSecondaryWeaponIds,
                _ => Array.Empty<string>(),
            };
        }

        private static void AddValidIds(List<string> target, IEnumerable<string> source)
        {
            if (source == null)
            {
                return;
            }

            foreach (var id in source)
            {
                // Contains compares exact, case-sensitive strings and scans the whole list, so an
                // id keeps only its first position across the base and extra lists.
                if (string.IsNullOrWhiteSpace(id) || target.Contains(id))
                {
                    continue;
                }

                target.Add(id);
            }
        }
    }
}
