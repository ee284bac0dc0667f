/*
 * Starts an extraction raid as a single unit: a session is created, then the raid room is entered,
 * and if entry fails the session's item moves are reversed and the active raid is cleared. For the
 * platform's own room gateway, a run-analytics entry is prepared before entry and cleared if entry
 * fails. The rollback returns equipment, secure items and loadout items to their base containers.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Transactional wrapper around profile mutation and room transition.
    /// Failed room entry releases all ownership claims created by this attempt.
    /// </summary>
    public static class ExtractionRaidLaunchService
    {
        /// <summary>
        /// Session creation runs before room entry. Only a session created here is rolled back on
        /// failure, and the out session is null whenever the method returns false.
        /// </summary>
        public static bool TryLaunchRaid(
            ExtractionProfileSaveData profile, ExtractionMapDefinition map,
            ExtractionRaidStartRequest request, IExtractionRoomGateway gateway,
            out ExtractionRaidSession session)
        {
            session = null;
            if (!ExtractionFeatureSwitch.Enabled) return false;
            if (gateway == null) return false;
            if (!ExtractionRaidSessionFactory.TryCreate(profile, map, request, out session))
                return false;
            if (TryEnterPreparedRaid(profile, map, session, gateway)) return true;
            RollbackCreatedSession(profile, session);
            session = null;
            return false;
        }

        public static bool TryEnterPreparedRaid(
            ExtractionProfileSaveData profile, ExtractionMapDefinition map,
            ExtractionRaidSession session, IExtractionRoomGateway gateway)
        {
            if (!ExtractionFeatureSwitch.Enabled) return false;
            if (profile == null || map == null || session == null || gateway == null) return false;
            if (gateway is DALROVOExtractionRoomGateway canonicalGateway)
            {
                // Missing difficulty settings fall back to a default instance, so analytics always
                // receive tier values.
                var difficulty = profile.DifficultySettings
                    ?? new ExtractionDifficultySettings();
                canonicalGateway.PrepareRunAnalyticsEntry(
                    POBRunEntryAnalyticsContext.ForExtraction(POBRunEntryIntent.Fresh,
                        session.RaidId,
                        session.Seed,
                        difficulty.CorpseLossTier.ToString(),
                        difficulty.EnemyDamageTier.ToString(),
                        difficulty.RareLootDisabled));
            }

            var route = ExtractionRoomRoute.CreateRaidRoute(map.RaidRoomName);
            if (gateway.TryEnterExtractionRaid(route)) return true;
            if (gateway is DALROVOExtractionRoomGateway canonicalFailureGateway)
                canonicalFailureGateway.ClearPreparedRunAnalyticsEntry();
            return false;
        }

        /// <summary>
        /// Equipment items are moved within the Equipment container type, with "base-equipment" and
        /// their slot id as the further arguments. Secure items go from SecuredOutbox back to
        /// SecureContainer. Each loadout item first tries RaidBackpack to PersonalBackpack at
        /// "carry-grid", and only if that fails tries RaidEquipment to PersonalBackpack. Both raid
        /// references are cleared last.
        /// </summary>
        internal static void RollbackCreatedSession(ExtractionProfileSaveData profile,
            ExtractionRaidSession session)
        {
            foreach (var slot in session.EquipmentSlots)
            {
                if (slot == null) continue;
                profile.Ownership.TryMove(slot.ItemInstanceId,
                    ExtractionInventoryContainerType.Equipment,
                    ExtractionInventoryContainerType.Equipment, "base-equipment", slot.SlotId);
            }
            foreach (var instanceId in session.SecureItemInstanceIds)
                profile.Ownership.TryMove(instanceId, ExtractionInventoryContainerType.SecuredOutbox,
                    ExtractionInventoryContainerType.SecureContainer);
            foreach (var instanceId in session.LoadoutItemInstanceIds)
                if (!profile.Ownership.TryMove(instanceId,
                        ExtractionInventoryContainerType.RaidBackpack,
                        ExtractionInventoryContainerType.PersonalBackpack,
                        "carry-grid"))
                    profile.Ownership.TryMove(instanceId,
                        ExtractionInventoryContainerType.RaidEquipment,
                        ExtractionInventoryContainerType.PersonalBackpack);
            profile.ActiveRaid = null;
            profile.activeRaidId = null;
        }
    }
}
