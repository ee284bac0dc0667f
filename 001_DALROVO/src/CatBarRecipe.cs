/*
 * A recipe asset in which Recipe maps each ingredient CatBarItem to a count and NewItem is the
 * product. It derives from Odin's SerializedScriptableObject, whose serializer can store the
 * dictionary.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DALROVO
{
    [ManageableData()]
    [CreateAssetMenu(fileName = "CatBarRecipe", menuName = "POB/CatBarData/CatBarRecipe")]
    public class CatBarRecipe : Sirenix.OdinInspector.SerializedScriptableObject
    {
        [field: SerializeField] public UnityEngine.Sprite Icon { get; private set; }
        [field: SerializeField] public CatBarItem NewItem { get; private set; }
        [field: SerializeField] public Dictionary<CatBarItem, int> Recipe { get; private set; } = new Dictionary<CatBarItem, int>();
    }
}
