/*
 * Immutable view objects that carry base, map, inventory-grid, crafting and medical state out to
 * UI code. Each constructor copies its arguments into get-only properties, turning null strings
 * into string.Empty and null lists into empty arrays, so readers never see null for those members.
 * Numbers and flags are stored as given, with no range checks. The base panel reads
 * ExtractionBaseStatusView for HasActiveRaid and ActiveRaidMapId, and ExtractionBaseMapView for
 * MapId.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Snapshot of item counts per holding area and of the active raid, if any. Nothing here ties
    /// the raid id fields to HasActiveRaid, so they hold whatever text was passed.
    /// </summary>
    public sealed class ExtractionBaseStatusView
    {
        public ExtractionBaseStatusView(
            int stashItemCount,
            int secureContainerItemCount,
            int recoveryHoldingItemCount,
            int recoverableLostItemCount,
            bool hasActiveRaid,
            string activeRaidId,
            string activeRaidMapId)
        {
            StashItemCount = stashItemCount;
            SecureContainerItemCount = secureContainerItemCount;
            RecoveryHoldingItemCount = recoveryHoldingItemCount;
            RecoverableLostItemCount = recoverableLostItemCount;
            HasActiveRaid = hasActiveRaid;
            ActiveRaidId = activeRaidId ?? string.Empty;
            ActiveRaidMapId = activeRaidMapId ?? string.Empty;
        }

        public int StashItemCount { get; }
        public int SecureContainerItemCount { get; }
        public int RecoveryHoldingItemCount { get; }
        public int RecoverableLostItemCount { get; }
        public bool HasActiveRaid { get; }
        public string ActiveRaidId { get; }
        public string ActiveRaidMapId { get; }
    }

    /// <summary>
    /// One map as listed on the base screen; Unlocked is stored as given, and the panel only
    /// matches entries by MapId.
    /// </summary>
    public sealed class ExtractionBaseMapView
    {
        public ExtractionBaseMapView(string mapId, string displayName, string raidRoomName, int threatLevel, int durationSeconds, bool unlocked)
        {
            MapId = mapId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            RaidRoomName = raidRoomName ?? string.Empty;
            ThreatLevel = threatLevel;
            DurationSeconds = durationSeconds;
            Unlocked = unlocked;
        }

        public string MapId { get; }
        public string DisplayName { get; }
        public string RaidRoomName { get; }
        public int ThreatLevel { get; }
        public int DurationSeconds { get; }
        public bool Unlocked { get; }
    }

    /// <summary>
    /// One item's place in a grid. X, Y, Width and Height are kept as given; nothing here checks
    /// them against the grid size or other placements, or adjusts them for Rotated.
    /// </summary>
    public sealed class ExtractionItemGridPlacementView
    {
        public ExtractionItemGridPlacementView(string itemInstanceId, string definitionId, int quantity, int x, int y, int width, int height, bool rotated)
        {
            ItemInstanceId = itemInstanceId ?? string.Empty;
            DefinitionId = definitionId ?? string.Empty;
            Quantity = quantity;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Rotated = rotated;
        }

        public string ItemInstanceId { get; }
        public string DefinitionId { get; }
        public int Quantity { get; }
        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
        public bool Rotated { get; }
    }

    /// <summary>
    /// A grid's size plus its placements; Placements is an empty array rather than null when none
    /// are passed.
    /// </summary>
    public sealed class ExtractionItemGridView
    {
        public ExtractionItemGridView(int width, int height, IReadOnlyList<ExtractionItemGridPlacementView> placements)
        {
            Width = width;
            Height = height;
            Placements = placements ?? System.Array.Empty<ExtractionItemGridPlacementView>();
        }

        public int Width { get; }
        public int Height { get; }
        public IReadOnlyList<ExtractionItemGridPlacementView> Placements { get; }
    }

    /// <summary>
    /// One crafting input with the amount needed and the amount held; no comparison is made here,
    /// and affordability is reported separately on the recipe.
    /// </summary>
    public sealed class ExtractionCraftingIngredientView
    {
        public ExtractionCraftingIngredientView(string itemDefinitionId, int requiredQuantity, int ownedQuantity)
        {
            ItemDefinitionId = itemDefinitionId ?? string.Empty;
            RequiredQuantity = requiredQuantity;
            OwnedQuantity = ownedQuantity;
        }

        public string ItemDefinitionId { get; }
        public int RequiredQuantity { get; }
        public int OwnedQuantity { get; }
    }

    /// <summary>
    /// A recipe with its output and inputs. The three flags are independent and stored as given, so
    /// a caller must combine them to decide whether crafting is possible.
    /// </summary>
    public sealed class ExtractionCraftingRecipeView
    {
        public ExtractionCraftingRecipeView(
            string recipeId,
            string outputItemDefinitionId,
            int outputQuantity,
            IReadOnlyList<ExtractionCraftingIngredientView> ingredients,
            bool meetsCraftingLevel,
            bool isBlueprintLocked,
            bool canAffordIngredients)
        {
            RecipeId = recipeId ?? string.Empty;
            OutputItemDefinitionId = outputItemDefinitionId ?? string.Empty;
            OutputQuantity = outputQuantity;
            Ingredients = ingredients ?? System.Array.Empty<ExtractionCraftingIngredientView>();
            MeetsCraftingLevel = meetsCraftingLevel;
            IsBlueprintLocked = isBlueprintLocked;
            CanAffordIngredients = canAffordIngredients;
        }

        public string RecipeId { get; }
        public string OutputItemDefinitionId { get; }
        public int OutputQuantity { get; }
        public IReadOnlyList<ExtractionCraftingIngredientView> Ingredients { get; }
        public bool MeetsCraftingLevel { get; }
        public bool IsBlueprintLocked { get; }
        public bool CanAffordIngredients { get; }
    }

    /// <summary>
    /// A treatment for a condition, priced in a single item type and quantity; as with the recipe,
    /// its three flags are independent and not combined here.
    /// </summary>
    public sealed class ExtractionMedicalTreatmentView
    {
        public ExtractionMedicalTreatmentView(
            string treatmentId,
            string conditionId,
            string costItemDefinitionId,
            int costQuantity,
            bool meetsMedicalLevel,
            bool isAlreadyTreated,
            bool canAffordCost)
        {
            TreatmentId = treatmentId ?? string.Empty;
            ConditionId = conditionId ?? string.Empty;
            CostItemDefinitionId = costItemDefinitionId ?? string.Empty;
            CostQuantity = costQuantity;
            MeetsMedicalLevel = meetsMedicalLevel;
            IsAlreadyTreated = isAlreadyTreated;
            CanAffordCost = canAffordCost;
        }

        public string TreatmentId { get; }
        public string ConditionId { get; }
        public string CostItemDefinitionId { get; }
        public int CostQuantity { get; }
        public bool MeetsMedicalLevel { get; }
        public bool IsAlreadyTreated { get; }
        public bool CanAffordCost { get; }
    }
}
