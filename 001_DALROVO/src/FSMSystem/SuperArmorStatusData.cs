/*
 * Holds the serialized SuperArmorInfo whose armor level and dodge flag SuperArmorStatus applies on
 * entering.
 */
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.FSMSystem{
    [System.Serializable]
    public class SuperArmorStatusData : StateComponentData<SuperArmorStatus>{
        [field: SerializeField] public SuperArmorInfo Level { get; private set; }
    }
}
