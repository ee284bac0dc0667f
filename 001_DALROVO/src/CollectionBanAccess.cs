using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO;

namespace DALROVO
{
    public static class CollectionBanAccess
    {
        /// <summary>
        /// A ban is usable only while the matching talent has at least one stack.
        /// </summary>
        public static bool CanUseWeaponBan() => GetWeaponBanTalentStacks() > 0;
        public static bool CanUseCardBan() => GetCardBanTalentStacks() > 0;
        public static bool CanModifyWeaponBan() => CanUseWeaponBan();
        public static bool CanModifyCardBan() => CanUseCardBan();

        /// <summary>
        /// TalentConfig owns whether a player may run bans. The configured maximum and
        /// the talent's stacks together cap how many categories may stay active.
        /// </summary>
        public static int GetWeaponBanSlotLimit(int configuredMax) =>
            Math.Min(Math.Max(0, configuredMax), GetWeaponBanTalentStacks());

        /// <summary>
        /// Card bans use the same rule as weapons: talent and config both cap
        /// the effective limit.
        /// </summary>
        public static int GetCardBanSlotLimit(int configuredMax) =>
            Math.Min(Math.Max(0, configuredMax), GetCardBanTalentStacks());

        /// <summary>
        /// Reads the same talent gate as Collection. This avoids a persisted ban
        /// silently changing drops after the player's talent state changes.
        /// </summary>
        public static bool IsPlayerWeaponBanned(WeaponSeries series) =>
            GetEffectivePlayerBannedWeaponSeries().Contains(series);

        public static bool IsPlayerCardSeriesBanned(ItemSeries series) =>
            GetEffectivePlayerBannedCardSeries().Contains(series);

        /// <summary>
        /// Saved bans above the current limit are ignored rather than deleted, so raising the limit
        /// later brings them back. Example: saved {4, 1, 7} with limit 2 yields {1, 4}.
        /// </summary>
        public static HashSet<WeaponSeries> GetEffectivePlayerBannedWeaponSeries()
        {
            int slotLimit = GetEffectiveWeaponBanSlotLimit();
            if (slotLimit <= 0 || SaveUtilities.BannedWeaponSeries == null)
                return new HashSet<WeaponSeries>();

            // HashSet order changes as entries are added; ordering by enum value keeps
            // exact ties deterministic across save/load and app restarts.
            return SaveUtilities.BannedWeaponSeries
                .OrderBy(series => (int)series)
                .Take(slotLimit)
                .ToHashSet();
        }

        /// <summary>
        /// Summary displays need the capped value, never the raw save count.
        /// </summary>
        public static int GetEffectivePlayerBannedWeaponCount()
        {
            // Reports min(limit, saved count). Example: 5 saved bans with a limit of 2 shows 2.
            return Math.Min(
                GetEffectiveWeaponBanSlotLimit(),
                SaveUtilities.BannedWeaponSeries?.Count ?? 0);
        }

        /// <summary>
        /// Same deterministic cap as weapon bans: stale saves cannot make loot reject
        /// more categories than the current talent and configuration allow.
        /// </summary>
        public static HashSet<ItemSeries> GetEffectivePlayerBannedCardSeries()
        {
            int slotLimit = GetEffectiveCardBanSlotLimit();
            if (slotLimit <= 0 || SaveUtilities.BannedCardSeries == null)
                return new HashSet<ItemSeries>();

            return SaveUtilities.BannedCardSeries
                .OrderBy(series => (int)series)
                .Take(slotLimit)
                .ToHashSet();
        }

        public static int GetEffectivePlayerBannedCardCount()
        {
            return Math.Min(
                GetEffectiveCardBanSlotLimit(),
                SaveUtilities.BannedCardSeries?.Count ?? 0);
        }

        private static int GetWeaponBanTalentStacks()
        {
            return GetTalentStacks(ConfigInitSingleton<TalentConfig>.Current?.EnableWeaponBanTalent);
        }

        private static int GetCardBanTalentStacks()
        {
            return GetTalentStacks(ConfigInitSingleton<TalentConfig>.Current?.EnableCardBanTalent);
        }

        private static int GetEffectiveWeaponBanSlotLimit()
        {
            // Without a PickupConfig, talent stacks alone set the limit.
            return ConfigInitSingleton<PickupConfig>.Current
                ? GetWeaponBanSlotLimit(ConfigInitSingleton<PickupConfig>.Current.WeaponMaxBan)
                : GetWeaponBanTalentStacks();
        }

        private static int GetEffectiveCardBanSlotLimit()
        {
            return ConfigInitSingleton<PickupConfig>.Current
                ? GetCardBanSlotLimit(ConfigInitSingleton<PickupConfig>.Current.CardMaxBan)
                : GetCardBanTalentStacks();
        }

        /// <summary>
        /// Returns 0 for a missing talent id, a missing player or inventory, or a talent the player
        /// lacks. Negative stack values clamp to 0.
        /// </summary>
        private static int GetTalentStacks(TalentID talent)
        {
            if (talent == null || string.IsNullOrWhiteSpace(talent.ID))
                return 0;

            Player player = global::PersistentSingleton<Player>.Instance;
            DALROVO.CoreSystem.TalentInventory inventory = player ? player.Inventory?.TalentInventory : null;
            if (inventory?.CurrentTalentStatus == null)
                return 0;

            foreach (var entry in inventory.CurrentTalentStatus)
            {
                // Matches by ID string rather than by reference, so separate TalentID instances
                // with the same id still match.
                if (entry.Key && entry.Key.ID == talent.ID)
                    return Math.Max(0, entry.Value.Stacks);
            }

            return 0;
        }
    }
}
