/*
 * Turns an NPC's keepsake configuration into resolved groups, recording for each group the
 * keepsake the current relationship value has reached, the next one still ahead, and whether the
 * group's unlock requirement is met. Each NPC can yield a legacy default group built from its
 * top-level entries, followed by one group for each configured KeepsakeGroup that has a live
 * entry. ResolveAll walks every NPC in a DialogueConfig, and TryFindGroup searches that full
 * result by a key of the form actor::groupId made by BuildGroupKey. Relationship and talent stack
 * values come from caller-supplied delegates, and the resolver keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    public static class KeepsakeGroupResolver
    {
        private const string GroupKeySeparator = "::";

        public static List<ResolvedKeepsakeGroup> Resolve(
            KeepsakeConfig config,
            int relationship,
            bool logWarnings = false)
        {
            return Resolve(config, relationship, null, logWarnings);
        }

        public static List<ResolvedKeepsakeGroup> Resolve(
            KeepsakeConfig config,
            int relationship,
            Func<string, int> talentStackResolver,
            bool logWarnings = false)
        {
            // The legacy default group, when present, is added before the configured groups, so it
            // comes first in the result.
            var result = new List<ResolvedKeepsakeGroup>();
            AddLegacyDefaultGroup(config, relationship, talentStackResolver, logWarnings, result);
            AddConfiguredGroups(config, relationship, talentStackResolver, logWarnings, result);
            return result;
        }

        public static List<ResolvedKeepsakeGroup> ResolveAll(
            DialogueConfig config,
            Func<string, int> relationshipResolver = null,
            bool logWarnings = false)
        {
            return ResolveAll(config, relationshipResolver, null, logWarnings);
        }

        public static List<ResolvedKeepsakeGroup> ResolveAll(
            DialogueConfig config,
            Func<string, int> relationshipResolver,
            Func<string, int> talentStackResolver,
            bool logWarnings = false)
        {
            var result = new List<ResolvedKeepsakeGroup>();
            // A missing config or keepsake list yields an empty list rather than failing.
            if (config?.KeepsakeInfos == null)
            {
                return result;
            }

            foreach (KeepsakeConfig npcConfig in config.KeepsakeInfos)
            {
                // Without a relationship resolver, every NPC is resolved at relationship 0, so
                // only entries requiring 0 or less count as reached.
                int relationship = relationshipResolver != null
                    ? relationshipResolver(npcConfig.NPCName)
                    : 0;
                result.AddRange(Resolve(npcConfig, relationship, talentStackResolver, logWarnings));
            }

            return result;
        }

        public static bool TryFindGroup(
            DialogueConfig config,
            string groupKey,
            Func<string, int> relationshipResolver,
            out ResolvedKeepsakeGroup group,
            bool logWarnings = false)
        {
            return TryFindGroup(config, groupKey, relationshipResolver, null, out group, logWarnings);
        }

        public static bool TryFindGroup(
            DialogueConfig config,
            string groupKey,
            Func<string, int> relationshipResolver,
            Func<string, int> talentStackResolver,
            out ResolvedKeepsakeGroup group,
            bool logWarnings = false)
        {
            group = default;
            if (string.IsNullOrWhiteSpace(groupKey))
            {
                return false;
            }

            // Resolves every group of every NPC on each call and returns the first whose key
            // matches the trimmed input exactly, case included. When keys are duplicated, the
            // earlier NPC or group wins.
            foreach (ResolvedKeepsakeGroup candidate in ResolveAll(config, relationshipResolver, talentStackResolver, logWarnings))
            {
                if (string.Equals(candidate.GroupKey, groupKey.Trim(), StringComparison.Ordinal))
                {
                    group = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Joins the trimmed parts with the separator, so " Npc " and "g1" give "Npc::g1". If
        /// either part is null or blank the key is empty, and TryFindGroup rejects blank keys
        /// before searching.
        /// </summary>
        public static string BuildGroupKey(string actor, string groupId)
        {
            actor = actor?.Trim() ?? string.Empty;
            groupId = groupId?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(actor) || string.IsNullOrEmpty(groupId))
            {
                return string.Empty;
            }

            return actor + GroupKeySeparator + groupId;
        }

        public static bool TryGetActorFromGroupKey(string groupKey, out string actor)
        {
            actor = string.Empty;
            if (string.IsNullOrWhiteSpace(groupKey))
            {
                return false;
            }

            // Splits at the first separator, so "Npc::g1" gives "Npc". A key with no separator, or
            // one that starts with it, returns false. A whitespace-only actor part also returns
            // false, although actor is still set to that text.
            int separatorIndex = groupKey.IndexOf(GroupKeySeparator, StringComparison.Ordinal);
            if (separatorIndex <= 0)
            {
                return false;
            }

            actor = groupKey.Substring(0, separatorIndex);
            return !string.IsNullOrWhiteSpace(actor);
        }

        private static void AddLegacyDefaultGroup(
            KeepsakeConfig config,
            int relationship,
            Func<string, int> talentStackResolver,
            bool logWarnings,
            List<ResolvedKeepsakeGroup> result)
        {
            // Skipped when the top-level entries contain no live object. The group gets no
            // configured id, so its id comes from its entries; it also has no display key and is
            // always unlocked.
            if (!HasAnyKeepsake(config.KeepsakeEntries))
            {
                return;
            }

            string groupId = ResolveGroupId(config.KeepsakeEntries, string.Empty);
            result.Add(ResolveGroup(
                config.NPCName,
                groupId,
                string.Empty,
                QuestUnlockRequirement.AlwaysUnlocked,
                config.KeepsakeEntries,
                relationship,
                talentStackResolver,
                logWarnings));
        }

        private static void AddConfiguredGroups(
            KeepsakeConfig config,
            int relationship,
            Func<string, int> talentStackResolver,
            bool logWarnings,
            List<ResolvedKeepsakeGroup> result)
        {
            if (config.KeepsakeGroups == null)
            {
                return;
            }

            foreach (KeepsakeGroup group in config.KeepsakeGroups)
            {
                // Groups with no live entries are left out entirely, and a blank GroupId falls
                // back to an id taken from the entries.
                if (!HasAnyKeepsake(group.KeepsakeEntries))
                {
                    continue;
                }

                string groupId = ResolveGroupId(group.KeepsakeEntries, group.GroupId);
                result.Add(ResolveGroup(
                    config.NPCName,
                    groupId,
                    group.DisplayNameKey,
                    group.UnlockRequirement,
                    group.KeepsakeEntries,
                    relationship,
                    talentStackResolver,
                    logWarnings));
            }
        }

        private static ResolvedKeepsakeGroup ResolveGroup(
            string actor,
            string groupId,
            string displayNameKey,
            QuestUnlockRequirement unlockRequirement,
            IReadOnlyList<KeepsakeDataSO> entries,
            int relationship,
            Func<string, int> talentStackResolver,
            bool logWarnings)
        {
            // Current and next are computed even when the group is locked. Current is passed
            // twice: the second time only if the group is unlocked, and null otherwise.
            bool unlocked = unlockRequirement.IsSatisfied(talentStackResolver, logWarnings);
            KeepsakeDataSO current = SelectCurrent(entries, relationship);
            KeepsakeDataSO next = SelectNext(entries, relationship);

            return new ResolvedKeepsakeGroup(
                actor,
                groupId,
                BuildGroupKey(actor, groupId),
                displayNameKey,
                unlockRequirement,
                unlocked,
                current,
                unlocked ? current : null,
                next);
        }

        /// <summary>
        /// Picks the entry with the highest RequiredRelationship not above the relationship, and
        /// the &gt;= test makes the later entry win ties. For requirements 0, 10 and 20 at
        /// relationship 15, the result is the 10 entry; at -5 it is null.
        /// </summary>
        private static KeepsakeDataSO SelectCurrent(IReadOnlyList<KeepsakeDataSO> entries, int relationship)
        {
            KeepsakeDataSO result = null;
            int highestRequirement = int.MinValue;

            if (entries == null)
            {
                return null;
            }

            foreach (KeepsakeDataSO entry in entries)
            {
                // Unity's object truth test skips null and destroyed entries.
                if (entry &&
                    entry.RequiredRelationship <= relationship &&
                    entry.RequiredRelationship >= highestRequirement)
                {
                    result = entry;
                    highestRequirement = entry.RequiredRelationship;
                }
            }

            return result;
        }

        /// <summary>
        /// Picks the entry with the lowest RequiredRelationship strictly above the relationship,
        /// and the strict &lt; test makes the earlier entry win ties. For requirements 0, 10 and 20
        /// at relationship 15, the result is the 20 entry; at 20 or more it is null.
        /// </summary>
        private static KeepsakeDataSO SelectNext(IReadOnlyList<KeepsakeDataSO> entries, int relationship)
        {
            KeepsakeDataSO result = null;
            int nextRequirement = int.MaxValue;

            if (entries == null)
            {
                return null;
            }

            foreach (KeepsakeDataSO entry in entries)
            {
                if (entry &&
                    entry.RequiredRelationship > relationship &&
                    entry.RequiredRelationship < nextRequirement)
                {
                    result = entry;
                    nextRequirement = entry.RequiredRelationship;
                }
            }

            return result;
        }

        /// <summary>
        /// A non-blank configured id wins after trimming. Otherwise the first live entry decides,
        /// using its trimmed ID or, if the ID is blank, its asset name. Later entries are only
        /// looked at when that entry has neither, and the result is empty when nothing qualifies.
        /// </summary>
        private static string ResolveGroupId(IReadOnlyList<KeepsakeDataSO> entries, string configuredGroupId)
        {
            if (!string.IsNullOrWhiteSpace(configuredGroupId))
            {
                return configuredGroupId.Trim();
            }

            if (entries != null)
            {
                foreach (KeepsakeDataSO entry in entries)
                {
                    if (!entry)
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(entry.ID))
                    {
                        return entry.ID.Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(entry.name))
                    {
                        return entry.name.Trim();
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true as soon as one entry passes Unity's object truth test; null lists and lists
        /// with no live entry give false.
        /// </summary>
        private static bool HasAnyKeepsake(IReadOnlyList<KeepsakeDataSO> entries)
        {
            if (entries == null)
            {
                return false;
            }

            foreach (KeepsakeDataSO entry in entries)
            {
                if (entry)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
