/*
 * Opening looks the container up in the active raid's loot manifest, refuses an inactive one whose
 * bonus group hasn't been unlocked, marks it active and opened, and adds its id to the raid's
 * opened list on the first opening only.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Opens a raid container: only an active one (a bonus container once its group is unlocked);
    /// the first opening is recorded in the raid.
    /// </summary>
    public static class ExtractionContainerLootService
    {
        public static bool TryOpen(ExtractionProfileSaveData profile, ExtractionPlayableConfig config, string containerId, out ExtractionRaidContainerManifest container, out ExtractionContainerOpenResult result)
        {
            result = ExtractionContainerOpenResult.Failed;
            container = null;
            ExtractionRaidSession raid = profile?.ActiveRaid;
            ExtractionRaidLootManifest manifest = raid?.Content?.LootManifest;
            if (config == null || manifest == null || !manifest.TryGetContainer(containerId, out container))
            {
                return false;
            }

            // Makes sure the raid's lists exist before the bonus group check and the opened list
            // read them.
            raid.EnsureInitialized();
            if (!container.Active && !raid.Content.UnlockedBonusContainerGroupIds.Contains(container.BonusGroupId))
            {
                return false;
            }

            // An unlocked bonus container becomes active here, so later openings pass the first
            // check without consulting its group.
            container.Active = true;
            if (container.Opened)
            {
                result = ExtractionContainerOpenResult.AlreadyOpened;
                return true;
            }

            container.Opened = true;
            if (!raid.Content.OpenedContainerIds.Contains(containerId))
            {
                raid.Content.OpenedContainerIds.Add(containerId);
            }

            result = ExtractionContainerOpenResult.FirstOpened;
            return true;
        }
    }
}
