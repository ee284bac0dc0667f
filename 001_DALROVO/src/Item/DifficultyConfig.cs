/*
 * Asset created from the POB ItemData menu that bundles an icon, a layout ID and an array of
 * difficulty data assets; it holds data only and has no behavior.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO.Item
{
    [CreateAssetMenu(fileName = "NewDifficultyConfigData", menuName = "POB/ItemData/DifficultyConfigData")]
    [ManageableData]
    public class DifficultyConfig : SerializedScriptableObject
    {
        [field: SerializeField] public Sprite Icon { get; private set; }
        [field: SerializeField] public DifficultyDataSO[] DifficultyData { get; private set; }
        [field: SerializeField] public int LayoutID { get; private set; }
    }
}
