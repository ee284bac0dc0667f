/*
 * Holds inspector data for a bar block: each CatBarNpcInfo pairs a CatBarItem array with
 * NPCPickup-to-int dictionaries, stored through Odin serialization since CatBarBlock derives from
 * BlockBase.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Random = UnityEngine.Random;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class CatBarNpcInfo
    {
        [field: SerializeField] public CatBarItem[] PreferItems { get; private set; }
        [field: SerializeField] public Dictionary<NPCPickup, int>[] Npcs { get; private set; }
    }

    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class CatBarBlock : BlockBase
    {
        [SerializeField] CatBarNpcInfo[] NpcInfos;
    }
}
