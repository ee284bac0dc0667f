/*
 * A CardDataSO item asset with a NotSale flag, Price and SalePrice tables keyed by ResourceType,
 * and a SaleWeight. Each table starts with one BloodSample entry: 5 for Price and 10 for
 * SalePrice.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    [UnityEngine.CreateAssetMenu(fileName = "CatBarItem", menuName = "POB/CatBarData/CatBarItem")]
    public class CatBarItem : CardDataSO
    {
        [field: SerializeField] public bool NotSale { get; private set; }
        [field: SerializeField] public Dictionary<ResourceType, int> Price { get; private set; } = new Dictionary<ResourceType, int>() { { ResourceType.BloodSample, 5 }, };
        [field: SerializeField] public Dictionary<ResourceType, int> SalePrice { get; private set; } = new Dictionary<ResourceType, int>() { { ResourceType.BloodSample, 10 }, };
        [field: SerializeField] public int SaleWeight { get; private set; } = 1;

    }
}
