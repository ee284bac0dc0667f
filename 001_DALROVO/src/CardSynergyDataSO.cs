/*
 * Serialized item data holding one card series and a float UnlockSynergyValue for other code to
 * read; it has no logic.
 */
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "CardSynergyData", menuName = "POB/ItemData/CardSynergyData")]
    public class CardSynergyDataSO : POBItemDataSO
    {
        [field: SerializeField] public ItemSeries ItemSeries { get; private set; }
        [field: SerializeField] public float UnlockSynergyValue { get; private set; }
    }
}
