/*
 * Decides whether a relic may be offered to, or added for, a given Core by combining the global
 * and per-relic unlock requirements with that core's relic inventory rules. The offer checks
 * reject a relic that tests false, then apply the unlock gates, then allow an upgrade. Otherwise
 * they require that the relic can be added, ignoring the limit, and that no relic from its upgrade
 * chain is already owned. With a null core or no PlayerInventory, adding counts as allowed and
 * upgrading as not allowed.
 */
using DALROVO.CoreSystem;

namespace DALROVO
{
    public static class RelicUnlockEvaluator
    {
        public static bool IsSystemUnlocked()
        {
            // A missing RelicConfig counts as unlocked, so the system-level gate then always
            // passes.
            return POBAssets.RelicConfig == null || POBAssets.RelicConfig.SystemUnlockRequirement.IsSatisfied();
        }

        public static bool IsRelicUnlocked(RelicDataSO relic)
        {
            return relic && relic.UnlockRequirement.IsSatisfied();
        }

        public static bool CanOfferInRandomPool(Core core, RelicDataSO relic)
        {
            // Random-pool offers follow exactly the pickup-target rules.
            return CanOfferAsPickupTarget(core, relic);
        }

        public static bool CanOfferFixedOption(Core core, RelicDataSO relic, bool bypassUnlock)
        {
            if (!relic)
                return false;

            // bypassUnlock skips both unlock gates but none of the inventory checks.
            if (!bypassUnlock && (!IsSystemUnlocked() || !IsRelicUnlocked(relic)))
                return false;

            // A relic the inventory can upgrade is offered even if the add checks would fail.
            if (CanUpgradeRelic(core, relic))
                return true;

            return CanAddRelicIgnoringLimit(core, relic)
                && !RelicUpgradeUtility.HasOwnedChainVariant(core, relic);
        }

        public static bool CanOfferAsPickupTarget(Core core, RelicDataSO relic)
        {
            // Console-only relics are never offered by this path.
            if (!relic || relic.ConsoleOnly)
                return false;

            if (!IsSystemUnlocked() || !IsRelicUnlocked(relic))
                return false;

            // Upgrade-tier relics are offered when the inventory can upgrade to them. Otherwise
            // they are offered only if AllowDirectRandomOffer is set, and they must still pass the
            // add and chain checks below.
            if (RelicUpgradeUtility.IsUpgradeRelic(relic))
            {
                if (CanUpgradeRelic(core, relic))
                    return true;

                if (!relic.AllowDirectRandomOffer)
                    return false;
            }

            return CanAddRelicIgnoringLimit(core, relic)
                && !RelicUpgradeUtility.HasOwnedChainVariant(core, relic);
        }

        public static bool CanAddRelic(Core core, RelicDataSO relic)
        {
            var inventory = GetRelicInventory(core);
            return relic && (inventory == null || inventory.CanAddRelic(relic));
        }

        /// <summary>
        /// Unlike CanAddRelic, this ignores the inventory limit, and it is the variant the offer
        /// checks use.
        /// </summary>
        public static bool CanAddRelicIgnoringLimit(Core core, RelicDataSO relic)
        {
            var inventory = GetRelicInventory(core);
            return relic && (inventory == null || inventory.CanAddRelicIgnoringLimit(relic));
        }

        private static RelicInventory GetRelicInventory(Core core)
        {
            PlayerInventory inventory = null;
            if (core)
                core.TryGetCoreComponent(out inventory);

            return inventory?.RelicInventory;
        }

        private static bool CanUpgradeRelic(Core core, RelicDataSO relic)
        {
            return GetRelicInventory(core)?.CanUpgradeRelic(relic) ?? false;
        }
    }
}
