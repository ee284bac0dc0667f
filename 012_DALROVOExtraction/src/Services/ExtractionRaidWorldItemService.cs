namespace DALROVO.Extraction
{
    public static class ExtractionRaidWorldItemService
    {
        /// <summary>
        /// The item was dropped into the world during the active raid.
        /// </summary>
        public static bool IsCurrentRaidItem(ExtractionProfileSaveData profile, string itemInstanceId)
        {
            return profile?.ActiveRaid?.Content?.WorldPickupItemInstanceIds != null &&
                   !string.IsNullOrEmpty(itemInstanceId) &&
                   profile.ActiveRaid.Content.WorldPickupItemInstanceIds.Contains(itemInstanceId);
        }
    }
}
