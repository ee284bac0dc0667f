/*
 * Holds the whole Extraction profile as plain public fields, which the JSON serializer writes and
 * reads. CreateEmpty builds a fresh profile, and EnsureInitialized repairs one read from an older
 * save. EnsureInitialized only fills members that are null, so the data already there is kept, and
 * calling it again changes nothing. Once it has run, every member and nested list it touches is
 * non-null, except ActiveRaid, which may stay null.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Everything Extraction mode saves: owned items and where they lie, the base grids and
    /// equipment, the active raid and what it carries, lost items and corpses, facilities,
    /// the merchant, blueprints, difficulty, the character and the operation journal. EnsureInitialized fills
    /// what an older save left out.
    /// </summary>
    [Serializable]
    public sealed class ExtractionProfileSaveData
    {
        /// <summary>
        /// A profile built by its constructor starts at this version through the SchemaVersion
        /// initializer.
        /// </summary>
        public const int CurrentSchemaVersion = 2;
        /// <summary>
        /// These sizes are used only when a grid is missing. A stash that was saved at another size
        /// keeps that size.
        /// </summary>
        private const int StashWidth = 10;
        private const int StashHeight = 10;
        private const int SecureContainerWidth = 2;
        private const int SecureContainerHeight = 2;
        private const int RecoveryHoldingWidth = 6;
        private const int RecoveryHoldingHeight = 6;
        private const int CarryWidth = 6;
        private const int CarryHeight = 5;

        /// <summary>
        /// CurrentSchemaVersion is 2.
        /// </summary>
        public int SchemaVersion = CurrentSchemaVersion;
        public ExtractionItemRegistry Items;
        public ExtractionOwnershipLedger Ownership;
        public ExtractionItemGrid Stash;
        public ExtractionItemGrid SecureContainer;
        public ExtractionItemGrid RecoveryHolding;
        /// <summary>The carry grid under the name the raid start gives it.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public ExtractionItemGrid Loadout { get => CarryGrid; set => CarryGrid = value; }
        public ExtractionItemGrid CarryGrid;
        public ExtractionEquipmentState Equipment;
        public ExtractionRaidSession ActiveRaid;
        public string activeRaidId;
        public ExtractionRaidInventoryState ActiveRaidInventory;
        public float ActiveRaidElapsedSeconds;
        public ExtractionRecoveryLedger Recovery;
        public ExtractionCorpseLootLedger CorpseLoot;
        public ExtractionFacilityLevels Facilities;
        public ExtractionMerchantState Merchant;
        public ExtractionMedicalTreatmentHistory MedicalTreatments;
        public List<string> UnlockedMapIds;
        public List<string> Blueprints;
        public ExtractionDifficultySettings DifficultySettings;
        public ExtractionCharacterProfile Character;
        public ExtractionOperationJournal OperationJournal;
        public List<string> ItemActionReceiptIds;

        /// <summary>
        /// The new profile leaves EnsureInitialized with every member set except ActiveRaid, so
        /// callers never need to check for null on a fresh profile.
        /// </summary>
        public static ExtractionProfileSaveData CreateEmpty()
        {
            var profile = new ExtractionProfileSaveData();
            profile.EnsureInitialized();
            return profile;
        }

        /// <summary>
        /// Each container is created before its own list is checked. For example, Items is set
        /// before Items.Entries is read, so the inner ??= never dereferences null.
        /// </summary>
        public void EnsureInitialized()
        {
            Items ??= new ExtractionItemRegistry();
            Items.Entries ??= new List<ExtractionItemInstance>();
            Ownership ??= new ExtractionOwnershipLedger();
            Ownership.Entries ??= new List<ExtractionOwnershipEntry>();
            // Grids go through EnsureGrid and are assigned back, because EnsureGrid may return a
            // new instance.
            Stash = EnsureGrid(Stash, StashWidth, StashHeight);
            SecureContainer = EnsureGrid(SecureContainer, SecureContainerWidth, SecureContainerHeight);
            RecoveryHolding = EnsureGrid(RecoveryHolding, RecoveryHoldingWidth, RecoveryHoldingHeight);
            CarryGrid = EnsureGrid(CarryGrid, CarryWidth, CarryHeight);
            Equipment ??= new ExtractionEquipmentState();
            Equipment.Slots ??= new List<ExtractionEquipmentSlotState>();
            Equipment.AppliedReceiptIds ??= new List<string>();
            // A null ActiveRaid is left null. Only an existing raid gets its own lists filled,
            // through ExtractionRaidSession.EnsureInitialized.
            ActiveRaid?.EnsureInitialized();
            Recovery ??= new ExtractionRecoveryLedger();
            Recovery.Entries ??= new List<ExtractionRecoveryEntry>();
            CorpseLoot ??= new ExtractionCorpseLootLedger();
            CorpseLoot.Records ??= new List<ExtractionCorpseLootRecord>();
            Facilities ??= new ExtractionFacilityLevels();
            Facilities.Entries ??= new List<ExtractionFacilityLevels.Entry>();
            Merchant ??= new ExtractionMerchantState();
            Merchant.Offers ??= new List<ExtractionMerchantOfferState>();
            Merchant.SettledRaidIds ??= new List<string>();
            MedicalTreatments ??= new ExtractionMedicalTreatmentHistory();
            MedicalTreatments.TreatedConditionIds ??= new List<string>();
            UnlockedMapIds ??= new List<string>();
            Blueprints ??= new List<string>();
            DifficultySettings ??= new ExtractionDifficultySettings();
            Character ??= new ExtractionCharacterProfile();
            Character.AttributeValues ??= new List<ExtractionCharacterValue>();
            Character.UnlockedTalentIds ??= new List<string>();
            Character.Injuries ??= new List<ExtractionCharacterInjuryState>();
            OperationJournal ??= new ExtractionOperationJournal();
            OperationJournal.Entries ??= new List<ExtractionOperationJournalEntry>();
            ItemActionReceiptIds ??= new List<string>();
        }

        /// <summary>
        /// Keeps any existing grid at its stored size and only fills in a missing Placements list.
        /// For example, a saved 12x8 stash stays 12x8, and only a missing stash becomes the default
        /// 10x10.
        /// </summary>
        private static ExtractionItemGrid EnsureGrid(ExtractionItemGrid grid, int width, int height)
        {
            grid ??= new ExtractionItemGrid(width, height);
            grid.Placements ??= new List<ExtractionItemPlacement>();
            return grid;
        }
    }
}
