/*
 * Item data asset that adds a difficulty amount, which defaults to 1 on new assets.
 */
using UnityEngine;

namespace DALROVO.Item
{
    [CreateAssetMenu(fileName = "NewDifficultyData", menuName = "POB/ItemData/DifficultyData")]
    public class DifficultyDataSO : POBItemDataSO
    {
        [field: SerializeField] public int DifficultyAmount { get; private set; } = 1;
    }
}
