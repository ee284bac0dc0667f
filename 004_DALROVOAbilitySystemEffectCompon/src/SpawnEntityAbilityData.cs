/*
 * Serialized list of SpawnInfo entries that SpawnEntityAbility spawns in list order; an empty list
 * spawns nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "生成实体",
        "按实体名和类型生成场景实体。",
        "适合刷怪、召唤机关、生成演出对象或制造战场物件。若要做完整召唤物跟随逻辑，通常更推荐用 SpawnSummonAbility。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class SpawnEntityAbilityData : EffectComponentData<SpawnEntityAbility>
    {
        [field: SerializeField]
        public List<SpawnInfo> SpawnInfos { get; private set; } = new List<SpawnInfo>();
    }
}
