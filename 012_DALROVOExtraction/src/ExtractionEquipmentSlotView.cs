/*
 * Immutable record of one equipment slot: the slot, the item instance and definition in it, an
 * effect receipt id, and whether the slot is raid-scoped. All values are fixed when it is
 * constructed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TelnoLio.Activity.Unity;
using TelnoLio.UI;
using CysharpTask = global::Cysharp.Threading.Tasks;

namespace DALROVO.Extraction
{
public sealed class ExtractionEquipmentSlotView
{
    public ExtractionEquipmentSlotView(string slotId, string itemInstanceId, string definitionId, string effectReceiptId, bool raidScope)
    {
        SlotId = slotId;
        ItemInstanceId = itemInstanceId;
        DefinitionId = definitionId;
        EffectReceiptId = effectReceiptId;
        RaidScope = raidScope;
    }
    public string SlotId { get; }
    public string ItemInstanceId { get; }
    public string DefinitionId { get; }
    public string EffectReceiptId { get; }
    public bool RaidScope { get; }
}
}
