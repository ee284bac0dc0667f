/*
 * Data carriers for character projection: a target holding one player's stats, player parameters
 * and action disable registry, and a receipt listing each projected equipment slot with its item
 * instance.
 */
using System.Collections.Generic;
using DALROVO.ModifierSystem;
using UnityEngine;

namespace DALROVO.Extraction
{
    internal sealed class ExtractionCharacterProjectionTarget
    {
        public CoreSystem.Stats Stats { get; }
        public PlayerParamCollection PlayerParams { get; }
        public PlayerActionDisableRegistry ActionRegistry { get; }

        public ExtractionCharacterProjectionTarget(
            CoreSystem.Stats stats,
            PlayerParamCollection playerParams,
            PlayerActionDisableRegistry actionRegistry)
        {
            Stats = stats;
            PlayerParams = playerParams;
            ActionRegistry = actionRegistry;
        }

        /// <summary>
        /// Returns null for a null player, which TryApply then reports as a failed projection.
        /// </summary>
        public static ExtractionCharacterProjectionTarget FromPlayer(Player player)
        {
            if (player == null)
                return null;
            return new ExtractionCharacterProjectionTarget(player.Stats, player.PlayerParams, player.ActionDisableRegistry);
        }
    }

    internal sealed class ExtractionCharacterProjectionReceipt
    {
        /// <summary>
        /// Holds one entry per equipment slot that had both a slot id and an item instance id.
        /// </summary>
        public readonly List<ExtractionEquipmentProjectionReceipt> EquipmentReceipts =
            new List<ExtractionEquipmentProjectionReceipt>();
    }

    internal readonly struct ExtractionEquipmentProjectionReceipt
    {
        public readonly string SlotId;
        public readonly string ItemInstanceId;

        public ExtractionEquipmentProjectionReceipt(string slotId, string itemInstanceId)
        {
            SlotId = slotId;
            ItemInstanceId = itemInstanceId;
        }
    }
}
